/*
 * Publishes the pointer and caret to the local sharing service through the named shared-memory
 * block "Local\EvsarixSharedCursor" (MemoryMappedFile.CreateOrOpen; the reader opens it by name).
 *
 * Layout (little-endian, fixed size: 64-byte header + ShapeCapacity bytes):
 *   0  uint32 magic 0x43535645 ("EVSC")      4  uint32 version (1)
 *   8  int64  sequence: odd while a write is in progress, even when consistent (same rule as the
 *             frame block: keep a copy only if the sequence before and after is the same even number)
 *  16  int32  visible   20 int32 x   24 int32 y   (x/y: hot spot, pixels of the captured area)
 *  28  int32  hotX      32 int32 hotY
 *  36  int32  shape width   40 int32 shape height
 *  44  uint32 shape version (changes whenever the shape does)
 *  48  int32  caret visible   52 int32 caret x   56 int32 caret y
 *  60  int32  shape length in bytes (width*height*4, or 0 when there is no shape / it is too big)
 *  64  shape: tightly packed BGRA rows, straight alpha
 */
namespace GarneVik;

/// <summary>Writer of the cursor block; one per capture session.</summary>
public sealed unsafe class SharedCursorWriter : SharedSeqBlock
{
    /// <summary>Name of the shared-memory block.</summary>
    public const string Name = "Local\\EvsarixSharedCursor";
    /// <summary>Header size; the shape starts here.</summary>
    public const int HeaderSize = 64;
    /// <summary>Largest shape: 256 x 256 BGRA.</summary>
    public const int ShapeCapacity = 256 * 256 * 4;

    long _lastVersion = -1;

    /// <summary>Creates or opens the block and maps it.</summary>
    public SharedCursorWriter() : base(Name, HeaderSize + ShapeCapacity, 0x43535645) { }

    /// <summary>Publishes <paramref name="c"/>; the shape bytes are copied only when its version changed.</summary>
    public void Write(DxgiScreenCapture.CursorState c)
    {
        var shape = c.ShapeBgra;
        int len = shape != null && c.Width > 0 && c.Height > 0 && c.Width * c.Height * 4 <= Math.Min(shape.Length, ShapeCapacity)
            ? c.Width * c.Height * 4 : 0;
        Bump();
        if (_lastVersion != c.ShapeVersion && len > 0) fixed (byte* s = shape) Buffer.MemoryCopy(s, _p + HeaderSize, ShapeCapacity, len);
        _lastVersion = c.ShapeVersion;
        int* h = (int*)(_p + 16);
        h[0] = c.Visible ? 1 : 0; h[1] = c.X; h[2] = c.Y; h[3] = c.HotX; h[4] = c.HotY; h[5] = c.Width; h[6] = c.Height;
        h[7] = (int)c.ShapeVersion; h[8] = c.CaretVisible ? 1 : 0; h[9] = c.CaretX; h[10] = c.CaretY; h[11] = len;
        Bump();
    }
}
