/*
 * Tests of the capture session's rules: the CPU cursor blend (alpha, hot spot, clipping), the
 * frame and cursor shared-memory blocks as the sharing service reads them, and the GDI capture's
 * monitor bounds and its handling of a monitor index that does not exist.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;
using CursorState = GarneVik.DxgiScreenCapture.CursorState;

namespace GarneVik.Tests;

public class CaptureTests
{
    const int Pitch = 20; // 4 pixels of 4 bytes plus 4 bytes of row padding

    static byte[] Frame(int height) { var f = new byte[Pitch * height]; Array.Fill(f, (byte)100); return f; }

    static void Draw(byte[] frame, CursorState c)
    {
        var h = GCHandle.Alloc(frame, GCHandleType.Pinned);
        try { DxgiScreenCapture.DrawCursorBgra(h.AddrOfPinnedObject(), Pitch, 4, frame.Length / Pitch, c); }
        finally { h.Free(); }
    }

    // 2x2 shape: opaque red, half-transparent white / fully transparent, opaque blue.
    static readonly byte[] Shape = [0, 0, 255, 255, 255, 255, 255, 128, 9, 9, 9, 0, 255, 0, 0, 255];

    [Fact]
    public void CursorIsBlendedWithItsHotSpotAtThePointer()
    {
        var f = Frame(3);
        // Pointer at (2,1), hot spot (1,1): shape top-left at frame (1,0).
        Draw(f, new CursorState(true, 2, 1, 1, 1, 2, 2, 1, Shape, false, 0, 0));
        Assert.Equal(new byte[] { 100, 100, 100, 100 }, f[0..4]);           // left of the shape
        Assert.Equal(new byte[] { 0, 0, 255, 100 }, f[4..8]);               // opaque red, dest alpha kept
        Assert.Equal(new byte[] { 178, 178, 178, 100 }, f[8..12]);          // (255*128 + 100*127) / 255
        Assert.Equal(new byte[] { 100, 100, 100, 100 }, f[(Pitch + 4)..(Pitch + 8)]); // alpha 0: untouched
        Assert.Equal(new byte[] { 255, 0, 0, 100 }, f[(Pitch + 8)..(Pitch + 12)]);
    }

    [Fact]
    public void CursorIsClippedAtTheFrameEdgesAndNotDrawnWhenHidden()
    {
        var f = Frame(2);
        // Shape top-left at (-1,-1): only its bottom-right pixel (blue) lands, at (0,0).
        Draw(f, new CursorState(true, 0, 0, 1, 1, 2, 2, 1, Shape, false, 0, 0));
        Assert.Equal(new byte[] { 255, 0, 0, 100 }, f[0..4]);
        // Shape top-left at (3,1): only its top-left pixel (red) lands, at (3,1); row padding stays.
        Draw(f, new CursorState(true, 3, 1, 0, 0, 2, 2, 1, Shape, false, 0, 0));
        Assert.Equal(new byte[] { 0, 0, 255, 100 }, f[(Pitch + 12)..(Pitch + 16)]);
        Assert.All(f[16..20].Concat(f[(Pitch + 16)..]), b => Assert.Equal(100, b));
        var g = Frame(2);
        Draw(g, new CursorState(false, 1, 1, 0, 0, 2, 2, 1, Shape, false, 0, 0));
        Assert.All(g, b => Assert.Equal(100, b));
    }

    [Fact]
    public void FrameBlockReadsBackAsWrittenAndCanBeMarkedInactive()
    {
        var src = new byte[16 * 2];
        for (int i = 0; i < src.Length; i++) src[i] = (byte)i;
        using var writer = new SharedFrameWriter();
        using var map = MemoryMappedFile.OpenExisting(SharedFrameWriter.Name);
        using var view = map.CreateViewAccessor();
        var h = GCHandle.Alloc(src, GCHandleType.Pinned);
        try
        {
            writer.WriteFrame(h.AddrOfPinnedObject(), 16, 3, 2, true, 4, 96, (p, pitch, w, ht) => Marshal.WriteByte(p, pitch, 0xEE));
        }
        finally { h.Free(); }
        long seq = view.ReadInt64(8);
        Assert.Equal(SharedFrameWriter.Magic, view.ReadUInt32(0));
        Assert.True(seq > 0 && seq % 2 == 0);
        int[] header = Enumerable.Range(0, 6).Select(i => view.ReadInt32(16 + 4 * i)).ToArray();
        Assert.Equal(new[] { 1, 3, 2, 16, 0, 1 }, header); // active, width, height, pitch, raw BGRA, changed
        Assert.InRange(view.ReadInt64(40), DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Equal((4, 96, 32), (view.ReadInt32(48), view.ReadInt32(52), view.ReadInt32(56)));
        var payload = new byte[32];
        view.ReadArray(SharedFrameWriter.HeaderSize, payload, 0, 32);
        Assert.Equal(0xEE, payload[16]);                   // the cursor was drawn into the published copy...
        Assert.Equal(16, src[16]);                         // ...not into the caller's buffer
        payload[16] = 16;
        Assert.Equal(src, payload);

        writer.SetInactive();
        Assert.Equal(0, view.ReadInt32(16));
        Assert.True(view.ReadInt64(8) > seq && view.ReadInt64(8) % 2 == 0);

        writer.WriteEncodedFrame([0, 0, 0, 1, 0x65], 1920, 1080, 42, false);
        Assert.Equal(new[] { 1, 1920, 1080, 0, 1, 0 }, Enumerable.Range(0, 6).Select(i => view.ReadInt32(16 + 4 * i)));
        Assert.Equal((42L, 5), (view.ReadInt64(40), view.ReadInt32(56)));
    }

    [Fact]
    public void CursorBlockCarriesPositionShapeAndCaret()
    {
        using var writer = new SharedCursorWriter();
        using var map = MemoryMappedFile.OpenExisting(SharedCursorWriter.Name);
        using var view = map.CreateViewAccessor();
        writer.Write(new CursorState(true, 300, 200, 1, 1, 2, 2, 7, Shape, true, 40, 50));
        Assert.Equal(new[] { 1, 300, 200, 1, 1, 2, 2, 7, 1, 40, 50, 16 }, Enumerable.Range(0, 12).Select(i => view.ReadInt32(16 + 4 * i)));
        var shape = new byte[16];
        view.ReadArray(SharedCursorWriter.HeaderSize, shape, 0, 16);
        Assert.Equal(Shape, shape);
        Assert.Equal(0, view.ReadInt64(8) % 2);
    }

    [Fact]
    public void GdiCaptureMatchesTheScreensAndIgnoresAMonitorThatDoesNotExist()
    {
        using var cap = new GdiScreenCapture();
        var mons = cap.EnumerateMonitors();
        var screens = Screen.AllScreens.OrderByDescending(s => s.Primary).ToArray();
        Assert.Equal(screens.Select(s => (s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, s.Primary)),
            mons.Select(m => (m.Left, m.Top, m.Width, m.Height, m.IsPrimary)));
        Assert.Equal((mons[0].Left, mons[0].Top, mons[0].Width, mons[0].Height), (cap.MonitorLeft, cap.MonitorTop, cap.ScreenWidth, cap.ScreenHeight));

        cap.RequestOutput(mons.Count + 3);
        Assert.False(cap.ConsumeOutputChanged());
        int pitch = 0;
        Assert.True(cap.CaptureFrame((_, p) => pitch = p));
        Assert.Equal(mons[0].Width * 4, pitch);

        cap.RequestCombined();
        cap.ConsumeOutputChanged();
        var v = SystemInformation.VirtualScreen;
        Assert.True(cap.Combined);
        Assert.Equal((v.X, v.Y, v.Width, v.Height), (cap.MonitorLeft, cap.MonitorTop, cap.ScreenWidth, cap.ScreenHeight));
    }
}
