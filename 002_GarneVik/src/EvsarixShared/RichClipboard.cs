/*
 * Rich clipboard copies (HTML, RTF, pictures) read from and written to the Win32 clipboard byte for byte,
 * with the plain text (CF_UNICODETEXT) carried beside them. Bundle layout, little-endian:
 * int32 format count, then per format: uint16 name length, UTF-8 name, int32 data length, data.
 * Names are the registered clipboard names ("HTML Format", "Rich Text Format", "PNG") or
 * "CF_UNICODETEXT" / "CF_DIB" for the two standard formats; other names are skipped on Apply.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EvsarixShared;

/// <summary>Captures, packs and applies the rich formats of a clipboard copy.</summary>
public static class RichClipboard
{
    /// <summary>One clipboard format: its name and the raw bytes of its global memory block.</summary>
    public sealed record Format(string Name, byte[] Data);

    /// <summary>Log hook (the sender routes it to FileLog.Info); null means no logging.</summary>
    public static Action<string>? Log;

    const string Text = "CF_UNICODETEXT";
    /// <summary>Formats carried, in this order; every one but the text counts as rich.</summary>
    static readonly string[] Names = [Text, "HTML Format", "Rich Text Format", "PNG", "CF_DIB"];

    static uint Id(string name) => name switch { Text => 13, "CF_DIB" => 8, _ => RegisterClipboardFormatW(name) };

    /// <summary>
    /// Reads the carried formats off the clipboard; null when none of the rich ones is there
    /// (a text-only copy) or the clipboard stays busy.
    /// </summary>
    public static List<Format>? Capture()
    {
        if (!Names.Skip(1).Any(n => IsClipboardFormatAvailable(Id(n))) || !Open(IntPtr.Zero)) return null;
        var list = new List<Format>();
        try
        {
            foreach (var n in Names)
            {
                IntPtr h = GetClipboardData(Id(n)), p;
                if (h == IntPtr.Zero || (p = GlobalLock(h)) == IntPtr.Zero) continue;
                try
                {
                    var data = new byte[(int)GlobalSize(h)];
                    Marshal.Copy(p, data, 0, data.Length);
                    list.Add(new Format(n, data));
                }
                finally { GlobalUnlock(h); }
            }
        }
        finally { CloseClipboard(); }
        return list.Any(f => f.Name != Text) ? list : null;
    }

    /// <summary>Change/echo key of a copy: SHA-256 of its packed bundle, in hex.</summary>
    public static string Key(List<Format> formats) => Convert.ToHexString(SHA256.HashData(Pack(formats)));

    /// <summary>Packs formats into one bundle (layout in the file header).</summary>
    public static byte[] Pack(List<Format> formats)
    {
        var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(formats.Count);
        foreach (var f in formats)
        {
            var name = Encoding.UTF8.GetBytes(f.Name);
            w.Write((ushort)name.Length); w.Write(name);
            w.Write(f.Data.Length); w.Write(f.Data);
        }
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>Unpacks a bundle made by <see cref="Pack"/>; throws on a truncated or malformed one.</summary>
    public static List<Format> Unpack(byte[] bundle)
    {
        using var r = new BinaryReader(new MemoryStream(bundle));
        int count = r.ReadInt32();
        var list = new List<Format>();
        for (int i = 0; i < count; i++)
        {
            var name = Encoding.UTF8.GetString(Exact(r, r.ReadUInt16()));
            list.Add(new Format(name, Exact(r, r.ReadInt32())));
        }
        return list;
    }

    static byte[] Exact(BinaryReader r, int n)
    {
        var b = r.ReadBytes(n);
        return b.Length == n ? b : throw new EndOfStreamException("truncated rich clipboard bundle");
    }

    /// <summary>Short text for the log, e.g. "HTML Format 2048 B, CF_UNICODETEXT 40 B".</summary>
    public static string Describe(List<Format> formats) => string.Join(", ", formats.Select(f => $"{f.Name} {f.Data.Length} B"));

    /// <summary>
    /// Replaces the clipboard with <paramref name="formats"/>, owned by window <paramref name="owner"/>,
    /// and returns the plain text placed with them ("" when the copy had none).
    /// </summary>
    public static string Apply(IntPtr owner, List<Format> formats)
    {
        if (!Open(owner)) throw new InvalidOperationException("clipboard is busy");
        try
        {
            EmptyClipboard();
            foreach (var f in formats)
            {
                if (Array.IndexOf(Names, f.Name) < 0) { Log?.Invoke($"[RichClip] Skipped format {f.Name}"); continue; }
                // Two zero bytes more, so text formats are terminated even if the sender left it out.
                var h = GlobalAlloc(0x42 /* GMEM_MOVEABLE | GMEM_ZEROINIT */, (nuint)f.Data.Length + 2);
                var p = GlobalLock(h);
                Marshal.Copy(f.Data, 0, p, f.Data.Length);
                GlobalUnlock(h);
                if (SetClipboardData(Id(f.Name), h) == IntPtr.Zero)
                {
                    GlobalFree(h);
                    Log?.Invoke($"[RichClip] SetClipboardData {f.Name} failed: {Marshal.GetLastWin32Error()}");
                }
            }
        }
        finally { CloseClipboard(); }
        var text = formats.FirstOrDefault(f => f.Name == Text);
        return text == null ? "" : Encoding.Unicode.GetString(text.Data).Split('\0')[0];
    }

    /// <summary>OpenClipboard with a few short retries, since another process may hold it open.</summary>
    static bool Open(IntPtr owner)
    {
        for (int i = 0; i < 10; i++, Thread.Sleep(20))
            if (OpenClipboard(owner)) return true;
        return false;
    }

    [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(IntPtr hWndNewOwner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll")] static extern bool EmptyClipboard();
    [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] static extern IntPtr GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetClipboardData(uint format, IntPtr hMem);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormatW(string name);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr h);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr h);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr h);
    [DllImport("kernel32.dll")] static extern nuint GlobalSize(IntPtr h);
}
