/*
 * Types and code both screen captures share: the pointer/caret state published to the sharing
 * service and handed to the GPU encoder, the monitor description of MONITORS_LIST, and the CPU
 * routine that blends the pointer shape into a BGRA frame (used by DrawCursorOnFrame of the DXGI
 * and the GDI capture), and the caret read that both captures publish.
 */
using System.Runtime.InteropServices;

namespace GarneVik;

public sealed partial class DxgiScreenCapture
{
    /// <summary>
    /// Pointer and caret at one moment. X/Y are the pointer's hot spot in pixels of the captured
    /// area (as CursorCompositor draws it); the shape (Width x Height, tightly packed BGRA with
    /// straight alpha) is drawn with its top-left at (X - HotX, Y - HotY). ShapeVersion changes
    /// whenever the shape does. The caret position is relative to the captured area too.
    /// </summary>
    public readonly record struct CursorState(bool Visible, int X, int Y, int HotX, int HotY, int Width, int Height,
        uint ShapeVersion, byte[]? ShapeBgra, bool CaretVisible, int CaretX, int CaretY);

    /// <summary>One monitor of the display configuration; Left/Top in virtual-screen coordinates.</summary>
    public sealed record MonitorInfo(int Index, string Name, int Left, int Top, int Width, int Height, bool IsPrimary);

    /// <summary>
    /// Alpha-blends the visible pointer shape of <paramref name="cursor"/> into a BGRA frame of the
    /// captured area; the parts outside the frame are clipped. Destination alpha is left as it is.
    /// </summary>
    internal static unsafe void DrawCursorBgra(IntPtr frame, int pitch, int frameWidth, int frameHeight, CursorState cursor)
    {
        var shape = cursor.ShapeBgra;
        int w = cursor.Width, h = cursor.Height;
        if (!cursor.Visible || shape == null || w <= 0 || h <= 0 || shape.Length < w * h * 4 || frame == IntPtr.Zero)
            return;
        // Top-left of the shape in frame pixels, then the visible part of the shape.
        int x0 = cursor.X - cursor.HotX, y0 = cursor.Y - cursor.HotY;
        int sx = Math.Max(0, -x0), sy = Math.Max(0, -y0);
        int ex = Math.Min(w, frameWidth - x0), ey = Math.Min(h, frameHeight - y0);
        byte* dst = (byte*)frame;
        fixed (byte* src = shape)
        {
            for (int y = sy; y < ey; y++)
            {
                byte* s = src + (y * w + sx) * 4;
                byte* d = dst + (long)(y0 + y) * pitch + (long)(x0 + sx) * 4;
                for (int x = sx; x < ex; x++, s += 4, d += 4)
                {
                    int a = s[3];
                    if (a == 0) continue;
                    if (a == 255) { d[0] = s[0]; d[1] = s[1]; d[2] = s[2]; continue; }
                    int ia = 255 - a;
                    d[0] = (byte)((s[0] * a + d[0] * ia + 127) / 255);
                    d[1] = (byte)((s[1] * a + d[1] * ia + 127) / 255);
                    d[2] = (byte)((s[2] * a + d[2] * ia + 127) / 255);
                }
            }
        }
    }

    /// <summary>
    /// Reads the caret of the foreground thread in virtual-screen pixels; false (and 0, 0) when no
    /// window shows one. Both captures take the caret from here.
    /// </summary>
    internal static bool TryReadCaret(out int x, out int y)
    {
        x = y = 0;
        var gti = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        if (!GetGUIThreadInfo(0, ref gti) || gti.hwndCaret == IntPtr.Zero) return false;
        var p = new POINT { X = gti.rcCaret.Left, Y = gti.rcCaret.Top };
        ClientToScreen(gti.hwndCaret, ref p);
        (x, y) = (p.X, p.Y);
        return true;
    }

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    struct GUITHREADINFO { public int cbSize, flags; public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; public RECT rcCaret; }
    [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO gti);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hwnd, ref POINT p);
}
