/*
 * Stand-in for the local sharing service (stubs/): "/paste <dir>" pastes the files on the clipboard
 * the way a Windows program that pastes files does — OleGetClipboard, FileGroupDescriptorW, one
 * FileContents stream per file (IAsyncOperation when offered) — and writes them into <dir>. A failure
 * on the way makes it give up: it reports the failed end (EndOperation, or "Performed DropEffect" 0)
 * and releases what it holds.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ComIDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace SharingServiceStub;

/// <summary>Pastes virtual files from the clipboard into a folder, printing what it got.</summary>
static class PasteProbe
{
    /// <summary>Starts the paste into <paramref name="destDir"/> on its own STA thread and returns at once,
    /// so the console stays free (e.g. to send ABORT_CLIPBOARD_VIRTUAL while a read waits).</summary>
    public static void Run(string destDir)
    {
        var t = new Thread(() => Paste(destDir)) { IsBackground = true, Name = "PasteProbe" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    static void Paste(string destDir)
    {
        ComIDataObject? data = null;
        IAsyncOperation? op = null;
        int hr = 0, files = 0;
        long bytes = 0;
        try
        {
            Marshal.ThrowExceptionForHR(OleInitialize(0));
            Marshal.ThrowExceptionForHR(OleGetClipboard(out data));
            op = data as IAsyncOperation;
            if (op != null) { op.GetAsyncMode(out int a); if (a != 0) op.StartOperation(0); else op = null; }
            var desc = GetGlobal(data, "FileGroupDescriptorW");
            int n = BitConverter.ToInt32(desc, 0);
            Console.WriteLine($"[paste] {n} item(s) on the clipboard{(op != null ? " (async)" : "")}");
            for (int i = 0; i < n; i++)
            {
                var e = desc.AsSpan(4 + i * 592, 592);
                var rel = MemoryMarshal.Cast<byte, char>(e.Slice(72, 520)).ToString().Split('\0')[0];
                long size = ((long)BitConverter.ToUInt32(e[64..]) << 32) | BitConverter.ToUInt32(e[68..]);
                var path = Path.Combine(destDir, rel);
                if ((BitConverter.ToInt32(e[36..]) & 0x10) != 0) { Directory.CreateDirectory(path); continue; }
                var fmt = Format("FileContents", i, TYMED.TYMED_ISTREAM);
                data.GetData(ref fmt, out var med);
                var stm = (IStream)Marshal.GetObjectForIUnknown(med.unionmember);
                ReleaseStgMedium(ref med);
                var got = Marshal.AllocHGlobal(4);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using var fs = File.Create(path);
                    var buf = new byte[65536];
                    for (long left = size; left > 0;)
                    {
                        stm.Read(buf, (int)Math.Min(buf.Length, left), got);
                        int k = Marshal.ReadInt32(got);
                        if (k == 0) throw new EndOfStreamException($"{rel} ended {left} bytes early");
                        fs.Write(buf, 0, k);
                        left -= k;
                    }
                }
                finally { Marshal.FreeHGlobal(got); Marshal.ReleaseComObject(stm); }
                files++; bytes += size;
                Console.WriteLine($"[paste] {rel}: {size} bytes");
            }
            Console.WriteLine($"[paste] done: {files} file(s), {bytes} bytes in {destDir}");
        }
        catch (Exception ex)
        {
            hr = ex.HResult == 0 ? unchecked((int)0x80004005) : ex.HResult;
            Console.WriteLine($"[paste] gave up after {files} file(s): {ex.Message} (0x{hr:X8})");
        }
        int effect = hr == 0 ? 1 : 0; // DROPEFFECT_COPY or NONE
        try
        {
            if (op != null) op.EndOperation(hr, 0, effect);
            else if (data != null)
            {
                SetDword(data, "Performed DropEffect", effect);
                if (hr == 0) SetDword(data, "Paste Succeeded", effect);
            }
        }
        catch (Exception ex) { Console.WriteLine($"[paste] could not report the end: {ex.Message} (0x{ex.HResult:X8})"); }
        if (data != null) Marshal.ReleaseComObject(data);
        // Left before the thread ends, so no proxy is released under Wine's loader lock at thread exit.
        OleUninitialize();
    }

    static FORMATETC Format(string name, int index, TYMED tymed) => new()
    {
        cfFormat = unchecked((short)RegisterClipboardFormatW(name)), dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = index, tymed = tymed,
    };

    static byte[] GetGlobal(ComIDataObject data, string name)
    {
        var fmt = Format(name, -1, TYMED.TYMED_HGLOBAL);
        data.GetData(ref fmt, out var med);
        var b = new byte[(int)GlobalSize(med.unionmember)];
        Marshal.Copy(GlobalLock(med.unionmember), b, 0, b.Length);
        GlobalUnlock(med.unionmember);
        ReleaseStgMedium(ref med);
        return b;
    }

    static void SetDword(ComIDataObject data, string name, int value)
    {
        var fmt = Format(name, -1, TYMED.TYMED_HGLOBAL);
        var h = GlobalAlloc(2, 4);
        Marshal.WriteInt32(GlobalLock(h), value);
        GlobalUnlock(h);
        var med = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = h };
        data.SetData(ref fmt, ref med, true);
    }

    /// <summary>IAsyncOperation, offered by sources that want to hear when the paste ends.</summary>
    [ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAsyncOperation
    {
        void SetAsyncMode(int on);
        void GetAsyncMode(out int on);
        void StartOperation(IntPtr bc);
        void InOperation(out int on);
        void EndOperation(int hr, IntPtr bc, int effect);
    }

    [DllImport("ole32.dll")] static extern int OleInitialize(IntPtr reserved);
    [DllImport("ole32.dll")] static extern void OleUninitialize();
    [DllImport("ole32.dll")] static extern int OleGetClipboard(out ComIDataObject data);
    [DllImport("ole32.dll")] static extern void ReleaseStgMedium(ref STGMEDIUM m);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormatW(string name);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalAlloc(int flags, nint size);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr h);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr h);
    [DllImport("kernel32.dll")] static extern nint GlobalSize(IntPtr h);
}
