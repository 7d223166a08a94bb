/*
 * Virtual files on the clipboard and host drags: a paste reader (OleGetClipboard + FileGroupDescriptorW
 * + FileContents, as a Windows program pastes) waits for the staged bytes, pulls, gives up or is
 * aborted; a drag is cancelled by End(id, false), or dropped onto a window that reads the files.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Xunit;
using ComIDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace GarneVik.Tests;

/// <summary>Clipboard virtual files and host drags through the real OLE calls.</summary>
public class VirtualFilesTests
{
    static string NewStage() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vf-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Runs <paramref name="f"/> on a fresh STA thread, as a pasting or copying program's UI thread.</summary>
    internal static T OnSta<T>(Func<T> f)
    {
        T r = default!; Exception? err = null;
        // OLE is left before the thread ends: proxies released in the thread's exit would call the
        // clipboard thread while holding Wine's loader lock, and deadlock; and a copy made on the
        // thread would stay owned by it, so later offers fail with CLIPBRD_E_CANT_OPEN.
        var t = new Thread(() => { try { r = f(); } catch (Exception e) { err = e; } finally { OleUninitialize(); } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start(); t.Join();
        if (err != null) throw err;
        return r;
    }

    static IStream Contents(int index, out string name)
    {
        OleInitialize(0);
        Marshal.ThrowExceptionForHR(OleGetClipboard(out var data));
        var s = Contents(data, index, out name);
        Marshal.ReleaseComObject(data);
        return s;
    }

    /// <summary>File <paramref name="index"/>'s name from FileGroupDescriptorW and its FileContents stream.</summary>
    static IStream Contents(ComIDataObject data, int index, out string name)
    {
        var f = Fmt("FileGroupDescriptorW", -1, TYMED.TYMED_HGLOBAL);
        data.GetData(ref f, out var m);
        name = Marshal.PtrToStringUni(GlobalLock(m.unionmember) + 4 + index * 592 + 72)!;
        ReleaseStgMedium(ref m);
        f = Fmt("FileContents", index, TYMED.TYMED_ISTREAM);
        data.GetData(ref f, out m);
        var s = (IStream)Marshal.GetObjectForIUnknown(m.unionmember);
        ReleaseStgMedium(ref m); // every reference is dropped before the thread ends, as OLE needs
        return s;
    }

    static FORMATETC Fmt(string n, int i, TYMED t) => new() { cfFormat = (short)RegisterClipboardFormatW(n), dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = i, tymed = t };

    [Fact]
    public void Paste_WaitsForStagedBytes_AndPulls()
    {
        var stage = NewStage();
        string? pulled = null;
        VirtualFileClipboard.ContentsRequested += s => { if (s == stage) pulled = s; };
        VirtualFileClipboard.SetOnClipboard(stage, [new("d", 0, true), new("d/a.txt", 5, false)]);
        var (name, text) = OnSta(() =>
        {
            var s = Contents(1, out var n);
            Task.Delay(500).ContinueWith(_ => { Directory.CreateDirectory(Path.Combine(stage, "d")); File.WriteAllText(Path.Combine(stage, "d", "a.txt"), "hello"); });
            var buf = new byte[5];
            s.Read(buf, 5, 0);
            Marshal.ReleaseComObject(s);
            return (n, System.Text.Encoding.ASCII.GetString(buf));
        });
        Assert.Equal(@"d\a.txt", name);
        Assert.Equal("hello", text);
        Assert.Equal(stage, pulled);
    }

    [Fact]
    public void Abort_StopsWaitingRead()
    {
        var stage = NewStage();
        VirtualFileClipboard.SetOnClipboard(stage, [new("never.bin", 10, false)]);
        var hr = OnSta(() =>
        {
            var s = Contents(0, out _);
            Task.Delay(500).ContinueWith(_ => VirtualFileClipboard.Abort(stage));
            try { s.Read(new byte[10], 10, 0); return 0; }
            catch (COMException e) { return e.HResult; }
            finally { Marshal.ReleaseComObject(s); }
        });
        Assert.Equal(unchecked((int)0x80004004), hr); // E_ABORT
    }

    [Fact]
    public void PasteGivingUp_EndsOperationUnsuccessfully()
    {
        var stage = NewStage();
        File.WriteAllText(Path.Combine(stage, "b.txt"), "0123456789");
        (int hr, int effect)? ended = null;
        VirtualFileClipboard.OperationEnded += (s, hr, e) => { if (s == stage) ended = (hr, e); };
        VirtualFileClipboard.SetOnClipboard(stage, [new("b.txt", 10, false)]);
        OnSta(() => { var s = Contents(0, out _); s.Read(new byte[4], 4, 0); return Marshal.ReleaseComObject(s); });
        Assert.NotNull(ended);
        Assert.NotEqual(0, ended.Value.hr);
        Assert.Equal(0, ended.Value.effect);
    }

    [Fact]
    public async Task DragEndWithoutDrop_AnswersCancel()
    {
        var done = new TaskCompletionSource<(int, string?)>();
        HostDragDrop.Begin("t-drag", NewStage(), [new("x.txt", 1, false)], null, (e, err) => done.TrySetResult((e, err)));
        Thread.Sleep(500);
        HostDragDrop.End("t-drag", false);
        Assert.Equal((0, (string?)null), await done.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task DragEndWithDrop_DeliversTheFilesToTheWindowUnderThePointer()
    {
        var stage = NewStage();
        File.WriteAllText(Path.Combine(stage, "a.txt"), "dropped bytes");
        var received = new TaskCompletionSource<(string, string)>();
        using var shown = new ManualResetEventSlim();
        Form form = null!;
        var ui = new Thread(() => // the target program's UI thread
        {
            form = new Form { StartPosition = FormStartPosition.Manual, Bounds = new(100, 100, 300, 200), AllowDrop = true, TopMost = true };
            form.DragEnter += (_, e) => e.Effect = DragDropEffects.Copy;
            form.DragOver += (_, e) => e.Effect = DragDropEffects.Copy;
            form.DragDrop += (_, e) => // as a Windows program takes dropped virtual files
            {
                var s = Contents((ComIDataObject)e.Data, 0, out var name);
                var buf = new byte[13];
                s.Read(buf, buf.Length, 0);
                received.TrySetResult((name, System.Text.Encoding.ASCII.GetString(buf)));
            };
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        var ct = TestContext.Current.CancellationToken;
        Assert.True(shown.Wait(10000, ct));
        Cursor.Position = new(250, 200);

        var done = new TaskCompletionSource<(int, string?)>(TaskCreationOptions.RunContinuationsAsynchronously); // not on the drag thread
        HostDragDrop.Begin("t-drop", stage, [new("a.txt", 13, false)], null, (e, err) => done.TrySetResult((e, err)));
        Thread.Sleep(500);
        HostDragDrop.End("t-drop", true);
        Assert.Equal((1, (string?)null), await done.Task.WaitAsync(TimeSpan.FromSeconds(10), ct)); // DROPEFFECT_COPY
        Assert.Equal(("a.txt", "dropped bytes"), await received.Task.WaitAsync(TimeSpan.FromSeconds(10), ct));
        Thread.Sleep(500); // the drag thread ends meanwhile; its teardown must not take the process down
        form.Invoke(form.Close);
        ui.Join();
    }

    [DllImport("ole32.dll")] static extern int OleInitialize(IntPtr reserved);
    [DllImport("ole32.dll")] static extern void OleUninitialize();
    [DllImport("ole32.dll")] static extern int OleGetClipboard(out ComIDataObject data);
    [DllImport("ole32.dll")] static extern void ReleaseStgMedium(ref STGMEDIUM m);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormatW(string n);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr h);
}
