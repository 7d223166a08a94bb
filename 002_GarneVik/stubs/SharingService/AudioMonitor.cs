/*
 * Stand-in for the local sharing service (stubs/): reads the sender's audio ring
 * "Local\EvsarixSharedAudio" (layout at the top of src/GarneVik/SharedAudioWriter.cs) and prints
 * once a second how many Opus packets and bytes it read and the active flag.
 */
using System.IO.MemoryMappedFiles;

namespace SharingServiceStub;

/// <summary>Background reader of the sender's shared audio block.</summary>
static class AudioMonitor
{
    /// <summary>Starts the reader thread; it waits until the sender has created the block.</summary>
    public static void Start() => new Thread(Run) { IsBackground = true, Name = "AudioMonitor" }.Start();

    static void Run()
    {
        MemoryMappedViewAccessor? v = null;
        while (v == null)
        {
            try { v = MemoryMappedFile.OpenExisting("Local\\EvsarixSharedAudio").CreateViewAccessor(); }
            catch { Thread.Sleep(1000); }
        }
        int slots = v.ReadInt32(12), slotSize = 16 + v.ReadInt32(16);
        long next = v.ReadInt64(32), packets = 0, bytes = 0;
        var buf = new byte[slotSize];
        var tick = Environment.TickCount64;
        Console.WriteLine($"[Audio] block open: {v.ReadInt32(20)} Hz, {v.ReadInt32(24)} ch, {slots} slots");
        while (true)
        {
            long write = v.ReadInt64(32);
            if (write < next || write - next > slots) next = Math.Max(0, write - slots);
            for (; next < write; next++)
            {
                long slot = 64 + next % slots * slotSize;
                if (v.ReadInt64(slot) != next) continue;
                int len = v.ReadInt32(slot + 8);
                v.ReadArray(slot + 16, buf, 0, len);
                if (v.ReadInt64(slot) != next) continue;
                packets++; bytes += len;
            }
            if (Environment.TickCount64 - tick >= 1000)
            {
                Console.WriteLine($"[Audio] packets={packets} bytes={bytes} active={v.ReadInt32(8)}");
                packets = bytes = 0;
                tick = Environment.TickCount64;
            }
            Thread.Sleep(10);
        }
    }
}
