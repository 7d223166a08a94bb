/*
 * The viewer's files offered on the host as virtual files (CFSTR_FILEDESCRIPTORW + CFSTR_FILECONTENTS).
 * The bytes come from the stage folder while the viewer uploads them: each FileContents stream's Read
 * blocks until the file there holds enough bytes, and stops when the stage is aborted. The first
 * content request of an operation raises ContentsRequested; IAsyncOperation.EndOperation, the
 * "Paste Succeeded" format, or a stream released before its end (a paste that gave up; the only signal
 * Wine's OLE clipboard passes on) raises OperationEnded. The same data object backs host drags.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ComIDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace GarneVik;

/// <summary>Puts staged viewer files on the host clipboard as virtual files.</summary>
internal static class VirtualFileClipboard
{
    /// <summary>One offered entry: path relative to the stage folder, byte size, folder flag.</summary>
    public readonly record struct Item(string Rel, long Size, bool IsDir);

    /// <summary>Log sink; null means no logging.</summary>
    public static Action<string>? Log;
    /// <summary>A paste or drop of (stage) ended with (hr, drop effect); hr 0 and a non-zero effect is success.</summary>
    public static event Action<string, int, int>? OperationEnded;
    /// <summary>A paste or drop started reading the contents of (stage).</summary>
    public static event Action<string>? ContentsRequested;

    const int E_ABORT = unchecked((int)0x80004004), DV_E_FORMATETC = unchecked((int)0x80040064);
    const int E_NOTIMPL = unchecked((int)0x80004001), OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
    static readonly short CfDescriptor = Cf("FileGroupDescriptorW"), CfContents = Cf("FileContents"),
        CfPreferred = Cf("Preferred DropEffect"), CfPerformed = Cf("Performed DropEffect"), CfPasteOk = Cf("Paste Succeeded");
    static readonly ConcurrentDictionary<string, CancellationTokenSource> Aborts = new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentQueue<Action> Queue = new();
    static int _staId;
    static ComIDataObject? _offer;

    /// <summary>Offers <paramref name="items"/> of <paramref name="stageDir"/> on the clipboard (OleSetClipboard
    /// on this class's own STA thread, whose message loop serves the pastes). Throws on failure.</summary>
    public static void SetOnClipboard(string stageDir, IReadOnlyList<Item> items)
    {
        var data = Create(stageDir, items);
        OnSta(() => { Marshal.ThrowExceptionForHR(OleSetClipboard(data)); _offer = data; });
        Log?.Invoke($"[VirtualClip] Offered {items.Count} item(s) of {stageDir}");
    }

    /// <summary>Stops every waiting or later read of <paramref name="stage"/>'s files.</summary>
    public static void Abort(string stage)
    {
        Aborts.GetOrAdd(stage, _ => new()).Cancel();
        Log?.Invoke($"[VirtualClip] Aborted {stage}");
    }

    /// <summary>A new virtual-file data object for a clipboard offer or a drag.</summary>
    internal static ComIDataObject Create(string stage, IReadOnlyList<Item> items) => new FileData(stage, items.ToArray());

    static CancellationToken Token(string stage) => Aborts.GetOrAdd(stage, _ => new()).Token;

    /// <summary>Runs <paramref name="work"/> on the clipboard STA thread (started on first use) and waits;
    /// the thread pumps messages so other processes' pastes are served. Rethrows the work's exception.</summary>
    static void OnSta(Action work)
    {
        lock (Queue)
            if (_staId == 0)
            {
                using var ready = new ManualResetEventSlim();
                var t = new Thread(() =>
                {
                    OleInitialize(0);
                    _staId = GetCurrentThreadId();
                    SetTimer(0, 0, 100, 0); // wakes the loop to drain work whose wake-up a nested pump swallowed
                    ready.Set();
                    while (GetMessageW(out var msg, 0, 0, 0) > 0)
                    {
                        DispatchMessageW(msg);
                        while (Queue.TryDequeue(out var a)) a();
                    }
                }) { IsBackground = true, Name = "VirtualClipboard" };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                ready.Wait();
                // Take the offer down before the runtime stops, or OLE's teardown calls into dead managed code.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => OnSta(() =>
                {
                    if (_offer != null && OleIsCurrentClipboard(_offer) == 0) OleSetClipboard(null);
                });
            }
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Queue.Enqueue(() => { try { work(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
        PostThreadMessageW(_staId, 0x8000 /* WM_APP */, 0, 0);
        done.Wait();
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
    }

    static short Cf(string name) => unchecked((short)RegisterClipboardFormatW(name));

    static void Fire(Action a) { try { a(); } catch (Exception ex) { Log?.Invoke("[VirtualClip] Handler failed: " + ex.Message); } }

    /// <summary>The OLE data object: descriptor, per-index content streams, drop-effect formats,
    /// any format a drag helper stores through SetData, and IAsyncOperation.</summary>
    [ComVisible(true)]
    sealed class FileData(string stage, Item[] items) : ComIDataObject, IAsyncOperation
    {
        readonly ConcurrentDictionary<short, byte[]> _stored = new();
        int _pulled, _started, _async = 1;

        public void GetData(ref FORMATETC f, out STGMEDIUM m)
        {
            if (f.cfFormat == CfContents && (f.tymed & TYMED.TYMED_ISTREAM) != 0 && f.lindex >= 0 && f.lindex < items.Length && !items[f.lindex].IsDir)
            {
                if (Token(stage).IsCancellationRequested) throw new COMException("aborted", E_ABORT);
                if (Interlocked.Exchange(ref _pulled, 1) == 0) Fire(() => ContentsRequested?.Invoke(stage));
                var it = items[f.lindex];
                m = new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = StageStream.Create(this, Path.Combine(stage, it.Rel), it.Size) };
                return;
            }
            byte[]? b = f.cfFormat == CfDescriptor ? Descriptor() : f.cfFormat == CfPreferred ? BitConverter.GetBytes(1)
                : _stored.TryGetValue(f.cfFormat, out var s) ? s : null;
            if (b == null || (f.tymed & TYMED.TYMED_HGLOBAL) == 0) throw new COMException(null, DV_E_FORMATETC);
            var h = GlobalAlloc(2, b.Length);
            Marshal.Copy(b, 0, GlobalLock(h), b.Length);
            GlobalUnlock(h);
            m = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = h };
        }

        /// <summary>FILEGROUPDESCRIPTORW: a count, then 592-byte FILEDESCRIPTORW entries.</summary>
        byte[] Descriptor()
        {
            var b = new byte[4 + items.Length * 592];
            BitConverter.TryWriteBytes(b, items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                var e = b.AsSpan(4 + i * 592, 592);
                BitConverter.TryWriteBytes(e, 0x80004044u); // FD_UNICODE | FD_PROGRESSUI | FD_FILESIZE | FD_ATTRIBUTES
                BitConverter.TryWriteBytes(e[36..], items[i].IsDir ? 0x10 : 0x80);
                BitConverter.TryWriteBytes(e[64..], (uint)(items[i].Size >> 32));
                BitConverter.TryWriteBytes(e[68..], (uint)items[i].Size);
                var name = items[i].Rel.Replace('/', '\\');
                MemoryMarshal.AsBytes(name.AsSpan(0, Math.Min(name.Length, 259))).CopyTo(e[72..]);
            }
            return b;
        }

        public int QueryGetData(ref FORMATETC f) =>
            f.cfFormat == CfContents || f.cfFormat == CfDescriptor || f.cfFormat == CfPreferred || _stored.ContainsKey(f.cfFormat) ? 0 : DV_E_FORMATETC;

        public void SetData(ref FORMATETC f, ref STGMEDIUM m, bool release)
        {
            if (m.tymed != TYMED.TYMED_HGLOBAL) throw new COMException(null, DV_E_FORMATETC);
            var p = GlobalLock(m.unionmember);
            var b = new byte[(int)GlobalSize(m.unionmember)];
            Marshal.Copy(p, b, 0, b.Length);
            GlobalUnlock(m.unionmember);
            if (release) ReleaseStgMedium(ref m);
            if (f.cfFormat == CfPasteOk) { if (_started == 0) End(0, b.Length >= 4 ? BitConverter.ToInt32(b) : 0); } // non-async target's success
            else if (f.cfFormat != CfPerformed) _stored[f.cfFormat] = b;    // e.g. the drag helper's image
        }

        public IEnumFORMATETC EnumFormatEtc(DATADIR dir)
        {
            if (dir != DATADIR.DATADIR_GET) throw new COMException(null, E_NOTIMPL);
            var list = new List<FORMATETC> { Fmt(CfDescriptor, TYMED.TYMED_HGLOBAL), Fmt(CfContents, TYMED.TYMED_ISTREAM), Fmt(CfPreferred, TYMED.TYMED_HGLOBAL) };
            list.AddRange(_stored.Keys.Select(k => Fmt(k, TYMED.TYMED_HGLOBAL)));
            Marshal.ThrowExceptionForHR(SHCreateStdEnumFmtEtc(list.Count, list.ToArray(), out var e));
            return e;
        }

        static FORMATETC Fmt(short cf, TYMED t) => new() { cfFormat = cf, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = t };
        public void GetDataHere(ref FORMATETC f, ref STGMEDIUM m) => throw new COMException(null, E_NOTIMPL);
        public int GetCanonicalFormatEtc(ref FORMATETC i, out FORMATETC o) { o = i; o.ptd = 0; return 0x00040130; }
        public int DAdvise(ref FORMATETC f, ADVF a, IAdviseSink s, out int c) { c = 0; return OLE_E_ADVISENOTSUPPORTED; }
        public void DUnadvise(int c) => throw new COMException(null, OLE_E_ADVISENOTSUPPORTED);
        public int EnumDAdvise(out IEnumSTATDATA e) { e = null!; return OLE_E_ADVISENOTSUPPORTED; }

        public void SetAsyncMode(int on) => _async = on;
        public void GetAsyncMode(out int on) => on = _async;
        public void StartOperation(IntPtr bc) => _started = 1;
        public void InOperation(out int on) => on = _started;
        public void EndOperation(int hr, IntPtr bc, int effect) => End(hr, effect);

        /// <summary>A stream of this object was released; before its end that is a paste giving up.</summary>
        internal void StreamClosed(bool complete)
        {
            if (!complete && _pulled == 1 && !Token(stage).IsCancellationRequested) End(E_ABORT, 0);
        }

        void End(int hr, int effect)
        {
            _pulled = _started = 0;
            Log?.Invoke($"[VirtualClip] Operation on {stage} ended hr=0x{hr:X8} effect={effect}");
            Fire(() => OperationEnded?.Invoke(stage, hr, effect));
        }

        internal CancellationToken Cancel => Token(stage);
    }

    /// <summary>A native IStream over one staged file. Hand-made (not a CCW) so its last Release is seen.</summary>
    sealed unsafe class StageStream
    {
        readonly FileData _owner; readonly string _path; readonly long _size;
        long _pos; int _refs = 1; FileStream? _fs;
        static readonly IntPtr Vtbl = MakeVtbl();

        StageStream(FileData owner, string path, long size) { _owner = owner; _path = path; _size = size; }

        public static IntPtr Create(FileData owner, string path, long size)
        {
            var p = (IntPtr*)NativeMemory.Alloc(2, (nuint)sizeof(IntPtr));
            p[0] = Vtbl;
            p[1] = GCHandle.ToIntPtr(GCHandle.Alloc(new StageStream(owner, path, size)));
            return (IntPtr)p;
        }

        static StageStream Of(IntPtr self) => (StageStream)GCHandle.FromIntPtr(((IntPtr*)self)[1]).Target!;

        static IntPtr MakeVtbl()
        {
            var v = (IntPtr*)NativeMemory.AllocZeroed(14, (nuint)sizeof(IntPtr));
            v[0] = (IntPtr)(delegate* unmanaged<IntPtr, Guid*, IntPtr*, int>)&QueryInterface;
            v[1] = (IntPtr)(delegate* unmanaged<IntPtr, uint>)&AddRef;
            v[2] = (IntPtr)(delegate* unmanaged<IntPtr, uint>)&Release;
            v[3] = (IntPtr)(delegate* unmanaged<IntPtr, byte*, uint, uint*, int>)&Read;
            v[5] = (IntPtr)(delegate* unmanaged<IntPtr, long, int, long*, int>)&Seek;
            v[12] = (IntPtr)(delegate* unmanaged<IntPtr, byte*, int, int>)&Stat;
            var notImpl = (IntPtr)(delegate* unmanaged<IntPtr, int>)&NotImpl; // Write, SetSize, CopyTo, Commit, ... Clone
            foreach (var i in new[] { 4, 6, 7, 8, 9, 10, 11, 13 }) v[i] = notImpl;
            return (IntPtr)v;
        }

        [UnmanagedCallersOnly]
        static int QueryInterface(IntPtr self, Guid* iid, IntPtr* ppv)
        {
            var s = iid->ToString();
            bool ok = s is "00000000-0000-0000-c000-000000000046" or "0c733a30-2a1c-11ce-ade5-00aa0044773d" or "0000000c-0000-0000-c000-000000000046";
            *ppv = ok ? self : 0;
            if (ok) Interlocked.Increment(ref Of(self)._refs);
            return ok ? 0 : unchecked((int)0x80004002);
        }

        [UnmanagedCallersOnly] static uint AddRef(IntPtr self) => (uint)Interlocked.Increment(ref Of(self)._refs);

        [UnmanagedCallersOnly]
        static uint Release(IntPtr self)
        {
            var s = Of(self);
            int n = Interlocked.Decrement(ref s._refs);
            if (n != 0) return (uint)n;
            s._fs?.Dispose();
            GCHandle.FromIntPtr(((IntPtr*)self)[1]).Free();
            NativeMemory.Free((void*)self);
            s._owner.StreamClosed(s._pos >= s._size);
            return 0;
        }

        /// <summary>Waits until the staged file holds the requested bytes (or the stage is aborted), then serves them.</summary>
        [UnmanagedCallersOnly]
        static int Read(IntPtr self, byte* pv, uint cb, uint* pcbRead)
        {
            var s = Of(self);
            if (pcbRead != null) *pcbRead = 0;
            int want = (int)Math.Min(cb, Math.Max(0, s._size - s._pos)), got = 0;
            try
            {
                var token = s._owner.Cancel;
                while (want > 0)
                {
                    if (token.IsCancellationRequested) return E_ABORT;
                    if (s._fs == null && File.Exists(s._path))
                        s._fs = new FileStream(s._path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    if (s._fs != null && s._fs.Length >= s._pos + want) break;
                    token.WaitHandle.WaitOne(50);
                }
                while (got < want)
                {
                    s._fs!.Position = s._pos;
                    int n = s._fs.Read(new Span<byte>(pv + got, want - got));
                    if (n == 0) break;
                    got += n; s._pos += n;
                }
                if (pcbRead != null) *pcbRead = (uint)got;
                return got < cb ? 1 : 0; // S_FALSE at the end
            }
            catch (Exception ex) { Log?.Invoke($"[VirtualClip] Read of {s._path} failed: {ex.Message}"); return unchecked((int)0x8003001D); }
        }

        [UnmanagedCallersOnly]
        static int Seek(IntPtr self, long move, int origin, long* newPos)
        {
            var s = Of(self);
            long p = (origin == 0 ? 0 : origin == 1 ? s._pos : s._size) + move;
            if (p < 0) return unchecked((int)0x80030019);
            s._pos = p;
            if (newPos != null) *newPos = p;
            return 0;
        }

        /// <summary>STATSTG (80 bytes on x64): type STGTY_STREAM at 8, cbSize at 16.</summary>
        [UnmanagedCallersOnly]
        static int Stat(IntPtr self, byte* st, int flag)
        {
            new Span<byte>(st, 80).Clear();
            *(int*)(st + 8) = 2;
            *(long*)(st + 16) = Of(self)._size;
            return 0;
        }

        [UnmanagedCallersOnly] static int NotImpl(IntPtr self) => E_NOTIMPL;
    }

    [DllImport("ole32.dll")] static extern int OleSetClipboard(ComIDataObject? data);
    [DllImport("ole32.dll")] static extern int OleInitialize(IntPtr reserved);
    [DllImport("kernel32.dll")] static extern int GetCurrentThreadId();
    [DllImport("user32.dll")] static extern bool PostThreadMessageW(int thread, int msg, nint w, nint l);
    [DllImport("user32.dll")] static extern nint SetTimer(IntPtr hwnd, nint id, int ms, IntPtr proc);
    [DllImport("user32.dll")] static extern int GetMessageW(out Msg msg, IntPtr hwnd, int min, int max);
    [DllImport("user32.dll")] static extern nint DispatchMessageW(in Msg msg);
    [StructLayout(LayoutKind.Sequential)] struct Msg { public IntPtr Hwnd; public int Message; public nint W, L; public int Time, X, Y, Private; }
    [DllImport("ole32.dll")] static extern int OleIsCurrentClipboard(ComIDataObject data);
    [DllImport("ole32.dll")] static extern void ReleaseStgMedium(ref STGMEDIUM m);
    [DllImport("shell32.dll")] static extern int SHCreateStdEnumFmtEtc(int n, [In] FORMATETC[] f, out IEnumFORMATETC e);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormatW(string name);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalAlloc(int flags, nint size);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr h);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr h);
    [DllImport("kernel32.dll")] static extern nint GlobalSize(IntPtr h);
}

/// <summary>IAsyncOperation (IDataObjectAsyncCapability): lets a drop or paste target report its end.</summary>
[ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAsyncOperation
{
    /// <summary>Target asks for (non-zero) or declines asynchronous extraction.</summary>
    void SetAsyncMode(int on);
    /// <summary>Whether the source supports asynchronous extraction.</summary>
    void GetAsyncMode(out int on);
    /// <summary>The target starts extracting.</summary>
    void StartOperation(IntPtr bc);
    /// <summary>Whether an extraction is under way.</summary>
    void InOperation(out int on);
    /// <summary>The target finished with <paramref name="hr"/> and the performed drop effect.</summary>
    void EndOperation(int hr, IntPtr bc, int effect);
}
