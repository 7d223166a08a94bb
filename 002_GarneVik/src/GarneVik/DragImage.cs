/*
 * The viewer's drag image shown under the host pointer during a drag. The picture arrives as base64
 * (an encoded image such as PNG, optionally as a data: URL, or raw W*H*4 BGRA bytes); it becomes a
 * top-down premultiplied 32-bit DIB section handed to the shell's IDragSourceHelper, which stores it
 * on the drag's data object. A picture that cannot be shown only costs the image, never the drag.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ComIDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace GarneVik;

/// <summary>Attaches the viewer's drag picture to a drag's data object.</summary>
internal static class DragImage
{
    /// <summary>The viewer's picture: size, base64 Data, and Cy, the pointer's offset from the top
    /// (the pointer sits at the horizontal centre).</summary>
    public sealed record Picture(int W, int H, string Data, int Cy);

    /// <summary>Log sink; null means no logging.</summary>
    public static Action<string>? Log;

    /// <summary>Hands <paramref name="p"/> to the shell drag helper for <paramref name="data"/>; logs and
    /// returns false when it cannot (e.g. no helper, or it refuses the bitmap).</summary>
    internal static unsafe bool Attach(ComIDataObject data, Picture p)
    {
        IntPtr hbmp = 0;
        try
        {
            var s = p.Data.StartsWith("data:") ? p.Data[(p.Data.IndexOf(',') + 1)..] : p.Data;
            var raw = Convert.FromBase64String(s);
            if (raw.Length != p.W * p.H * 4)
            {
                using var bmp = new Bitmap(new MemoryStream(raw));
                using var fit = new Bitmap(bmp, p.W, p.H);
                var bd = fit.LockBits(new Rectangle(0, 0, p.W, p.H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                raw = new byte[p.W * p.H * 4];
                for (int y = 0; y < p.H; y++) Marshal.Copy(bd.Scan0 + y * bd.Stride, raw, y * p.W * 4, p.W * 4);
                fit.UnlockBits(bd);
            }
            var bi = new int[10]; // BITMAPINFOHEADER: size, width, -height (top-down), planes 1 | 32 bpp
            bi[0] = 40; bi[1] = p.W; bi[2] = -p.H; bi[3] = 1 | (32 << 16);
            hbmp = CreateDIBSection(0, bi, 0, out var bits, 0, 0);
            if (hbmp == 0) throw new InvalidOperationException("CreateDIBSection failed");
            var dst = new Span<byte>((void*)bits, raw.Length);
            for (int i = 0; i < raw.Length; i += 4) // premultiply alpha
            {
                int a = raw[i + 3];
                dst[i] = (byte)(raw[i] * a / 255); dst[i + 1] = (byte)(raw[i + 1] * a / 255);
                dst[i + 2] = (byte)(raw[i + 2] * a / 255); dst[i + 3] = (byte)a;
            }
            var helper = (IDragSourceHelper)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("4657278A-411B-11D2-839A-00C04FD918D0"))!)!;
            var img = new ShDragImage { Cx = p.W, Cy = p.H, X = p.W / 2, Y = Math.Clamp(p.Cy, 0, p.H), Bitmap = hbmp, ColorKey = -1 };
            int hr = helper.InitializeFromBitmap(ref img, data);
            Marshal.ReleaseComObject(helper);
            if (hr < 0) throw new COMException("IDragSourceHelper.InitializeFromBitmap refused the picture", hr);
            hbmp = 0; // owned by the helper now
            return true;
        }
        catch (Exception ex)
        {
            Log?.Invoke($"[DragImage] Drag goes on without the picture: {ex.Message} (0x{ex.HResult:X8})");
            return false;
        }
        finally { if (hbmp != 0) DeleteObject(hbmp); }
    }

    /// <summary>SHDRAGIMAGE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ShDragImage { public int Cx, Cy, X, Y; public IntPtr Bitmap; public int ColorKey; }

    /// <summary>The shell's drag-image source helper (CLSID_DragDropHelper).</summary>
    [ComImport, Guid("DE5BF786-477A-11D2-839D-00C04FD918D0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDragSourceHelper
    {
        [PreserveSig] int InitializeFromBitmap(ref ShDragImage img, ComIDataObject data);
        [PreserveSig] int InitializeFromWindow(IntPtr hwnd, IntPtr pt, ComIDataObject data);
    }

    [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr hdc, int[] bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
}
