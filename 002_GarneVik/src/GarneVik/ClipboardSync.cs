/*
 * Mirrors the host clipboard to the viewer and applies viewer clipboard content locally, all
 * through one hidden listener window whose message loop runs on a dedicated STA thread. On each
 * clipboard-update notification, OnClipboardChanged checks for a file list first, then plain text,
 * then rich formats, and sends only what differs from the last value recorded under Gate. Incoming
 * text, rich and virtual-file content is marshalled onto that same thread with BeginInvoke, and
 * listening is paused during each write so the viewer's own copy is not echoed back. Start must be
 * called after construction, and Dispose ends the loop.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;
using EvsarixShared;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsClipboard = System.Windows.Forms.Clipboard;

namespace GarneVik;

/// <summary>
/// Each instance owns only the listener thread; the recorded keys and the window are static, so
/// every instance and every static Apply method share the same state.
/// </summary>
internal sealed class ClipboardSync : IDisposable
{
    /// <summary>
    /// Guards the three last-sent values, which are read and written both from the listener thread
    /// and from whichever threads call the Apply methods.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The limit is counted in UTF-8 bytes, not characters: 400,000 characters of three-byte text
    /// come to 1,200,000 bytes, which exceeds the 1,048,576 allowed.
    /// </summary>
    private const int MaxClipboardTextBytes = 1024 * 1024;
    /// <summary>
    /// Echo-suppression record: each field holds what was last sent or applied, and clearing one to
    /// empty forces the next matching clipboard content to be sent again.
    /// </summary>
    private static string _lastText = "";
    private static string _lastFilesKey = "";
    private static string _lastRichKey = "";
    /// <summary>
    /// Set by Run only while the message loop is alive; null means no thread is available to
    /// receive marshalled work.
    /// </summary>
    private static ClipboardListenerWindow? _window;
    private readonly Thread _thread;

    public ClipboardSync()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "ClipboardSync" };
        // The apartment must be set to STA before Start, because the Windows Forms clipboard calls
        // go through OLE, which requires a single-threaded apartment.
        _thread.SetApartmentState(ApartmentState.STA);
    }

    public void Start() => _thread.Start();

    public static void ApplyRemoteText(string text)
    {
        // Empty or oversized text is dropped silently, and the host clipboard is left unchanged.
        if (string.IsNullOrEmpty(text)) return;
        if (Encoding.UTF8.GetByteCount(text) > MaxClipboardTextBytes) return;

        // The field is read once into a local so the disposed check and BeginInvoke act on the
        // same instance even if Run clears the field in between.
        var w = _window;
        if (w != null && !w.IsDisposed)
        {
            w.BeginInvoke(() => ApplyRemoteTextOnClipboardThread(text));
            return;
        }

        // With no listener window, the text is set from a short-lived STA thread of its own, which
        // leaves OLE before it ends: that hands the text to the clipboard, else the ended thread
        // keeps it and later offers fail with CLIPBRD_E_CANT_OPEN.
        var t = new Thread(() => { ApplyRemoteTextOnClipboardThread(text); OleUninitialize(); });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>
    /// Put the files staged in <paramref name="stageDir"/> on the clipboard as virtual files and
    /// report the outcome through <paramref name="done"/> (null on success, else the error message).
    /// </summary>
    public static void ApplyRemoteVirtualFiles(string stageDir, IReadOnlyList<VirtualFileClipboard.Item> items, Action<string?> done)
    {
        // Follows the same pattern as text: work is marshalled onto the listener thread when it is
        // up, otherwise it runs on a one-off STA thread, and both branches perform identical
        // steps.
        var w = _window;
        if (w != null && !w.IsDisposed)
        {
            w.BeginInvoke(() =>
            {
                try
                {
                    _window?.PauseListening();
                    WinFormsApplication.OleRequired(); // FileGroupDescriptor render needs OLE up on this thread
                    VirtualFileClipboard.SetOnClipboard(stageDir, items);
                    // Clearing all three keys after the files land means the next host-side copy,
                    // even one equal to an earlier one, is treated as new and sent.
                    lock (Gate) { _lastFilesKey = ""; _lastText = ""; _lastRichKey = ""; }
                    FileLog.Info($"[Clipboard] Viewer -> host virtual files={items.Count} stage={stageDir}");
                    // done is called exactly once per attempt, on the thread that did the work,
                    // with null on success or the exception message on failure.
                    done(null);
                }
                catch (Exception ex)
                {
                    FileLog.Info("[Clipboard] Virtual files apply failed: " + ex.Message);
                    done(ex.Message);
                }
                finally { _window?.ResumeListening(); }
            });
            return;
        }

        var t = new Thread(() =>
        {
            try
            {
                _window?.PauseListening();
                WinFormsApplication.OleRequired();
                VirtualFileClipboard.SetOnClipboard(stageDir, items);
                lock (Gate) { _lastFilesKey = ""; _lastText = ""; _lastRichKey = ""; }
                FileLog.Info($"[Clipboard] Viewer -> host virtual files={items.Count} stage={stageDir}");
                done(null);
            }
            catch (Exception ex)
            {
                FileLog.Info("[Clipboard] Virtual files apply failed: " + ex.Message);
                done(ex.Message);
            }
            finally { _window?.ResumeListening(); }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>
    /// Builds an order-sensitive fingerprint of a file list: C:\a.txt and C:\b.txt give
    /// "C:\a.txt|C:\b.txt|", so the same files in another order count as a change.
    /// </summary>
    private static string FilesKey(StringCollection list)
    {
        var sb = new StringBuilder();
        foreach (var s in list) sb.Append(s).Append('|');
        return sb.ToString();
    }

    private void Run()
    {
        try
        {
            using var window = new ClipboardListenerWindow(OnClipboardChanged);
            // The window is published before the loop starts so that other threads can BeginInvoke
            // onto it.
            _window = window;
            FileLog.Info("[Clipboard] Host clipboard listener started");
            WinFormsApplication.Run(window);
        }
        catch (Exception ex)
        {
            FileLog.Info("[Clipboard] Listener failed: " + ex.Message);
        }
        finally
        {
            _window = null;
            FileLog.Info("[Clipboard] Host clipboard listener stopped");
        }
    }

    /// <summary>
    /// Runs on the listener thread for every clipboard update, and once when the window handle is
    /// created.
    /// </summary>
    private static void OnClipboardChanged()
    {
        var fileList = TryGetFileDropList();
        // A file list takes priority: when one is present, text and rich formats are not examined
        // for this update.
        if (fileList is { Count: > 0 })
        {
            var key = FilesKey(fileList);
            lock (Gate)
            {
                // Repeated notifications for the same selection are ignored; a new file list
                // resets the text and rich keys so that a later identical text copy is sent again.
                if (key == _lastFilesKey) return;
                _lastFilesKey = key;
                _lastText = "";
                _lastRichKey = "";
            }
            // The list is expanded into entries, a byte total and a truncated flag, which are
            // forwarded to the viewer unchanged.
            var (entries, totalBytes, truncated) = FileGestures.ExpandDropList(fileList);
            IpcRemoteInput.SendClipboardFilesChanged(entries, totalBytes, truncated);
            FileLog.Info($"[Clipboard] Host -> viewer files={entries.Count} bytes={totalBytes} truncated={truncated}");
            return;
        }

        string previous;
        // Only the previous value is read under the lock; the clipboard read itself runs without
        // holding it.
        lock (Gate) previous = _lastText;

        var text = TryGetClipboardText();
        if (text != null && text != previous)
        {
            if (Encoding.UTF8.GetByteCount(text) > MaxClipboardTextBytes)
            {
                // Oversized text is still recorded, so repeated notifications for the same content
                // skip it quietly instead of logging each time.
                lock (Gate) { _lastText = text; }
                FileLog.Info($"[Clipboard] Host text too large, skipped chars={text.Length}");
            }
            else
            {
                lock (Gate)
                {
                    _lastText = text;
                    // Recording new text clears the file key, so the next file list counts as new
                    // even if it matches the last one.
                    _lastFilesKey = "";
                }
                IpcRemoteInput.SendClipboardTextChanged(text);
                FileLog.Info($"[Clipboard] Host -> viewer sent chars={text.Length}");
            }
        }

        // Rich formats are checked after text on every non-file update, so a single copy can
        // produce both a text message and a rich message.
        SendRichIfChanged();
    }

    private static void SendRichIfChanged()
    {
        List<RichClipboard.Format>? formats;
        try { formats = RichClipboard.Capture(); }
        catch (Exception ex) { FileLog.Info("[RichClip] Capture failed: " + ex.Message); return; }

        // When there are no rich formats, the key is cleared so the next rich copy goes out even
        // if it equals the previous one.
        if (formats == null) { lock (Gate) _lastRichKey = ""; return; }

        var key = RichClipboard.Key(formats);
        lock (Gate)
        {
            // The key is recorded before the size check, so an oversized copy is skipped once and
            // not repacked on later notifications.
            if (key == _lastRichKey) return;
            _lastRichKey = key;
        }

        var packed = RichClipboard.Pack(formats);
        // The cap is 16 MiB, or 16,777,216 bytes of packed data; a larger bundle is not sent, and
        // the viewer keeps only the text already sent above.
        if (packed.Length > 16 * 1024 * 1024)
        {
            FileLog.Info($"[RichClip] Host copy too large to share ({packed.Length / 1024} KB packed) — text only");
            return;
        }
        IpcRemoteInput.SendClipboardRichChanged(packed);
        FileLog.Info($"[RichClip] Host -> viewer {RichClipboard.Describe(formats)} ({packed.Length / 1024} KB packed)");
    }

    /// <summary>Apply a rich copy that arrived from the viewer (runs on the clipboard STA thread).</summary>
    public static void ApplyRemoteRich(byte[] bundle)
    {
        // Unlike text, rich content needs the listener window as clipboard owner, so there is no
        // fallback thread: with no window the bundle is dropped.
        var w = _window;
        if (w != null && !w.IsDisposed)
        {
            w.BeginInvoke(() =>
            {
                try
                {
                    var formats = RichClipboard.Unpack(bundle);
                    if (formats.Count == 0) return;
                    var owner = (_window != null && !_window.IsDisposed && _window.IsHandleCreated)
                        ? _window.Handle : IntPtr.Zero;
                    if (owner == IntPtr.Zero)
                    {
                        FileLog.Info("[RichClip] No clipboard window to own the paste");
                        return;
                    }
                    _window?.PauseListening();
                    var text = RichClipboard.Apply(owner, formats);
                    lock (Gate)
                    {
                        // Records the applied key and the text reported by RichClipboard.Apply, so
                        // the content just written is not sent back to the viewer.
                        _lastRichKey = RichClipboard.Key(formats);
                        _lastText = text;
                        _lastFilesKey = "";
                    }
                    FileLog.Info("[RichClip] Viewer -> host applied " + RichClipboard.Describe(formats));
                }
                catch (Exception ex)
                {
                    FileLog.Info("[RichClip] Apply failed: " + ex.Message);
                }
                finally { _window?.ResumeListening(); }
            });
            return;
        }

        FileLog.Info("[RichClip] Clipboard listener not running — viewer copy dropped");
    }

    private static void ApplyRemoteTextOnClipboardThread(string text)
    {
        try
        {
            // Listening is switched off during the write and switched back on in finally, even
            // when SetText throws.
            _window?.PauseListening();
            WinFormsClipboard.SetText(text);
            // The rich key is cleared because plain text has replaced whatever rich content was
            // there.
            lock (Gate) { _lastText = text; _lastRichKey = ""; }
            FileLog.Info($"[Clipboard] Viewer -> host applied chars={text.Length}");
        }
        catch (Exception ex)
        {
            FileLog.Info("[Clipboard] Apply remote failed: " + ex.Message);
        }
        finally
        {
            _window?.ResumeListening();
        }
    }

    /// <summary>
    /// Clipboard access can throw when another process holds the clipboard open; both readers turn
    /// any failure into null, which callers treat as no content.
    /// </summary>
    private static StringCollection? TryGetFileDropList()
    {
        try
        {
            return WinFormsClipboard.ContainsFileDropList()
                ? WinFormsClipboard.GetFileDropList()
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetClipboardText()
    {
        try
        {
            return WinFormsClipboard.ContainsText() ? WinFormsClipboard.GetText() : null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // ExitThread is posted so the loop ends on its own thread; if there is no window, nothing
        // is posted.
        _window?.BeginInvoke(WinFormsApplication.ExitThread);
        // Waits at most one second; the thread is a background thread, so a stuck loop does not
        // keep the process alive.
        try { _thread.Join(1000); } catch { }
    }

    [DllImport("ole32.dll")]
    private static extern void OleUninitialize();

    /// <summary>
    /// An invisible 1x1 form (zero opacity, no taskbar entry, hidden on Load) that exists only to
    /// own a window handle for receiving clipboard notifications.
    /// </summary>
    private sealed class ClipboardListenerWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// WM_CLIPBOARDUPDATE, the message Windows posts to windows registered with
        /// AddClipboardFormatListener.
        /// </summary>
        private const int WM_CLIPBOARDUPDATE = 0x031D;
        private readonly Action _onClipboardChanged;
        /// <summary>
        /// Tracks registration so that Pause and Resume are idempotent; both do nothing before the
        /// handle exists.
        /// </summary>
        private bool _listening;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        public ClipboardListenerWindow(Action onClipboardChanged)
        {
            _onClipboardChanged = onClipboardChanged;
            ShowInTaskbar = false;
            Opacity = 0;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            Width = 1;
            Height = 1;
            Load += (_, _) => Visible = false;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Registers as soon as a handle exists, then runs the handler once so content already
            // on the clipboard is sent without waiting for a change.
            ResumeListening();
            OnClipboardChanged();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            PauseListening();
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Messages that arrive while listening is paused are ignored, which is how writes made
            // by the Apply methods go unreported.
            if (m.Msg == WM_CLIPBOARDUPDATE && _listening)
                OnClipboardChanged();
            base.WndProc(ref m);
        }

        public void PauseListening()
        {
            if (!_listening || !IsHandleCreated)
                return;
            RemoveClipboardFormatListener(Handle);
            _listening = false;
        }

        public void ResumeListening()
        {
            if (_listening || !IsHandleCreated)
                return;
            // If registration fails, _listening stays false, so a later Resume call tries again.
            if (AddClipboardFormatListener(Handle))
                _listening = true;
            else
                FileLog.Info($"[Clipboard] AddClipboardFormatListener failed: {Marshal.GetLastWin32Error()}");
        }

        private void OnClipboardChanged()
        {
            // Handler exceptions are logged and swallowed so that one failed read does not end the
            // message loop.
            try { _onClipboardChanged(); }
            catch (Exception ex) { FileLog.Info("[Clipboard] Change handler failed: " + ex.Message); }
        }
    }
}
