/*
 * Publishes the Opus packets to the local sharing service through the named shared memory block
 * "Local\EvsarixSharedAudio". Layout (little-endian, offsets in bytes):
 *   header (64 bytes)
 *     0  uint32 magic 0x55415645 ("EVAU")     4  int32 version = 1
 *     8  int32  active: 1 while capture runs, 0 when paused or closed
 *    12  int32  slot count (64)              16  int32 slot payload size (2048)
 *    20  int32  sample rate (48000)          24  int32 channels (2)
 *    28  int32  samples per channel in one packet (960 = 20 ms)
 *    32  int64  write sequence: packets written so far; the newest is number writeSeq - 1
 *    40..63 reserved (0)
 *   slots from offset 64, each 16 + 2048 bytes: int64 sequence number of the packet, int32 length,
 *   int32 reserved, then the Opus packet. Packet n lives in slot n % 64.
 * A reader remembers the next number it wants, reads writeSeq, skips to writeSeq - 64 if it fell
 * behind, and accepts a slot only if its sequence field equals the number it wanted both before
 * and after copying the payload. The writer fills a slot before publishing writeSeq.
 */
using System.IO.MemoryMappedFiles;

namespace GarneVik;

/// <summary>
/// Writer side of the audio ring in shared memory; one writer (the audio thread), any number of readers.
/// </summary>
public sealed class SharedAudioWriter : IDisposable
{
    /// <summary>Name of the shared memory block.</summary>
    public const string MapName = "Local\\EvsarixSharedAudio";
    internal const int HeaderSize = 64, SlotCount = 64, SlotPayload = 2048, SlotSize = 16 + SlotPayload;
    internal const int TotalSize = HeaderSize + SlotCount * SlotSize;

    readonly MemoryMappedFile _map;
    readonly MemoryMappedViewAccessor _view;
    long _seq;

    /// <summary>Creates (or opens) the block, writes the header and marks it inactive.</summary>
    public SharedAudioWriter() : this(MapName) { }

    internal SharedAudioWriter(string name)
    {
        _map = MemoryMappedFile.CreateOrOpen(name, TotalSize);
        _view = _map.CreateViewAccessor(0, TotalSize);
        _view.Write(0, 0x55415645u);
        _view.Write(4, 1);
        _view.Write(8, 0);
        _view.Write(12, SlotCount);
        _view.Write(16, SlotPayload);
        _view.Write(20, 48000);
        _view.Write(24, 2);
        _view.Write(28, 960);
        _seq = _view.ReadInt64(32); // continue the numbering of an earlier writer of the same block
    }

    /// <summary>Sets the active flag readers see.</summary>
    public void SetActive(bool active) => _view.Write(8, active ? 1 : 0);

    /// <summary>Appends one packet (first <paramref name="length"/> bytes of <paramref name="data"/>; longer ones are dropped).</summary>
    public void WriteFrame(byte[] data, int length)
    {
        if (length <= 0 || length > SlotPayload) return;
        long slot = HeaderSize + (_seq % SlotCount) * SlotSize;
        _view.Write(slot, -1L); // invalid while the payload changes
        Thread.MemoryBarrier();
        _view.Write(slot + 8, length);
        _view.WriteArray(slot + 16, data, 0, length);
        Thread.MemoryBarrier();
        _view.Write(slot, _seq);
        Thread.MemoryBarrier();
        _view.Write(32, ++_seq);
    }

    /// <summary>Marks the block inactive and closes it.</summary>
    public void Dispose()
    {
        SetActive(false);
        _view.Dispose();
        _map.Dispose();
    }
}
