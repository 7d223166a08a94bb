/*
 * Stand-in for the local sharing service (stubs/): reads the sender's frame block
 * "Local\EvsarixSharedFrames" and cursor block "Local\EvsarixSharedCursor" (layouts written down at
 * the top of SharedFrameWriter.cs and SharedCursorWriter.cs) and prints once a second what it sees;
 * SaveNewest writes the newest raw frame as a PNG.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.MemoryMappedFiles;

namespace SharingServiceStub;

/// <summary>Polls the frame and cursor blocks on a background thread and reports them.</summary>
static unsafe class FrameMonitor
{
    const string FramesName = "Local\\EvsarixSharedFrames", CursorName = "Local\\EvsarixSharedCursor";
    const int HeaderSize = 64;
    static byte* _frames, _cursor;
    static readonly List<MemoryMappedFile> Held = [];

    /// <summary>Starts the polling thread; it waits for the blocks to appear.</summary>
    public static void Start() => new Thread(Run) { IsBackground = true, Name = "FrameMonitor" }.Start();

    /// <summary>Saves the newest frame as a PNG at <paramref name="path"/> (raw BGRA frames only).</summary>
    public static void SaveNewest(string path)
    {
        if (_frames == null) { Console.WriteLine("[Frames] no frame block yet"); return; }
        byte[] payload = [];
        byte[] h = Snapshot(_frames, () =>
        {
            int len = *(int*)(_frames + 56);
            payload = new byte[Math.Max(0, len)];
            fixed (byte* d = payload) Buffer.MemoryCopy(_frames + HeaderSize, d, payload.Length, payload.Length);
        });
        int w = BitConverter.ToInt32(h, 20), ht = BitConverter.ToInt32(h, 24), pitch = BitConverter.ToInt32(h, 28);
        if (BitConverter.ToInt32(h, 32) != 0 || w <= 0 || ht <= 0 || payload.Length < pitch * ht)
        {
            Console.WriteLine("[Frames] newest frame is not a raw BGRA frame — nothing saved");
            return;
        }
        using var bmp = new Bitmap(w, ht, PixelFormat.Format32bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, ht), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        for (int y = 0; y < ht; y++)
            System.Runtime.InteropServices.Marshal.Copy(payload, y * pitch, data.Scan0 + y * data.Stride, w * 4);
        bmp.UnlockBits(data);
        bmp.Save(path, ImageFormat.Png);
        Console.WriteLine($"[Frames] saved {w}x{ht} frame to {path}");
    }

    /// <summary>
    /// Copies the 64-byte header (and, through <paramref name="copyPayload"/>, the payload) while the
    /// sequence at offset 8 is the same even number before and after; gives up after 100 tries.
    /// </summary>
    static byte[] Snapshot(byte* block, Action? copyPayload = null)
    {
        var h = new byte[HeaderSize];
        for (int i = 0; i < 100; i++)
        {
            long s1 = Volatile.Read(ref *(long*)(block + 8));
            if ((s1 & 1) != 0) { Thread.Sleep(1); continue; }
            fixed (byte* d = h) Buffer.MemoryCopy(block, d, HeaderSize, HeaderSize);
            copyPayload?.Invoke();
            if (Volatile.Read(ref *(long*)(block + 8)) == s1) break;
        }
        return h;
    }

    static byte* Open(string name)
    {
        try
        {
            // The handle must stay open: a view alone does not keep the name, and a sender that
            // restarts its capture would otherwise create a new block this view never sees.
            var map = MemoryMappedFile.OpenExisting(name);
            Held.Add(map);
            var view = map.CreateViewAccessor();
            byte* p = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            Console.WriteLine($"[Frames] opened {name}");
            return p + view.PointerOffset;  // kept open and mapped for the life of the process
        }
        catch { return null; }
    }

    static void Run()
    {
        long lastSeq = -1;
        int frames = 0, inactiveMarks = 0;
        bool wasActive = false;
        var sw = Stopwatch.StartNew();
        while (true)
        {
            if (_frames == null && (_frames = Open(FramesName)) == null) { Thread.Sleep(500); continue; }
            if (_cursor == null && sw.ElapsedMilliseconds >= 1000) _cursor = Open(CursorName);
            var h = Snapshot(_frames);
            long seq = BitConverter.ToInt64(h, 8);
            bool active = BitConverter.ToInt32(h, 16) == 1;
            if (seq != lastSeq && (seq & 1) == 0)
            {
                lastSeq = seq;
                if (active) frames++;
                else if (wasActive) inactiveMarks++;
                wasActive = active;
            }
            if (sw.ElapsedMilliseconds >= 1000)
            {
                string fmt = BitConverter.ToInt32(h, 32) == 1 ? "H.264" : "raw BGRA";
                string line = $"[Frames] {frames * 1000.0 / sw.ElapsedMilliseconds:F1} fps {BitConverter.ToInt32(h, 20)}x{BitConverter.ToInt32(h, 24)} {fmt} " +
                    $"pitch={BitConverter.ToInt32(h, 28)} bytes={BitConverter.ToInt32(h, 56)} active={active} inactiveMarks={inactiveMarks} " +
                    $"changed={BitConverter.ToInt32(h, 36)} accumulated={BitConverter.ToInt32(h, 48)} ts={BitConverter.ToInt64(h, 40)}";
                if (_cursor != null)
                {
                    var c = Snapshot(_cursor);
                    int I(int o) => BitConverter.ToInt32(c, o);
                    line += $" | cursor ({I(20)},{I(24)}) {(I(16) == 1 ? "visible" : "hidden")} shape v{(uint)I(44)} {I(36)}x{I(40)} hot ({I(28)},{I(32)})" +
                        (I(48) == 1 ? $" caret ({I(52)},{I(56)})" : "");
                }
                Console.WriteLine(line);
                frames = 0;
                sw.Restart();
            }
            Thread.Sleep(3);
        }
    }
}
