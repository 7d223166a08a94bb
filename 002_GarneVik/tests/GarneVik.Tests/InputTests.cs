/*
 * Tests of the sender's input injection and screenshot (NativeInput, ScreenCapture) against the
 * real desktop; they run under Wine + Xvfb, where SendInput moves Wine's pointer and key state.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Xunit;

namespace GarneVik.Tests;

/// <summary>Pointer mapping, Caps Lock and screenshot checks through the real Win32 calls.</summary>
public class InputTests
{
    [DllImport("user32.dll")] static extern bool GetCursorPos(out Point p);
    [DllImport("user32.dll")] static extern short GetKeyState(int vk);

    static Point Cursor() { GetCursorPos(out var p); return p; }

    /// <summary>Normalized 0..65535 coordinates land on the corners of the captured monitor, not the screen.</summary>
    [Fact]
    public void AbsoluteMoveLandsInsideCapturedMonitor()
    {
        var (w, h) = NativeInput.GetScreenSize();
        try
        {
            NativeInput.SetCaptureMonitorBounds(100, 50, 640, 400);
            NativeInput.SetCursorPosAbsolute(w, h, 0, 0);
            Assert.Equal(new Point(100, 50), Cursor());
            NativeInput.SetCursorPosAbsolute(w, h, 65535, 65535);
            Assert.Equal(new Point(739, 449), Cursor());
            NativeInput.SetCursorPosAbsolute(w, h, 32768, 16384);
            Assert.Equal(new Point(419, 149), Cursor());
        }
        finally { NativeInput.SetCaptureMonitorBounds(0, 0, w, h); }
    }

    /// <summary>Before any capture bounds exist, the viewer's monitor size is the mapping area.</summary>
    [Fact]
    public void AbsoluteMoveWithoutBoundsUsesViewerMonitorSize()
    {
        var (w, h) = NativeInput.GetScreenSize();
        try
        {
            NativeInput.SetCaptureMonitorBounds(0, 0, 0, 0);
            NativeInput.SetCursorPosAbsolute(200, 100, 65535, 65535);
            Assert.Equal(new Point(199, 99), Cursor());
        }
        finally { NativeInput.SetCaptureMonitorBounds(0, 0, w, h); }
    }

    /// <summary>A zero delta leaves the pointer where it is; a delta moves it in its direction.</summary>
    [Fact]
    public void DeltaMoveIsRelativeAndZeroChangesNothing()
    {
        NativeInput.MouseMoveAbsolute(300, 300);
        Assert.Equal(new Point(300, 300), Cursor());
        NativeInput.SetCursorPosDelta(0, 0);
        Assert.Equal(new Point(300, 300), Cursor());
        NativeInput.SetCursorPosDelta(4, -3);
        var p = Cursor();
        Assert.True(p.X > 300 && p.Y < 300, $"moved to {p}");
    }

    /// <summary>Caps Lock follows the requested state and a repeated request does not toggle it back.</summary>
    [Fact]
    public void CapsLockFollowsSetCapsLock()
    {
        try
        {
            NativeInput.SetCapsLock(true);
            Assert.Equal(1, GetKeyState(0x14) & 1);
            NativeInput.SetCapsLock(true);
            Assert.Equal(1, GetKeyState(0x14) & 1);
            NativeInput.SetCapsLock(false);
            Assert.Equal(0, GetKeyState(0x14) & 1);
        }
        finally { NativeInput.SetCapsLock(false); }
    }

    /// <summary>The screenshot is a base64 JPEG of exactly the reported screen size.</summary>
    [Fact]
    public void ScreenshotDecodesToScreenSizedJpeg()
    {
        var b64 = ScreenCapture.CaptureBase64(50);
        Assert.NotNull(b64);
        using var img = Image.FromStream(new MemoryStream(Convert.FromBase64String(b64)));
        Assert.Equal(ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
        Assert.Equal(NativeInput.GetScreenSize(), (img.Width, img.Height));
    }
}
