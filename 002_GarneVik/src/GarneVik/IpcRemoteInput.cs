/*
 * Bridges this shared PC and a local sharing service over a loopback TCP connection. ConnectLoop
 * keeps reconnecting, sends an auth token first, then hands the stream to ReadLoop. ReadLoop
 * splits the incoming bytes into compact binary input frames and newline-ended JSON commands, and
 * dispatches them to HandleBinaryFrame and HandleJsonCommand. Outbound traffic goes through the
 * static _serverWriter, so other components can push notifications with the static Send* and Push*
 * methods while a connection is up. Static delegates and events connect monitor selection, capture
 * state and encoder settings to the capture side without this class knowing about it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvsarixShared;
namespace GarneVik;

/// <summary>
/// One instance owns the connection loop through Start and Stop. Everything the rest of the program
/// touches is static, so only one live connection is assumed at a time.
/// </summary>
internal sealed class IpcRemoteInput : IDisposable
{
    /// <summary>
    /// Loopback port that ConnectLoop dials on 127.0.0.1.
    /// </summary>
    private const int IpcPort = 45678;

    /// <summary>
    /// Binary frame type bytes. All are below 0x20, which is how ReadLoop tells them apart from
    /// JSON lines. Those start with a printable character such as '{'.
    /// </summary>
    private const byte BIN_MOUSE_MOVE = 0x02;
    private const byte BIN_MOUSE_MOVE_ABS = 0x08;
    private const byte BIN_MOUSE_SCROLL = 0x05;
    private const byte BIN_KEY_INPUT = 0x06;
    private const byte BIN_KEY_TAP = 0x07;
    private const byte BIN_KEY_DOWN = 0x0B;
    private const byte BIN_KEY_UP = 0x0C;
    private const byte BIN_SET_CAPS = 0x0D;

    // Provided by the capture loop for MONITORS_LIST / SELECT_MONITOR.
    public static Func<(int current, List<DxgiScreenCapture.MonitorInfo> monitors)>? GetMonitors;
    /// <summary>
    /// Hooks filled in by the capture side; while one is null, the matching request falls back to
    /// false or is ignored.
    /// </summary>
    public static Func<bool>? IsCombined;
    public static Func<bool>? SupportsCombinedProvider;
    public static Action<int>? SelectMonitor;
    /// <summary>
    /// Raised on the read-loop thread, so handlers run before the next incoming frame or command is
    /// parsed.
    /// </summary>
    public static event Action<bool>? CaptureStateChanged;
    public static event Action? ForceKeyframeRequested;
    public static event Action<long, long, long>? EncoderConfigRequested;
    /// <summary>
    /// Holds the newest ENC_CONFIG values even with no subscriber, so an encoder created later can
    /// pick them up.
    /// </summary>
    public static (long bitrate, long maxrate, long bufsize)? LastEncoderConfig { get; private set; }
    public static event Action<bool>? SingleRefRequested;
    /// <summary>
    /// Holds the last SINGLE_REF request for an encoder created after it arrived; stays false until
    /// one arrives.
    /// </summary>
    public static bool LastSingleRef { get; private set; }
    public static event Action<int>? AudioBitrateRequested;
    /// <summary>
    /// Holds the last positive AUD_BITRATE; stays 0 until one arrives.
    /// </summary>
    public static int LastAudioBitrate { get; private set; }
    /// <summary>Live encoder FPS cap, set by the viewer. 0 == no cap.</summary>
    public static volatile int EncFpsCap;
    /// <summary>Viewer-driven cursor bake flag.
    /// Default false until the first CURSOR_BAKE_* command arrives.</summary>
    public static volatile bool CursorBakeEnabled = false;
    /// <summary>
    /// Raised with true for PRIVACY_ON and false for PRIVACY_OFF.
    /// </summary>
    public static event Action<bool>? PrivacyStateChanged;

    // Static writer reference so the capture side can send state notifications to server.
    private static StreamWriter? _serverWriter;

    /// <summary>
    /// Collects SET_CLIPBOARD_RICH chunks across commands; shared by every connection because it is
    /// static.
    /// </summary>
    private static readonly RichClipboardAssembler _richIn = new();

    // SendCommand is called from several threads at once.  StreamWriter
    // is not thread-safe and a single interleaved write corrupts the
    // byte stream.  Serialise with a lock so every JSON line lands
    // atomically.
    private static readonly object _sendGate = new();

    /// <summary>
    /// Tells the service that the local user ended sharing; does nothing while disconnected and
    /// only logs write errors.
    /// </summary>
    public static void SendStopSharing()
    {
        try
        {
            // Taken into a local once, so a disconnect that clears the field in between cannot
            // cause a null dereference.
            var w = _serverWriter;
            if (w == null) return;
            lock (_sendGate) w.WriteLine(JsonSerializer.Serialize(new { command = "USER_STOP_SHARING" }));
            FileLog.Info("[IPC] Sent USER_STOP_SHARING");
        }
        catch (Exception ex) { FileLog.Info($"[IPC] SendStopSharing error: {ex.Message}"); }
    }

    /// <summary>Called by the capture loop when monitor selection changes.</summary>
    public static void PushMonitorsList()
    {
        // Sends nothing unless both a monitor provider and a live writer exist.
        var state = GetMonitors?.Invoke();
        var w = _serverWriter;
        if (state == null || w == null) return;
        try
        {
            // Each monitor becomes an anonymous object whose property names are the JSON keys the
            // viewer reads.
            var arr = new object[state.Value.monitors.Count];
            // Fuehrungsmonitor ist nicht zwingend (0,0): fuer die Desktop-Bounding-Box
            // INNERE Offsets (vom ersten Monitor) waeren falsch — also min/max ueber alle.
            int minL = int.MaxValue, minT = int.MaxValue, maxR = int.MinValue, maxB = int.MinValue;
            // Example: monitors at (-1920,0) sized 1920x1080 and at (0,0) sized 2560x1440 give
            // minL=-1920, minT=0, maxR=2560, maxB=1440, so the desktop is 4480x1440 at (-1920,0).
            for (int i = 0; i < arr.Length; i++)
            {
                var m = state.Value.monitors[i];
                arr[i] = new { index = m.Index, name = m.Name, x = m.Left, y = m.Top, width = m.Width, height = m.Height, primary = m.IsPrimary };
                if (m.Left < minL) minL = m.Left;
                if (m.Top < minT) minT = m.Top;
                if (m.Left + m.Width > maxR) maxR = m.Left + m.Width;
                if (m.Top + m.Height > maxB) maxB = m.Top + m.Height;
            }
            // Desktop-Bounding-Box (virtueller Desktop) fuer den Viewer. null = keine Monitore.
            object? desktop = arr.Length > 0
                ? new { x = minL, y = minT, width = maxR - minL, height = maxB - minT }
                : null;
            // Missing providers report false, so a viewer never sees combined capture offered
            // without a provider behind it.
            bool combined = IsCombined?.Invoke() ?? false;
            bool supportsCombined = SupportsCombinedProvider?.Invoke() ?? false;
            // With no monitors, desktop serialises as JSON null and monitors as an empty array.
            lock (_sendGate) w.WriteLine(JsonSerializer.Serialize(new { command = "MONITORS_LIST", current = state.Value.current, combined, supportsCombined, desktop, monitors = arr }));
            FileLog.Info($"[IPC] MONITORS_LIST sent ({arr.Length} monitors, current={state.Value.current}, combined={combined}, supportsCombined={supportsCombined}, desktop={(desktop == null ? "none" : $"{maxR - minL}x{maxB - minT}")})");
        }
        catch (Exception ex) { FileLog.Info($"[IPC] PushMonitorsList error: {ex.Message}"); }
    }

    /// <summary>Send a notification to the server that the capture has moved to Winlogon.</summary>
    public static void SendSecureDesktopDetected()
    {
        SendCommand("SECURE_DESKTOP_DETECTED");
    }

    /// <summary>Send notification that capture has left Winlogon back to a normal desktop.</summary>
    public static void SendSecureDesktopLeft()
    {
        SendCommand("SECURE_DESKTOP_LEFT");
    }

    /// <summary>
    /// Send the sender's clipboard text to the server, which forwards it to the
    /// connected viewers.
    /// </summary>
    public static void SendClipboardTextChanged(string text)
    {
        // Null or empty text is never sent, so the viewer never receives an empty clipboard
        // update.
        if (string.IsNullOrEmpty(text)) return;
        SendCommand(new { command = "CLIPBOARD_TEXT_CHANGED", text });
    }

    /// <summary>
    /// The rich bundle travels as base64 in a single JSON line, so its size goes straight into the
    /// line length.
    /// </summary>
    public static void SendClipboardRichChanged(byte[] bundle)
        => SendCommand(new { command = "CLIPBOARD_RICH_CHANGED", data = Convert.ToBase64String(bundle) });

    /// <summary>
    /// Runs once, before first use of the class, so the clipboard log routing and the two event
    /// subscriptions are in place before any connection exists.
    /// </summary>
    static IpcRemoteInput()
    {
        // Route the clipboard subsystems' logging to FileLog.
        VirtualFileClipboard.Log = FileLog.Info;
        RichClipboard.Log = FileLog.Info;
        DragImage.Log = FileLog.Info;

        // Tell the viewer when the host copy of a file clipboard operation ends without
        // success, so it stops waiting for data that will never come.
        VirtualFileClipboard.OperationEnded += (stage, hr, effect) =>
        {
            // Success means hr is 0 and some drop effect was reported; any other pair, including
            // hr 0 with effect 0, counts as failure and cancels the viewer's transfer for that
            // stage.
            if (hr == 0 && effect != 0) return; // success — offers installed
            FileLog.Info($"[VirtualClip] Copy of {stage} ended unsuccessfully (hr=0x{hr:X8}) — asking the viewer to stop");
            SendCommand(new { command = "CLIPBOARD_VIRTUAL_CANCELLED", stage });
        };

        // The paste started reading this stage folder — the viewer has to upload it
        // before the first content byte can be served.
        VirtualFileClipboard.ContentsRequested += (stage) =>
        {
            FileLog.Info($"[VirtualClip] Paste started reading {stage} — asking the viewer to upload");
            SendCommand(new { command = "CLIPBOARD_VIRTUAL_PULL", stage });
        };
    }

    /// <summary>
    /// An empty selection sends nothing. Each entry is reduced to path, rel and size, and
    /// totalBytes and truncated are passed through as given.
    /// </summary>
    public static void SendClipboardFilesChanged(List<FileGestures.Entry> entries, long totalBytes, bool truncated)
    {
        if (entries.Count == 0) return;
        // Materialised with ToArray so the serialiser sees a plain array.
        var list = entries.Select(e => new { path = e.Path, rel = e.Rel, size = e.Size }).ToArray();
        SendCommand(new { command = "CLIPBOARD_FILES_CHANGED", files = list, totalBytes, truncated });
    }

    // ---- Explorer file gestures (host side of paste / drag-and-drop) ----

    /// <summary>Build a drag image from the viewer's payload; null if it is not a
    /// well-formed one (a broken image must never block the drag).</summary>
    private static DragImage.Picture? ParseDragImage(JsonElement root)
    {
        // A missing or non-object image gives null, and the drag goes ahead without a picture.
        if (!root.TryGetProperty("image", out var img) || img.ValueKind != JsonValueKind.Object)
            return null;
        // Missing or non-integer W, H or Cy fall back to 0; a 0 width or height then fails the
        // check below.
        var w = img.TryGetProperty("W", out var we) && we.TryGetInt32(out var wv) ? wv : 0;
        var h = img.TryGetProperty("H", out var he) && he.TryGetInt32(out var hv) ? hv : 0;
        var data = img.TryGetProperty("Data", out var de) ? de.GetString() : null;
        var cy = img.TryGetProperty("Cy", out var ce) && ce.TryGetInt32(out var cv) ? cv : 0;
        // Only images from 1x1 up to 256x256 with a Data string are accepted; for example, 300x100
        // yields null.
        if (w <= 0 || h <= 0 || w > 256 || h > 256 || data == null)
            return null;
        return new DragImage.Picture(w, h, data, cy);
    }

    /// <summary>
    /// Answers on a separate thread, so the read loop is not blocked. Every path replies with the
    /// same id and kind, so the viewer can match the answer to its request.
    /// </summary>
    private static void HandleFileGestureRequest(string id, string kind)
    {
        // Only kind "stage" succeeds, returning a newly created stage folder from
        // FileGestures.NewStageDir. Any other kind gets an error response.
        var t = new Thread(() =>
        {
            try
            {
                // Only the download direction asks the sender for anything.
                if (kind == "stage")
                    SendCommand(new
                    {
                        command = "FILE_GESTURE_RESPONSE",
                        id,
                        kind,
                        dir = FileGestures.NewStageDir(),
                    });
                else
                    SendCommand(new { command = "FILE_GESTURE_RESPONSE", id, kind, error = "unknown request" });
            }
            catch (Exception ex)
            {
                FileLog.Info($"[FileGestures] {kind} request failed: {ex.Message}");
                SendCommand(new { command = "FILE_GESTURE_RESPONSE", id, kind, error = ex.Message });
            }
        });
        // STA apartment is set before Start, as it must be; a background thread does not keep the
        // process alive on exit.
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Name = "FileGesture";
        t.Start();
    }

    /// <summary>
    /// Central sender for notifications that may come from any thread. A missing writer drops the
    /// message silently, and write failures are only logged.
    /// </summary>
    private static void SendCommand(object typedPayload)
    {
        try
        {
            var w = _serverWriter;
            if (w == null) return;  // Not connected yet.
            // Serialise outside the lock; only the write itself is gated.
            var payloadJson = JsonSerializer.Serialize(typedPayload);
            lock (_sendGate)
            {
                w.WriteLine(payloadJson);
            }
            FileLog.Info("[IPC] Sent command payload");
        }
        catch (Exception ex) { FileLog.Info($"[IPC] SendCommand error: {ex.Message}"); }
    }

    /// <summary>
    /// Wraps a bare command name as {"command": name}.
    /// </summary>
    private static void SendCommand(string command) => SendCommand(new { command });

    /// <summary>
    /// _cts doubles as the running flag: non-null means the loop was started and not yet stopped.
    /// </summary>
    private Task? _runTask;
    private CancellationTokenSource? _cts;

    // ----- P/Invoke for LogonUI activation and shutdown -----
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    [DllImport("sas.dll", SetLastError = true)]
    private static extern void SendSAS(bool AsUser);

    /// <summary>
    /// A second Start while running is ignored; the loop runs on the thread pool.
    /// </summary>
    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _runTask = Task.Run(() => ConnectLoop(_cts.Token));
    }

    /// <summary>
    /// Cancels the loop, waits up to two seconds for it and swallows any error from the wait, then
    /// clears both fields so Start can run again.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        try { _runTask?.Wait(2000); } catch { }
        _cts?.Dispose();
        _cts = null;
        _runTask = null;
    }

    public void Dispose() => Stop();


    /// <summary>
    /// One pass per connection: connect, authenticate, read until the stream closes, then wait 3
    /// seconds before the next attempt. Cancellation by Stop ends the loop entirely, while other
    /// errors, a connect timeout among them, are logged and retried.
    /// </summary>
    private async Task ConnectLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            StreamWriter? writer = null;
            try
            {
                using var tcp = new TcpClient();
                // Linked to ct, so either the outer stop or the 5-second connect limit cancels the
                // connect attempt.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(5000);
                // Only loopback is dialled, so the service must run on this same PC.
                await tcp.ConnectAsync("127.0.0.1", IpcPort, timeoutCts.Token);
                tcp.NoDelay = true;
                FileLog.Info($"[IPC] Connected to server IPC on port {IpcPort}");

                var stream = tcp.GetStream();
                // UTF-8 without a byte order mark, and AutoFlush so each WriteLine is sent at once
                // rather than held in a buffer.
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };

                // The token is sent as the first line, before the service's commands are read.
                var token = LoadAuthToken();
                FileLog.Info($"[IPC] Sending REMOTE_INPUT_CONNECT (token len={token.Length})");
                await writer.WriteLineAsync(JsonSerializer.Serialize(new { command = "REMOTE_INPUT_CONNECT", token }));
                // Published only after authentication, so no static sender's line can go out
                // before or into the connect message.
                _serverWriter = writer;

                // Returns when the server closes the stream or ct is cancelled; the finally block
                // then detaches the writer.
                await ReadLoop(stream, writer, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                FileLog.Info($"[IPC] Connection error: {ex.Message}");
            }
            finally
            {
                // Clear the shared writer ONLY if it's still bound to this
                // iteration's stream, so a replacement writer is never clobbered.
                if (ReferenceEquals(_serverWriter, writer))
                    _serverWriter = null;
            }

            if (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Frames and lines may arrive split across reads or several per read, so bytes build up in buf
    /// and are parsed from pos. Whatever incomplete part is left is moved to the front for the next
    /// read.
    /// </summary>
    private static async Task ReadLoop(NetworkStream stream, StreamWriter writer, CancellationToken ct)
    {
        // Starts at 4096 bytes and only ever grows.
        var buf = new byte[4096];
        int bufLen = 0;

        while (!ct.IsCancellationRequested)
        {
            // Reads into the free tail after the leftover bytes from earlier reads.
            var n = await stream.ReadAsync(buf.AsMemory(bufLen, buf.Length - bufLen), ct);
            // A zero-byte read means the server closed the connection, which ends this
            // connection's loop.
            if (n == 0) break;
            bufLen += n;

            int pos = 0;
            while (pos < bufLen)
            {
                // The first byte of each unit decides how it is parsed: below 0x20 is binary,
                // anything else is the start of a JSON line.
                byte first = buf[pos];

                // Binary frame detection
                if (first < 0x20)
                {
                    // Example: a BIN_KEY_INPUT header of 06 00 05 announces 5 bytes of UTF-8,
                    // giving a frame length of 3 + 5 = 8.
                    int frameLen = first switch
                    {
                        BIN_MOUSE_MOVE => 5,       // type + int16 dx + int16 dy
                        BIN_MOUSE_MOVE_ABS => 9,   // type + uint16 normalized X + uint16 normalized Y + uint16 + uint16
                        BIN_MOUSE_SCROLL => 3,     // type + int16 delta
                        BIN_KEY_TAP => 4,          // type + uint16 VK + uint8 modifier flags
                        BIN_KEY_DOWN => 3,         // type + uint16 VK
                        BIN_KEY_UP => 3,           // type + uint16 VK
                        BIN_SET_CAPS => 2,         // type + uint8 desired CapsLock state
                        BIN_KEY_INPUT => // type + uint16 length + utf8 data
                            bufLen - pos < 3 ? -2 :
                            3 + BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(pos + 1, 2)),
                        _ => -1
                    };
                    // With fewer than 3 bytes, the text length is not yet known, so parsing waits
                    // for more data.
                    if (frameLen == -2) break; // need more data
                    // An unrecognised control byte, for example a stray '\n', is skipped one byte
                    // at a time.
                    if (frameLen < 0) { pos++; continue; } // unknown binary type

                    // The whole frame must be buffered before it is handled, so HandleBinaryFrame
                    // never reads past the end.
                    if (bufLen - pos < frameLen) break; // need more data

                    HandleBinaryFrame(buf.AsSpan(pos, frameLen));
                    pos += frameLen;
                    continue;
                }

                // JSON command line
                int nlIndex = Array.IndexOf(buf, (byte)'\n', pos, bufLen - pos);
                // No newline yet means an incomplete JSON line; parsing waits for the next read.
                if (nlIndex < 0) break;

                int lineLen = nlIndex - pos;
                if (lineLen > 0)
                {
                    var line = Encoding.UTF8.GetString(buf, pos, lineLen);
                    try
                    {
                        // Each line is a separate JSON document. Parse errors, or any exception
                        // from the handler, drop just that line and the loop goes on.
                        using var doc = JsonDocument.Parse(line);
                        var root = doc.RootElement;
                        // A line without a command property gives "", which matches no case and so
                        // does nothing.
                        string cmd = root.TryGetProperty("command", out var c) ? c.GetString() ?? "" : "";
                        // Awaited, so commands are handled one at a time in arrival order, and
                        // reading pauses until each one finishes.
                        await HandleJsonCommand(cmd, root, writer);
                    }
                    catch (JsonException) { }
                    catch (Exception) { }
                }
                // Blank lines, where lineLen is 0, are consumed without parsing.
                pos = nlIndex + 1;
            }

            // Compact buffer
            if (pos > 0)
            {
                // Moves the unread tail to index 0, so the next read appends after it.
                int remaining = bufLen - pos;
                if (remaining > 0) Buffer.BlockCopy(buf, pos, buf, 0, remaining);
                bufLen = remaining;
            }
            // Grows the buffer when little free space is left, so a frame or line longer than the
            // buffer can still arrive whole. For example, 4096 unparsed bytes of an 8 KB key-input
            // frame double buf to 8192.
            if (bufLen >= buf.Length - 256)
                Array.Resize(ref buf, buf.Length * 2);
        }
    }

    /// <summary>
    /// The frame length was already checked by ReadLoop; all multi-byte fields are read big-endian.
    /// </summary>
    private static void HandleBinaryFrame(ReadOnlySpan<byte> frame)
    {
        byte type = frame[0];
        switch (type)
        {
            case BIN_MOUSE_MOVE:
                // Example: 02 FF FE 00 03 gives dx=-2 and dy=3.
                short dx = BinaryPrimitives.ReadInt16BigEndian(frame.Slice(1, 2));
                short dy = BinaryPrimitives.ReadInt16BigEndian(frame.Slice(3, 2));
                // A zero move is dropped without calling into NativeInput.
                if (dx == 0 && dy == 0) break;
                NativeInput.SetCursorPosDelta(dx, dy);
                break;
            case BIN_MOUSE_MOVE_ABS:
                // Four unsigned 16-bit fields; the second pair is passed to SetCursorPosAbsolute
                // ahead of the first.
                int normalizedX = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(1, 2));
                int normalizedY = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(3, 2));
                ushort messageMonitorW = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(5, 2));
                int messageMonitorH = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(7, 2));
                NativeInput.SetCursorPosAbsolute(messageMonitorW, messageMonitorH, normalizedX, normalizedY);
                break;
            case BIN_MOUSE_SCROLL:
                short scrollDelta = BinaryPrimitives.ReadInt16BigEndian(frame.Slice(1, 2));
                FileLog.Info($"[IPC] BIN_MOUSE_SCROLL delta={scrollDelta}");
                NativeInput.MouseScroll(scrollDelta);
                break;
            case BIN_KEY_INPUT:
                ushort keyLen = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(1, 2));
                // Empty text is ignored, as is a length that runs past the frame.
                if (keyLen <= 0 || frame.Length < 3 + keyLen) break;
                var keyText = Encoding.UTF8.GetString(frame.Slice(3, keyLen));
                FileLog.Info($"[IPC] BIN_KEY_INPUT len={keyText?.Length ?? 0}");
                NativeInput.TypeText(keyText);
                break;
            case BIN_KEY_TAP:
                ushort tapVk = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(1, 2));
                // VK 0 is ignored.
                if (tapVk <= 0) break;
                // The modifier byte is always present on frames coming from ReadLoop, whose
                // BIN_KEY_TAP frames are always 4 bytes.
                byte tapFlags = frame.Length >= 4 ? frame[3] : (byte)0;
                FileLog.Info("[IPC] BIN_KEY_TAP");
                // Example: flags 0x03 press Shift and Ctrl around the key; flags 0 send a plain
                // tap.
                if (tapFlags != 0)
                {
                    // Bit0=Shift, bit1=Ctrl, bit2=Alt.
                    bool shift = (tapFlags & 1) != 0;
                    bool ctrl = (tapFlags & 2) != 0;
                    bool alt = (tapFlags & 4) != 0;
                    NativeInput.KeyTapWithModifiers(tapVk, ctrl, alt, shift);
                }
                else
                {
                    NativeInput.KeyTap(tapVk);
                }
                break;
            case BIN_KEY_DOWN:
            case BIN_KEY_UP:
                ushort stateVk = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(1, 2));
                if (stateVk <= 0) break;
                // Key-down and key-up share one case and differ only in the type byte.
                bool down = frame[0] == BIN_KEY_DOWN;
                FileLog.Info($"[IPC] BIN_KEY_STATE received by sender down={down}");
                NativeInput.KeyState(stateVk, down);
                break;
            case BIN_SET_CAPS:
                // Any non-zero state byte turns Caps Lock on.
                if (frame.Length >= 2)
                {
                    bool capsOn = frame[1] != 0;
                    FileLog.Info($"[IPC] BIN_SET_CAPS received by sender on={capsOn}");
                    NativeInput.SetCapsLock(capsOn);
                }
                break;
        }
    }

    /// <summary>
    /// Handles one JSON command from the service. Some cases reply on the given writer directly,
    /// others go through SendCommand. A property of the wrong JSON type throws here, and ReadLoop
    /// then drops the whole command.
    /// </summary>
    private static async Task HandleJsonCommand(string cmd, JsonElement root, StreamWriter writer)
    {
        switch (cmd)
        {
            case "REMOTE_SCREEN_INFO":
                var (ww, wh) = NativeInput.GetScreenSize();
                lock (_sendGate) writer.WriteLine(JsonSerializer.Serialize(new { command = "SCREEN_INFO_RESPONSE", width = ww, height = wh }));
                break;
            case "REMOTE_MOUSE_MOVE_ABS":
                // Missing coordinates default to 0.
                int mx = root.TryGetProperty("x", out var xEl) ? xEl.GetInt32() : 0;
                int my = root.TryGetProperty("y", out var yEl) ? yEl.GetInt32() : 0;
                NativeInput.MouseMoveAbsolute(mx, my);
                break;
            case "REMOTE_MOUSE_CLICK":
                // Missing or null button and action default to a left click.
                string button = root.TryGetProperty("button", out var bEl) ? bEl.GetString() ?? "left" : "left";
                string action = root.TryGetProperty("action", out var aEl) ? aEl.GetString() ?? "click" : "click";
                FileLog.Info($"[IPC] REMOTE_MOUSE_CLICK button={button} action={action}");
                NativeInput.MouseClick(button, action);
                break;
            case "REMOTE_KEY_INPUT":
                string text = root.TryGetProperty("text", out var tEl) ? tEl.GetString() ?? "" : "";
                if (!string.IsNullOrEmpty(text))
                {
                    NativeInput.TypeText(text);
                }
                break;
            case "REMOTE_KEY_TAP":
                // Missing or non-positive vk does nothing; otherwise the value is cast to ushort
                // for NativeInput.
                int vk = root.TryGetProperty("vk", out var vkEl) ? vkEl.GetInt32() : 0;
                if (vk > 0)
                {
                    // Any modifier set sends a modified tap; with none set, a plain tap is sent.
                    bool ctrl = root.TryGetProperty("ctrl", out var cEl) && cEl.GetBoolean();
                    bool alt = root.TryGetProperty("alt", out var aEl2) && aEl2.GetBoolean();
                    bool shift = root.TryGetProperty("shift", out var sEl) && sEl.GetBoolean();
                    if (ctrl || alt || shift)
                        NativeInput.KeyTapWithModifiers((ushort)vk, ctrl, alt, shift);
                    else
                        NativeInput.KeyTap((ushort)vk);
                }
                break;
            case "SET_CLIPBOARD_TEXT":
            {
                // Viewer pushed its clipboard text — put it on the operator's clipboard here.
                string clipText = root.TryGetProperty("text", out var tEl2) ? tEl2.GetString() ?? "" : "";
                if (!string.IsNullOrEmpty(clipText))
                    ClipboardSync.ApplyRemoteText(clipText);
                break;
            }

            case "SET_CLIPBOARD_RICH":
            {
                string id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                // Missing seq becomes -1 and missing count 0; RichClipboardAssembler decides what
                // to do with such chunks.
                int seq = root.TryGetProperty("seq", out var seqEl) && seqEl.TryGetInt32(out var sv) ? sv : -1;
                int count = root.TryGetProperty("count", out var cntEl) && cntEl.TryGetInt32(out var cv) ? cv : 0;
                string data = root.TryGetProperty("data", out var datEl) ? datEl.GetString() ?? "" : "";
                try
                {
                    // A non-null result means the bundle is ready and goes onto the local
                    // clipboard; any error from the chunk is logged and dropped.
                    byte[]? bundle = _richIn.Add(id, seq, count, data);
                    if (bundle != null) ClipboardSync.ApplyRemoteRich(bundle);
                }
                catch (Exception ex) { FileLog.Info($"[RichClip] Bad chunk: {ex.Message}"); }
                break;
            }

            case "SET_CLIPBOARD_VIRTUAL":
            case "DRAG_BEGIN":
            {
                string cvId = root.TryGetProperty("id", out var cvIdEl) ? cvIdEl.GetString() ?? "" : "";
                string stage = root.TryGetProperty("stage", out var stEl) ? stEl.GetString() ?? "" : "";
                bool isDrag = cmd == "DRAG_BEGIN";

                // Both commands carry the same file list; only the consumer differs, a drag here
                // or the virtual clipboard.
                var items = new List<VirtualFileClipboard.Item>();
                if (root.TryGetProperty("files", out var fsEl) && fsEl.ValueKind == JsonValueKind.Array)
                    foreach (var f in fsEl.EnumerateArray())
                    {
                        string rel = f.TryGetProperty("rel", out var rEl) ? rEl.GetString() ?? "" : "";
                        long size = f.TryGetProperty("size", out var szEl) && szEl.TryGetInt64(out var sz) ? sz : 0;
                        // An entry counts as a folder only when dir is the JSON literal true;
                        // missing rel becomes "" and missing size becomes 0.
                        bool isDir = f.TryGetProperty("dir", out var dEl) && dEl.ValueKind == JsonValueKind.True;
                        items.Add(new VirtualFileClipboard.Item(rel, size, isDir));
                    }
                // From the wire: the staging folder must be one this sender actually minted,
                // and every Rel must already be a plain relative path.
                if (!FileGestures.IsStageDir(stage) || items.Count == 0
                    || items.Any(i => !FileGestures.IsSafeRelative(i.Rel)))
                {
                    FileLog.Info($"[Clipboard] {cmd} rejected: bad stage folder or names");
                    SendCommand(new { command = "FILE_GESTURE_RESPONSE", id = cvId,
                        kind = isDrag ? "drop" : "virtual", error = "invalid request" });
                    break;
                }
                // Both paths reply asynchronously with FILE_GESTURE_RESPONSE under the request id.
                // The drag reply also carries the drop effect.
                if (isDrag)
                    HostDragDrop.Begin(cvId, stage, items, ParseDragImage(root),
                        (effect, error) => SendCommand(new { command = "FILE_GESTURE_RESPONSE",
                            id = cvId, kind = "drop", effect, error }));
                else
                    ClipboardSync.ApplyRemoteVirtualFiles(stage, items,
                        error => SendCommand(new { command = "FILE_GESTURE_RESPONSE",
                            id = cvId, kind = "virtual", error }));
                break;
            }

            case "DRAG_END":
            {
                string dropId = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                // Only a JSON literal true counts as a completed drop; an empty id is ignored.
                bool endOk = root.TryGetProperty("drop", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                if (dropId.Length > 0) HostDragDrop.End(dropId, endOk);
                break;
            }

            case "ABORT_CLIPBOARD_VIRTUAL":
            {
                // Cancel the host's download. From the wire, so the folder must be one
                // that was actually minted — not any path the viewer names.
                string abortStage = root.TryGetProperty("stage", out var abEl) ? abEl.GetString() ?? "" : "";
                if (abortStage.Length > 0 && FileGestures.IsStageDir(abortStage))
                    VirtualFileClipboard.Abort(abortStage);
                break;
            }

            case "FILE_GESTURE_REQUEST":
            {
                string id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                string kind = root.TryGetProperty("kind", out var kndEl) ? kndEl.GetString() ?? "" : "";
                // Requests without an id are dropped, since a reply could not be matched.
                if (id.Length > 0) HandleFileGestureRequest(id, kind);
                break;
            }

            case "REMOTE_SCREENSHOT":
                // Captured at quality setting 50. A null capture sends no reply at all.
                var jpegB64 = ScreenCapture.CaptureBase64(50);
                if (jpegB64 != null)
                {
                    var (sw, sh) = NativeInput.GetScreenSize();
                    lock (_sendGate) writer.WriteLine(JsonSerializer.Serialize(new { command = "SCREENSHOT_DATA", data = jpegB64, width = sw, height = sh }));
                }
                break;
            case "GET_MONITORS":
                PushMonitorsList();
                break;
            case "SELECT_MONITOR":
                // A missing index becomes -1 and is ignored.
                int selIdx = root.TryGetProperty("index", out var selEl) ? selEl.GetInt32() : -1;
                FileLog.Info($"[IPC] SELECT_MONITOR index={selIdx}");
                if (selIdx >= 0) SelectMonitor?.Invoke(selIdx);
                break;
            case "START_CAPTURE":
                // A receiving viewer wants frames again; start with a keyframe.
                FileLog.Info("[IPC] START_CAPTURE received");
                // Capture is resumed before the keyframe request, so the first encoded frame after
                // resuming is a keyframe.
                CaptureStateChanged?.Invoke(true);
                ForceKeyframeRequested?.Invoke();
                break;
            case "STOP_CAPTURE":
                FileLog.Info("[IPC] STOP_CAPTURE received");
                CaptureStateChanged?.Invoke(false);
                break;
            case "VIEWER_INFO":
                var viewerUser = root.TryGetProperty("viewer", out var viewerEl) ? viewerEl.GetString() ?? "" : "";
                FileLog.Info($"[IPC] VIEWER_INFO received: '{viewerUser}'");
                StopSharingOverlay.UpdateViewer(viewerUser);
                break;
            case "PRIVACY_ON":
                FileLog.Info("[IPC] PRIVACY_ON received");
                PrivacyStateChanged?.Invoke(true);
                break;
            case "PRIVACY_OFF":
                FileLog.Info("[IPC] PRIVACY_OFF received");
                PrivacyStateChanged?.Invoke(false);
                break;
            case "CURSOR_BAKE_ON":
                CursorBakeEnabled = true;
                FileLog.Info("[IPC] CURSOR_BAKE_ON received");
                break;
            case "CURSOR_BAKE_OFF":
                CursorBakeEnabled = false;
                FileLog.Info("[IPC] CURSOR_BAKE_OFF received");
                break;
            case "FORCE_KEYFRAME":
                ForceKeyframeRequested?.Invoke();
                break;

            case "ENC_CONFIG":
            {
                // Missing values are 0; a missing or non-positive bitrate drops the whole request,
                // even if maxrate or bufsize are present.
                long bitrate = root.TryGetProperty("bitrate",  out var bitrateEl) ? bitrateEl.GetInt64() : 0;
                long maxrate = root.TryGetProperty("maxrate",  out var maxrateEl) ? maxrateEl.GetInt64() : 0;
                long bufsize = root.TryGetProperty("bufsize",  out var bufsizeEl) ? bufsizeEl.GetInt64() : 0;
                if (bitrate > 0)
                {
                    // Cached so an encoder that starts later still sees the viewer's
                    // last requested configuration.
                    LastEncoderConfig = (bitrate, maxrate, bufsize);
                    EncoderConfigRequested?.Invoke(bitrate, maxrate, bufsize);
                }
                break;
            }

            case "SINGLE_REF":
            {
                // Viewer requests single-reference mode in the encoder.
                bool single = root.TryGetProperty("single", out var sm) && sm.GetBoolean();
                // A missing single property counts as false and is still cached and raised.
                LastSingleRef = single;
                SingleRefRequested?.Invoke(single);
                break;
            }

            case "AUD_BITRATE":
            {
                // Missing or non-positive values are ignored, so the cached value keeps the last
                // valid bitrate.
                int audioBitrate = root.TryGetProperty("bitrate", out var ap) ? ap.GetInt32() : 0;
                if (audioBitrate > 0)
                {
                    LastAudioBitrate = audioBitrate;
                    AudioBitrateRequested?.Invoke(audioBitrate);
                }
                break;
            }

            case "ENC_FPS_CAP":
            {
                // Viewer-driven encoder FPS cap.
                // Clamped to >= 0 — a negative cap admits no frame and freezes the share;
                // 0 == no cap.
                int fps = root.TryGetProperty("fps", out var fp) ? fp.GetInt32() : 0;
                // Example: fps=-5 becomes 0, meaning no cap.
                EncFpsCap = Math.Max(0, fps);
                FileLog.Info($"[IPC] ENC_FPS_CAP fps={EncFpsCap}{(EncFpsCap == 0 ? " (off)" : "")}");
                break;
            }

            case "REMOTE_LOCK":
                // Trigger the Windows lock screen.
                FileLog.Info("[IPC] REMOTE_LOCK — locking workstation");
                // The native call is made on the read-loop thread; only exceptions are logged.
                try { LockWorkStation(); }
                catch (Exception ex) { FileLog.Info($"[IPC] REMOTE_LOCK error: {ex.Message}"); }
                break;

            case "REMOTE_LOGOFF":
                FileLog.Info("[IPC] REMOTE_LOGOFF — logging off the Windows session");
                // Each of the three power commands starts shutdown.exe with its own switches and
                // returns at once, without waiting for it.
                RunShutdownExe("/l");
                break;

            case "REMOTE_SHUTDOWN":
                FileLog.Info("[IPC] REMOTE_SHUTDOWN — shutting down the PC");
                RunShutdownExe("/s /t 0");
                break;

            case "REMOTE_RESTART":
                FileLog.Info("[IPC] REMOTE_RESTART — restarting the PC");
                RunShutdownExe("/r /t 0");
                break;

            case "REMOTE_SAS":
                // Ctrl+Alt+Del via SendSAS; needs the SoftwareSASGeneration policy or SYSTEM context.
                FileLog.Info("[IPC] REMOTE_SAS — sending Ctrl+Alt+Del (SAS)");
                // Sends the secure attention sequence as the user. Failures such as a missing
                // export surface as exceptions and are logged with the policy hint.
                try { SendSAS(true); }
                catch (Exception ex) { FileLog.Info($"[IPC] REMOTE_SAS error: {ex.Message} (needs SoftwareSASGeneration policy or SYSTEM context)"); }
                break;

            case "WAKE_LOGON_UI":
                // Wake the lock screen by injecting a key, in case an earlier wake-up
                // was dropped.
                FileLog.Info("[IPC] WAKE_LOGON_UI received — injecting SPACE to wake lock screen");
                // 0x20 is the space key.
                try { NativeInput.KeyTap(0x20); }
                catch (Exception ex) { FileLog.Info($"[IPC] WAKE_LOGON_UI error: {ex.Message}"); }
                break;

        }
    }

    /// <summary>Run shutdown.exe as a child process to trigger an immediate
    /// shutdown / logoff / restart.</summary>
    private static void RunShutdownExe(string args)
    {
        // Runs without a console window, and its exit code is never read; only a failure to start
        // is logged.
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("shutdown.exe", args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            // The returned Process is not kept, so the command runs on by itself.
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex) { FileLog.Info($"[IPC] shutdown.exe {args} error: {ex.Message}"); }
    }

    /// <summary>
    /// Reads the token file from a folder under PROGRAMDATA, or under the current directory when
    /// that variable is unset, and trims surrounding whitespace.
    /// </summary>
    private static string LoadAuthToken()
    {
        try
        {
            var dir = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA") ?? ".", "EvsarixServer");
            var path = Path.Combine(dir, "jwt_secret.dat");
            if (File.Exists(path))
                return File.ReadAllText(path).Trim();
        }
        catch { }
        // A missing file or any read error gives this fixed string, so connecting never fails
        // here.
        return "remote-input-fallback";
    }
}
