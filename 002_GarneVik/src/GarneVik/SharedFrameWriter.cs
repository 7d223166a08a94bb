/*
 * Publishes captured frames to the local sharing service through the named shared-memory block
 * "Local\EvsarixSharedFrames" (MemoryMappedFile.CreateOrOpen; the reader opens it by name).
 *
 * Layout (little-endian, fixed size: 64-byte header + PayloadCapacity bytes):
 *   0  uint32 magic 0x46535645 ("EVSF")      4  uint32 version (1)
 *   8  int64  sequence: odd while a write is in progress, even when the block is consistent;
 *             written first (odd) and last (even). A reader copies header and payload, and keeps
 *             the copy only if the sequence read before and after is the same even number.
 *  16  int32  active (1 = stream live, 0 = marked inactive)
 *  20  int32  width            24 int32 height
 *  28  int32  pitch (bytes per row of a raw frame; 0 for H.264)
 *  32  int32  format (0 = raw BGRA, top-down rows of pitch bytes; 1 = H.264 Annex-B access unit)
 *  36  int32  desktop-change flag (1 = desktop pixels changed in this frame)
 *  40  int64  timestamp (Unix milliseconds, UTC)
 *  48  int32  accumulated frames   52 int32 metadata size (bytes of dirty/move metadata)
 *  56  int32  payload length       60 int32 reserved
 *  64  payload
 * SharedSeqBlock, at the end, maps a block and keeps its sequence; the cursor block uses it too.
 */
using System.IO.MemoryMappedFiles;

namespace GarneVik;

/// <summary>
/// Writer of the frame block; one per capture session. The block keeps its fixed size across
/// sessions because the reader may hold it open.
/// </summary>
public sealed unsafe class SharedFrameWriter : SharedSeqBlock
{
    /// <summary>Name of the shared-memory block.</summary>
    public const string Name = "Local\\EvsarixSharedFrames";
    /// <summary>Header size; the payload starts here.</summary>
    public const int HeaderSize = 64;
    /// <summary>Largest payload: an 8K BGRA frame.</summary>
    public const int PayloadCapacity = 7680 * 4320 * 4;
    /// <summary>Magic number at offset 0 ("EVSF").</summary>
    public const uint Magic = 0x46535645;

    bool _loggedTooBig;

    /// <summary>Creates or opens the block and maps it.</summary>
    public SharedFrameWriter() : base(Name, HeaderSize + (long)PayloadCapacity, Magic) { }

    /// <summary>
    /// Publishes a raw BGRA frame of <paramref name="height"/> rows of <paramref name="pitch"/> bytes
    /// and, when <paramref name="drawCursor"/> is given, lets it draw the pointer into the published
    /// copy (the caller's buffer stays untouched).
    /// </summary>
    public void WriteFrame(IntPtr data, int pitch, int width, int height, bool desktopChanged,
        int accumulatedFrames, int metadataSize, Action<IntPtr, int, int, int>? drawCursor)
    {
        long len = (long)pitch * height;
        if (len > PayloadCapacity)
        {
            if (!_loggedTooBig) FileLog.Info($"[SharedFrames] Frame {width}x{height} pitch {pitch} exceeds the block — not published");
            _loggedTooBig = true;
            return;
        }
        Bump();
        Buffer.MemoryCopy((void*)data, _p + HeaderSize, PayloadCapacity, len);
        drawCursor?.Invoke((IntPtr)(_p + HeaderSize), pitch, width, height);
        EndWrite(width, height, pitch, 0, desktopChanged, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), accumulatedFrames, metadataSize, (int)len);
    }

    /// <summary>Publishes one H.264 access unit for a <paramref name="width"/> x <paramref name="height"/> stream.</summary>
    public void WriteEncodedFrame(byte[] data, int width, int height, long timestampMs, bool desktopChanged)
    {
        if (data.Length > PayloadCapacity) return;
        Bump();
        fixed (byte* s = data) Buffer.MemoryCopy(s, _p + HeaderSize, PayloadCapacity, data.Length);
        EndWrite(width, height, 0, 1, desktopChanged, timestampMs, 1, 0, data.Length);
    }

    /// <summary>Marks the stream inactive (the last frame stays in the block).</summary>
    public void SetInactive()
    {
        Bump();
        *(int*)(_p + 16) = 0;
        Bump();
    }

    void EndWrite(int width, int height, int pitch, int format, bool changed, long ts, int accumulated, int metadata, int length)
    {
        *(int*)(_p + 16) = 1;
        *(int*)(_p + 20) = width;
        *(int*)(_p + 24) = height;
        *(int*)(_p + 28) = pitch;
        *(int*)(_p + 32) = format;
        *(int*)(_p + 36) = changed ? 1 : 0;
        *(long*)(_p + 40) = ts;
        *(int*)(_p + 48) = accumulated;
        *(int*)(_p + 52) = metadata;
        *(int*)(_p + 56) = length;
        Bump();
    }
}

/// <summary>
/// A fixed-size named block with the header the frame and cursor blocks share: magic at 0, version 1
/// at 4 and the sequence at 8, which a write moves to odd before it and to even after it (<see cref="Bump"/>).
/// </summary>
public abstract unsafe class SharedSeqBlock : IDisposable
{
    readonly MemoryMappedFile _map;
    readonly MemoryMappedViewAccessor _view;
    /// <summary>Start of the mapped block.</summary>
    protected readonly byte* _p;
    long _seq;

    /// <summary>Creates or opens block <paramref name="name"/> of <paramref name="size"/> bytes, maps it and writes the magic and version.</summary>
    protected SharedSeqBlock(string name, long size, uint magic)
    {
        _map = MemoryMappedFile.CreateOrOpen(name, size);
        _view = _map.CreateViewAccessor();
        byte* p = null;
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        _p = p + _view.PointerOffset;
        // Continue an existing sequence so a reader that kept the block open sees new writes.
        _seq = (*(long*)(_p + 8) + 1) & ~1L;
        *(uint*)_p = magic;
        *(int*)(_p + 4) = 1;
    }

    /// <summary>Advances the sequence: odd before a write, even after it.</summary>
    protected void Bump() => Volatile.Write(ref *(long*)(_p + 8), ++_seq);

    /// <summary>Unmaps the view and closes the block handle.</summary>
    public void Dispose()
    {
        _view.SafeMemoryMappedViewHandle.ReleasePointer();
        _view.Dispose();
        _map.Dispose();
    }
}
