/*
 * One-shot screenshot for REMOTE_SCREENSHOT: the primary screen copied with GDI and encoded as a
 * JPEG, returned as base64. Its size is the one NativeInput.GetScreenSize reports.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace GarneVik;

/// <summary>GDI screenshot of the primary screen as a base64 JPEG.</summary>
internal static class ScreenCapture
{
    /// <summary>JPEG of the primary screen at <paramref name="quality"/> (0..100), base64; null when
    /// the screen cannot be copied (for example while the secure desktop is up).</summary>
    public static string? CaptureBase64(int quality)
    {
        try
        {
            var (w, h) = NativeInput.GetScreenSize();
            using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(0, 0, 0, 0, new Size(w, h));
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var ps = new EncoderParameters(1);
            ps.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(quality, 0, 100));
            using var ms = new MemoryStream();
            bmp.Save(ms, codec, ps);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception ex)
        {
            FileLog.Info($"[Screenshot] Capture failed: {ex.Message}");
            return null;
        }
    }
}
