/*
 * Runs a headless screen-capture sender that waits for start and stop commands over IPC and then
 * drives one capture session at a time. Main attaches to the desktop named on the command line
 * and, for the default desktop, makes sure only the newest sender keeps running. It then wires IPC
 * events to the capture gate, the stop-sharing bar, audio and the privacy overlay process.
 * RunCaptureLoop opens DXGI duplication, or GDI if that fails, and publishes either GPU-encoded
 * H.264 or raw BGRA frames and the cursor through shared memory, paced to 30 fps. When capture
 * cannot recover, or the input desktop changes between secure and normal, the loop returns false
 * and the process exits so a fresh sender can be launched on the right desktop.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using GarneVik;

class Program
{
    /// <summary>
    /// Startup order matters: the desktop attach and DPI setup run before any capture object
    /// exists, and the IPC listener and event handlers are in place before the main wait loop first
    /// blocks on captureActive.
    /// </summary>
    static void Main(string[] args)
    {
        Console.WriteLine("GarneVik started (headless capture mode)");

        // The flag is matched case-insensitively anywhere in the argument list, so both "winlogon"
        // and "WINLOGON" select the secure-desktop mode.
        bool launchedOnWinlogonDesktop = args.Any(a => string.Equals(a, "winlogon", StringComparison.OrdinalIgnoreCase));

        // Join the desktop the capture loop will actually read.
        DesktopInteractivity.AttachToInteractiveDesktop(launchedOnWinlogonDesktop ? "Winlogon" : "default");
        FileLog.Info("[Capture] Sender desktop mode=" + (launchedOnWinlogonDesktop ? "Winlogon" : "Default"));
        // This runs ahead of every DXGI or GDI capture object, both in the test mode and in the
        // capture loop.
        NativeInput.EnablePerMonitorV2DpiAwareness();

        // --hwencode-test: capture N real desktop frames, push each through
        // HwVideoEncoder, and write the annex-B stream to
        // %TEMP%\evsarix_hwencode_test.h264 so it can be inspected with ffplay.
        if (args.Any(a => string.Equals(a, "--hwencode-test", StringComparison.OrdinalIgnoreCase)))
        {
            // The default frame count is used when no valid positive number follows the flag.
            int testFrames = 150;
            int parsedFrames;
            // Takes the argument right after the flag. For example, "--hwencode-test 300" gives
            // 300 frames, while "--hwencode-test 0", "--hwencode-test abc" or the flag as the last
            // argument keeps 150.
            if (int.TryParse(args.SkipWhile(a => !a.Equals("--hwencode-test", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault(), out parsedFrames) && parsedFrames > 0)
                testFrames = parsedFrames;
            string outPath = Path.Combine(Path.GetTempPath(), "evsarix_hwencode_test.h264");
            Console.WriteLine($"[hwencode-test] capturing {testFrames} frames -> {outPath}");
            try
            {
                // Captures output 0 with combined mode off and no desktop-change callback, because
                // the test never has to react to a switch to the secure desktop.
                using var cap = new DxgiScreenCapture(null, 0, false); // no secure-desktop callback
                // Uses the same 30 fps and 6,000,000 bit/s settings as the live capture loop, so
                // the test exercises the production encoder setup.
                using var enc = new HwVideoEncoder(cap.Device, cap.Context, cap.ScreenWidth, cap.ScreenHeight, 30, 6_000_000);
                if (!enc.Available)
                {
                    Console.WriteLine("[hwencode-test] RESULT: FAIL — GPU encoder unavailable (see log). CPU fallback would be used.");
                    Environment.Exit(1);
                    return;
                }
                using var outFile = File.Create(outPath);
                long bytes = 0; int got = 0, attempted = 0;
                // With the default of 150 frames, the loop makes at most 3000 attempts, which is
                // roughly 99 seconds of 33 ms sleeps, before it gives up on an idle screen.
                while (got < testFrames && attempted < testFrames * 20) // cap total attempts so a fully idle desktop can't hang the test
                {
                    attempted++;
                    // The CPU-copy callback is a no-op. Only the GPU texture callback feeds the
                    // encoder, so a frame counts only when the encoder returns an access unit.
                    cap.CaptureFrame((_, _) => { }, gpuTex =>
                    {
                        // The boolean result is discarded and cs is passed on either way, so the
                        // encoder gets whatever state the out parameter holds.
                        var _ = cap.TryGetCursorState(out var cs);
                        var f = enc.Encode(gpuTex, cs);
                        // A null result means the encoder produced no access unit for this
                        // texture, so nothing is written and the frame does not count toward got.
                        if (f != null) { outFile.Write(f); bytes += f.Length; got++; }
                    });
                    Thread.Sleep(33);
                }
                // The test passes only when at least one non-empty access unit was written. The
                // same condition sets the exit code: 0 on pass, 1 on fail.
                Console.WriteLine($"[hwencode-test] RESULT: {((got > 0 && bytes > 0) ? "PASS" : "FAIL")} — encoded {got} frames, {bytes:N0} bytes -> {outPath}");
                Console.WriteLine("[hwencode-test] view with:  ffplay \"" + outPath + "\"");
                Environment.Exit((got > 0 && bytes > 0) ? 0 : 1);
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[hwencode-test] RESULT: FAIL — " + ex.Message);
                Environment.Exit(1);
                return;
            }
        }

        // Single-instance guard for the default-desktop sender only: the newest
        // sender claims the pid file and an older one exits once superseded, so
        // two senders never run duplicate DXGI capture. Winlogon senders are exempt.
        if (!launchedOnWinlogonDesktop)
        {
            try
            {
                // If PROGRAMDATA is unset, the path falls back to the current directory.
                string activePidPath = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA") ?? ".", "EvsarixServer", "active_default_sender.pid");
                string myPid = Environment.ProcessId.ToString();
                // Overwriting the pid file unconditionally is what makes the newest sender the
                // winner. Any older default sender's watcher sees a different pid within about a
                // second and exits.
                File.WriteAllText(activePidPath, myPid);
                FileLog.Info("[Capture] Default-sender single-instance claimed (pid=" + myPid + ")");
                new Thread(() =>
                {
                    // The watcher polls every second. A missing or empty file never triggers an
                    // exit; only a non-empty pid different from this process's own pid does. Read
                    // errors are swallowed so that a file caught mid-write cannot kill the sender.
                    while (true)
                    {
                        Thread.Sleep(1000);
                        try
                        {
                            string cur = File.Exists(activePidPath) ? File.ReadAllText(activePidPath).Trim() : "";
                            if (cur.Length > 0 && cur != myPid)
                            {
                                FileLog.Info("[Capture] Superseded by newer default sender (pid=" + cur + ") — exiting to avoid duplicate DXGI capture");
                                Environment.Exit(0);
                            }
                        }
                        catch { }
                    }
                })
                { IsBackground = true, Name = "sender single-instance watcher" }.Start();
            }
            catch (Exception ex)
            {
                FileLog.Info("[Capture] Single-instance guard setup failed: " + ex.Message);
            }
        }

        // This starts the IPC channel that delivers the capture, privacy, monitor and bitrate
        // commands handled below.
        var remoteInput = new IpcRemoteInput();
        remoteInput.Start();

        using var clipboardSync = new ClipboardSync();
        clipboardSync.Start();

        // Capture loop starts only when START_CAPTURE is received
        var captureActive = new ManualResetEventSlim(false);
        bool shutdown = false;

        // Audio loopback capture state (started/stopped with capture)
        CancellationTokenSource? audioCts = new CancellationTokenSource();
        Thread? audioThread = null;
        SharedAudioWriter? audioWriter = null;
        WasapiLoopbackCapture? audioCapture = null;
        OpusAudioEncoder? opusEncoder = null;

        // Start and stop are symmetric. Start sets the gate, then optionally shows the bar, then
        // starts audio. Stop resets the gate, hides the bar and pauses audio without disposing it.
        IpcRemoteInput.CaptureStateChanged += (start) =>
        {
            FileLog.Info($"[Capture] CaptureStateChanged: {start}");
            if (start)
            {
                captureActive.Set();
                // Default-desktop senders show the stop sharing bar when the
                // tray setting enables it.
                if (!launchedOnWinlogonDesktop && HostUiPrefs.ShowStopBar)
                    StopSharingOverlay.ShowOverlay(null);
                StartAudioOnCaptureStart();
            }
            else
            {
                captureActive.Reset();
                StopSharingOverlay.HideOverlay();
                StopAudioOnCaptureStop();
            }
        };

        // Tray settings (Host Control Settings) can change at any time.
        HostUiPrefs.Changed += () =>
        {
            // Ignored on the Winlogon desktop and while capture is idle, so changing the setting
            // never pops the bar up outside an active session.
            if (launchedOnWinlogonDesktop || !captureActive.IsSet)
                return;
            var showStop = HostUiPrefs.ShowStopBar;
            FileLog.Info("[Capture] Stop sharing bar " + (showStop ? "shown" : "hidden") + " by the tray setting");
            if (showStop)
                StopSharingOverlay.ShowOverlay(null);
            else
                StopSharingOverlay.HideOverlay();
        };
        HostUiPrefs.StartWatching();

        // Local teardown matches a stop command from the server, and SendStopSharing then tells
        // the server the user ended the session.
        StopSharingOverlay.StopClicked += () =>
        {
            FileLog.Info("[Capture] User clicked Stop Sharing");
            captureActive.Reset();
            StopSharingOverlay.HideOverlay();
            StopAudioOnCaptureStop();
            IpcRemoteInput.SendStopSharing();
        };

        // Start audio capture thread
        void StartAudioOnCaptureStart()
        {
            // A non-null thread means a session's audio is already running. StopAudioOnCaptureStop
            // sets this back to null, so the next start creates a new thread.
            if (audioThread != null) return; // already running

            try
            {
                // The writer, capture and encoder are each created once and reused across
                // start/stop cycles. They are only rebuilt after a failed start or a full shutdown
                // disposes them.
                if (audioWriter == null)
                {
                    audioWriter = new SharedAudioWriter();
                    FileLog.Info("[Audio] SharedAudioWriter opened");
                }

                if (audioCapture == null)
                {
                    audioCapture = new WasapiLoopbackCapture();
                    FileLog.Info("[Audio] WASAPI loopback capture created");
                }

                if (opusEncoder == null)
                {
                    // 320 kbps default; EVSARIX_AUDIO_BITRATE overrides.
                    opusEncoder = new OpusAudioEncoder(320_000);
                    FileLog.Info("[Audio] Opus encoder created (320kbps default = music-transparent, app=AUDIO, 48kHz stereo; env EVSARIX_AUDIO_BITRATE overrides)");
                    // A peer sets the bitrate via IPC; if none ever did, LastAudioBitrate
                    // stays 0 and the default above is kept. Subscribed after the encoder
                    // exists so the handler never sees a null encoder.
                    var enc = opusEncoder;
                    // Applies a bitrate the peer requested before the encoder existed. Later
                    // requests arrive through the subscription on the next line.
                    if (IpcRemoteInput.LastAudioBitrate > 0)
                        enc.SetBitrate(IpcRemoteInput.LastAudioBitrate);
                    IpcRemoteInput.AudioBitrateRequested += br => enc.SetBitrate(br);
                }

                // The writer is marked active and WASAPI is started before the encoding thread
                // exists, so the first GetFrame call already has a running capture behind it.
                audioWriter.SetActive(true);
                audioCapture.Start();
                FileLog.Info("[Audio] WASAPI capture started");

                // A new token source is needed because the previous one stays cancelled after a
                // stop.
                audioCts = new CancellationTokenSource();
                var ct = audioCts.Token;

                audioThread = new Thread(() =>
                {
                    FileLog.Info("[Audio] Audio capture thread started (Opus mode)");
                    int frameCount = 0;
                    var audioStats = System.Diagnostics.Stopwatch.StartNew();

                    try
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            // With no PCM available the thread polls every 5 ms instead of
                            // blocking. Cancellation is therefore noticed within about one sleep,
                            // well inside the 1 s join in the stop method.
                            var pcm = audioCapture.GetFrame();
                            if (pcm == null)
                            {
                                // No audio available, sleep briefly
                                System.Threading.Thread.Sleep(5);
                                continue;
                            }

                            // The encoder may return null when it has no packet ready. In that
                            // case nothing is written and the frame counter is unchanged.
                            var opus = opusEncoder!.Encode(pcm);
                            if (opus != null)
                            {
                                audioWriter!.WriteFrame(opus, opus.Length);
                                frameCount++;
                            }

                            // Log audio stats every 5 seconds
                            if (audioStats.ElapsedMilliseconds >= 5000)
                            {
                                FileLog.Info($"[Audio] Encoded {frameCount} Opus frames in 5s ({frameCount/5.0:F1} fps), hasFrames={audioCapture.HasFrames}");
                                frameCount = 0;
                                audioStats.Restart();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception ends the thread after logging. Audio then stays silent
                        // until a stop/start cycle replaces the thread.
                        FileLog.Info($"[Audio] Error: {ex.Message}\n{ex.StackTrace}");
                    }
                    FileLog.Info("[Audio] Audio capture thread stopped");
                })
                {
                    // A background thread cannot keep the process alive at exit, and the
                    // above-normal priority keeps the audio poll responsive while capture work is
                    // running.
                    IsBackground = true,
                    Name = "AudioCapture",
                    Priority = ThreadPriority.AboveNormal
                };
                audioThread.Start();
                FileLog.Info("[Audio] Audio capture thread launched");
            }
            catch (Exception ex)
            {
                // Disposing and nulling all three objects forces the next start to rebuild the
                // whole stack from scratch instead of reusing a half-initialised piece.
                FileLog.Info($"[Audio] Failed to start audio capture: {ex.Message}\n{ex.StackTrace}");
                audioCapture?.Dispose();
                audioCapture = null;
                audioWriter?.Dispose();
                audioWriter = null;
                opusEncoder?.Dispose();
                opusEncoder = null;
            }
        }

        // Stop audio capture thread (pauses capture, keeps writer alive for resume)
        void StopAudioOnCaptureStop()
        {
            // Cancels the token, waits up to 1 s for the thread, then drops the reference. Capture
            // is stopped and the writer marked inactive, but all three objects are kept for the
            // next start.
            audioCts?.Cancel();
            audioThread?.Join(1000);
            audioThread = null;
            audioCapture?.Stop();
            audioWriter?.SetActive(false);
            FileLog.Info("[Audio] Audio capture paused");
        }

        // Dispose all audio resources (call on full shutdown only)
        void DisposeAudioStack()
        {
            // Does not touch the thread itself, which is why the shutdown path calls
            // StopAudioOnCaptureStop first.
            audioCapture?.Dispose();
            audioCapture = null;
            audioWriter?.Dispose();
            audioWriter = null;
            opusEncoder?.Dispose();
            opusEncoder = null;
            FileLog.Info("[Audio] Audio stack disposed");
        }

        // On privacy ON, launch the privacy overlay sidecar process; it
        // authenticates with a token derived from the shared JWT secret.
        // On privacy OFF, kill it.
        Process? privacyProc = null;
        // Serialises enable and disable requests so a launch and a kill cannot interleave on
        // privacyProc.
        object privacyLock = new();
        IpcRemoteInput.PrivacyStateChanged += enable =>
        {
            lock (privacyLock)
            {
                if (enable)
                {
                    // Enabling while an overlay is still alive is a no-op, so repeated ON requests
                    // never start a second overlay.
                    if (privacyProc != null && !privacyProc.HasExited)
                    {
                        FileLog.Info("[Privacy] Already running, skipping launch");
                        return;
                    }
                    try
                    {
                        string overlayExe = Path.Combine(AppContext.BaseDirectory, "EvsarixPrivacyOverlay.exe");
                        if (!File.Exists(overlayExe))
                        {
                            FileLog.Info("[Privacy] Overlay exe not found at " + overlayExe);
                            return;
                        }
                        // The overlay receives the token and this process's pid as command-line
                        // arguments.
                        string token = GetOverlayToken();
                        var psi = new ProcessStartInfo
                        {
                            FileName = overlayExe,
                            Arguments = $"--token {token} --parent-pid {Environment.ProcessId}",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        // Process.Start can return null, so the log uses a null-conditional and
                        // privacyProc may stay null.
                        privacyProc = Process.Start(psi);
                        FileLog.Info($"[Privacy] Overlay launched pid={privacyProc?.Id}");
                    }
                    catch (Exception ex)
                    {
                        FileLog.Info("[Privacy] Launch failed: " + ex.Message);
                    }
                }
                else
                {
                    try
                    {
                        if (privacyProc != null && !privacyProc.HasExited)
                        {
                            // Kills the whole process tree so any children the overlay started go
                            // down with it.
                            privacyProc.Kill(entireProcessTree: true);
                            FileLog.Info("[Privacy] Overlay killed");
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLog.Info("[Privacy] Kill failed: " + ex.Message);
                    }
                    // Cleared even when the kill threw, so the next enable attempts a fresh launch
                    // instead of finding a stale handle.
                    privacyProc = null;
                }
            }
        };

        Console.CancelKeyPress += (s, e) =>
        {
            // Cancelling the default Ctrl+C termination lets shutdown run the audio and overlay
            // cleanup below. While capture runs, resetting captureActive ends the capture loop;
            // otherwise setting it wakes the outer Wait. Either way that loop then sees shutdown
            // and breaks.
            e.Cancel = true;
            shutdown = true;
            if (captureActive.IsSet) captureActive.Reset(); else captureActive.Set();
            StopAudioOnCaptureStop();
        };

        while (!shutdown)
        {
            // Keep the process alive, waiting for commands from server
            FileLog.Info("[Capture] Waiting for START_CAPTURE...");
            // Blocks until START_CAPTURE or Ctrl+C sets the event. Shutdown is checked right
            // after, because Ctrl+C also sets it.
            captureActive.Wait();

            if (shutdown) break;

            FileLog.Info("[Capture] Starting capture loop");

            // RunCaptureLoop returns false when capture cannot recover in this
            // process; a capture error counts the same. Exit the whole process
            // so a fresh sender can be launched on the correct desktop.
            bool captureUnrecoverable = true;
            try
            {
                // A true return means captureActive was reset, so the loop goes back to waiting
                // for the next START_CAPTURE in the same process.
                captureUnrecoverable = !RunCaptureLoop(captureActive, launchedOnWinlogonDesktop);
            }
            catch (Exception ex)
            {
                FileLog.Info("[Capture] Error: " + ex.Message);
                Console.Error.WriteLine("Capture error: " + ex.Message);
            }

            if (captureUnrecoverable)
            {
                FileLog.Info("[Capture] Capture failed — exiting process for relaunch");
                break;
            }

            FileLog.Info("[Capture] Capture stopped normally");
        }

        // Full shutdown: stop and dispose audio stack
        StopAudioOnCaptureStop();
        DisposeAudioStack();
        // Also tear down the privacy overlay process so the user's desktop
        // isn't left covered once the sender exits.
        try { if (privacyProc != null && !privacyProc.HasExited) privacyProc.Kill(entireProcessTree: true); }
        catch { }
        // Remote input is disposed last, after the capture, audio and overlay teardown above.
        remoteInput.Dispose();
        Console.WriteLine("GarneVik exiting");
    }

    /// <summary>
    /// Read the shared JWT secret and SHA-256 it to derive the overlay token.
    /// </summary>
    static string GetOverlayToken()
    {
        try
        {
            // Uses the same ProgramData folder as the pid file, with the same current-directory
            // fallback when PROGRAMDATA is unset.
            string jwtPath = Path.Combine(
                Environment.GetEnvironmentVariable("PROGRAMDATA") ?? ".",
                "EvsarixServer", "jwt_secret.dat");
            // The secret is trimmed, so a trailing newline in the file does not change the token.
            // A fixed literal is used when the file is missing.
            string secret = File.Exists(jwtPath)
                ? File.ReadAllText(jwtPath).Trim()
                : "remote-input-fallback";
            // The token is always 64 lowercase hex characters, the SHA-256 of the UTF-8 secret.
            return Convert.ToHexStringLower(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(secret)));
        }
        catch
        {
            // Any read or hash failure yields an empty token instead of throwing out of the
            // privacy handler.
            return "";
        }
    }

    // Capture loop. Returns true when capture was stopped normally and false
    // when the process should exit so a fresh sender can be launched.
    static bool RunCaptureLoop(ManualResetEventSlim active, bool launchedOnWinlogonDesktop)
    {
        // Winlogon senders get a longer DXGI init budget than default-desktop senders.
        const int InitMaxAttemptsDefault = 8;
        const int InitMaxAttemptsWinlogon = 18;
        const int InitRetryDelayMsDefault = 200;
        const int InitRetryDelayMsWinlogon = 1000;
        // Worked budget: a default sender makes 8 attempts with 7 sleeps of 200 ms, about 1.4 s. A
        // Winlogon sender makes 18 attempts. The retry sleep is 300 ms after attempts 1–8 and
        // 1000 ms after 9–17, about 11.4 s in total.
        int initMaxAttempts = launchedOnWinlogonDesktop
            ? InitMaxAttemptsWinlogon : InitMaxAttemptsDefault;
        int initRetryDelayMs = launchedOnWinlogonDesktop
            ? InitRetryDelayMsWinlogon : InitRetryDelayMsDefault;
        // 1000/30 gives about 33.33 ms per iteration, the target period used by the pacing loop at
        // the bottom.
        double frameTotalMs = 1000.0 / 30;

        // The Winlogon sender forces one duplication recreate on its first tick
        // so the duplication binds to the secure desktop.
        bool pendingWinlogonArm = launchedOnWinlogonDesktop;
        IScreenCapture? capture = null;
        // Stops retrying as soon as capture is reset, so a stop during a long Winlogon init does
        // not wait out the whole budget.
        for (int attempt = 1; attempt <= initMaxAttempts && active.IsSet; attempt++)
        {
            try
            {
                // Combined-monitors mode: enabled by EVSARIX_COMBINED_MONITORS=1 or
                // the combined_monitors.flag file (both default off).
                bool combinedEnabled = Environment.GetEnvironmentVariable("EVSARIX_COMBINED_MONITORS") == "1";
                try
                {
                    string cmFlag = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "EvsarixServer", "combined_monitors.flag");
                    if (File.Exists(cmFlag))
                        combinedEnabled = true;
                }
                catch { }
                // Desktop-change notifications from the duplication source are
                // forwarded over IPC: a Winlogon sender reports leaving the secure
                // desktop, a default-desktop sender reports entering one.
                capture = new DxgiScreenCapture(() =>
                {
                    if (launchedOnWinlogonDesktop)
                    {
                        IpcRemoteInput.SendSecureDesktopLeft();
                    }
                    else
                    {
                        IpcRemoteInput.SendSecureDesktopDetected();
                    }
                }, screenIndex: 0, combined: combinedEnabled);
                FileLog.Info($"[Capture] DXGI initialised on attempt {attempt} (combined={combinedEnabled})");
            }
            catch (Exception ex)
            {
                FileLog.Info($"[Capture] DXGI init attempt {attempt}/{initMaxAttempts} failed: {ex.Message}");
                // No sleep follows the final attempt, so control reaches the GDI fallback
                // immediately.
                if (attempt < initMaxAttempts)
                    Thread.Sleep(launchedOnWinlogonDesktop && attempt <= 8 ? 300 : initRetryDelayMs);
                continue;
            }
            break;
        }

        // Win7 fallback: when DXGI init fails entirely (no Desktop Duplication
        // API), fall back to GDI capture.
        if (capture == null && active.IsSet)
        {
            try
            {
                capture = new GdiScreenCapture();
                FileLog.Info("[Capture] DXGI unavailable — using GDI fallback capture (Win7 / no Desktop Duplication)");
            }
            catch (Exception gdiEx)
            {
                FileLog.Info("[Capture] GDI fallback init also failed: " + gdiEx.Message);
            }
        }

        // A null capture while still active returns false, which makes Main exit for relaunch. A
        // null capture after a user stop returns true.
        if (capture == null)
            return !active.IsSet; // Normal stop only when the user stopped capture mid-init.

        int screenWidth = capture.ScreenWidth;
        int screenHeight = capture.ScreenHeight;
        FileLog.Info($"[Capture] Screen: {screenWidth}x{screenHeight}");

        // Publish the captured monitor bounds so input injection maps into the
        // captured region of the virtual screen.
        NativeInput.SetCaptureMonitorBounds(capture.MonitorLeft, capture.MonitorTop, screenWidth, screenHeight);
        // These IPC delegates close over the local capture, so viewer queries and monitor
        // selections act on this session's capture object.
        IpcRemoteInput.GetMonitors = () =>
        {
            return (capture.OutputIndex, capture.EnumerateMonitors());
        };
        IpcRemoteInput.IsCombined = () => capture.Combined;
        IpcRemoteInput.SupportsCombinedProvider = () => capture.SupportsCombined;
        IpcRemoteInput.SelectMonitor = i =>
        {
            // Index 255 selects combined mode; any other value selects a single output by index.
            // The change is applied later on the loop thread through ConsumeOutputChanged.
            if (i == 255)
                capture.RequestCombined();
            else
                capture.RequestOutput(i);
        };

        SharedFrameWriter? sharedFrames = null;
        try
        {
            // The frame writer is mandatory. On failure the capture is disposed and the method
            // returns false after a 2 s pause, so the relaunch does not spin.
            sharedFrames = new SharedFrameWriter();
        }
        catch (Exception ex)
        {
            FileLog.Info("[Capture] Failed to open shared memory: " + ex.Message);
            Console.Error.WriteLine("Shared memory not available: " + ex.Message);
            capture.Dispose();
            Thread.Sleep(2000);
            return false;
        }

        // The cursor sidecar is optional; without it the cursor is not sent.
        SharedCursorWriter? sharedCursor = null;
        // On failure sharedCursor stays null and every cursor publish below is skipped.
        try { sharedCursor = new SharedCursorWriter(); }
        catch (Exception ex)
        {
            FileLog.Info("[Capture] Cursor shared memory not available (cursor will not be sent): " + ex.Message);
        }

        // Allows each row 4096 bytes beyond width*4 for a wider pitch. For example, 1920x1080
        // gives (7680+4096)*1080 = 12,718,080 bytes.
        int maxFrameBytes = (screenWidth * 4 + 4096) * screenHeight;
        byte[] lastBgra = new byte[maxFrameBytes];
        // The buffer is pinned so bgraPtr stays valid for WriteFrame across iterations. It is
        // re-pinned whenever the buffer grows and unpinned in the finally block.
        GCHandle bgraHandle = GCHandle.Alloc(lastBgra, GCHandleType.Pinned);
        IntPtr bgraPtr = bgraHandle.AddrOfPinnedObject();
        int lastPitch = 0;
        bool hasFrame = false;
        bool staleActiveCleared = false;
        // Only the exact value "0" disables GPU encode; unset or any other value leaves it
        // allowed.
        bool disableGpuEncode = Environment.GetEnvironmentVariable("EVSARIX_SENDER_GPU_ENCODE") == "0";
        // dxgiCap is null for GDI capture, which rules out GPU encoding because the encoder needs
        // the DXGI device and context.
        DxgiScreenCapture? dxgiCap = capture as DxgiScreenCapture;
        HwVideoEncoder? gpuEncoder = null;
        // When the device has no hardware encoder, HwVideoEncoder reports
        // Available == false and the loop keeps the raw-BGRA path.
        if (!disableGpuEncode && dxgiCap != null)
        {
            var gpuInitSw = Stopwatch.StartNew();
            FileLog.Info("[Capture] init: opening GPU encoder");
            gpuEncoder = new HwVideoEncoder(dxgiCap.Device, dxgiCap.Context, screenWidth, screenHeight, 30, 6_000_000);
            if (!gpuEncoder.Available)
            {
                gpuEncoder.Dispose();
                gpuEncoder = null;
                FileLog.Info($"[Capture] GPU encode unavailable — using raw BGRA path ({gpuInitSw.ElapsedMilliseconds}ms)");
            }
            else
            {
                FileLog.Info($"[Capture] Sender-side GPU H.264 encode ENABLED ({screenWidth}x{screenHeight}@30) — encoder start {gpuInitSw.ElapsedMilliseconds}ms");
            }
        }
        else if (disableGpuEncode)
        {
            FileLog.Info("[Capture] GPU encode disabled via EVSARIX_SENDER_GPU_ENCODE=0 — raw BGRA path");
        }
        // fpsSw drives the 5 s FPS log. frameAgeSw measures time since the last delivered frame.
        // fpsStateSw spaces the desktop checks 500 ms apart, and recoveryAttemptSw spaces
        // duplication recreates 1.5 s apart.
        var fpsSw = Stopwatch.StartNew();
        var frameAgeSw = Stopwatch.StartNew();
        var fpsStateSw = Stopwatch.StartNew();
        var recoveryAttemptSw = Stopwatch.StartNew();
        var recoveryAttempts = 0;
        // Time spent with duplication recreates failing on E_ACCESSDENIED on a
        // normal desktop; restarted on every delivered frame.
        var accessDeniedSw = Stopwatch.StartNew();
        Stopwatch? denyRecoverySw = null;
        var frameCount = 0;
        // displayRepeatSw times the 900 ms idle-repeat floor and displayIdleRepeatSw the 600 ms
        // burst after real encodes. encCaptureSw measures time since the last encode for the fps
        // cap.
        var displayRepeatSw = Stopwatch.StartNew();
        var displayIdleRepeatSw = Stopwatch.StartNew();
        var encCaptureSw = new Stopwatch();
        encCaptureSw.Start();
        const int AccessDeniedExitMs = 12000; // E_ACCESSDENIED on a normal desktop for this long = exit for relaunch

        // Raises the system timer resolution to 1 ms so the 1 ms sleeps in the pacing loop are
        // accurate. The finally block always pairs it with timeEndPeriod.
        WinMm.timeBeginPeriod(1);
        try
        {
            while (active.IsSet)
            {
                var frameSw = Stopwatch.StartNew();
                try
                {
                    // Cleared before the recreate call, so the forced recreate happens once even
                    // if that call throws.
                    if (pendingWinlogonArm)
                    {
                        pendingWinlogonArm = false;
                        FileLog.Info("[Capture] Winlogon startup — proactive recreate to reveal the real secure desktop");
                        capture.ForceRecreateDuplication();
                    }
                    // Display-config and desktop checks run at most every 500 ms, not on every 33
                    // ms frame.
                    if (fpsStateSw.ElapsedMilliseconds >= 500)
                    {
                        fpsStateSw.Restart();
                        capture.CheckDisplayConfigChanged();
                        if (!launchedOnWinlogonDesktop)
                        {
                            // A default-desktop sender that finds a secure or
                            // inaccessible input desktop (lock screen, UAC) asks for
                            // a Winlogon sender and exits.
                            bool inputSwitched = NativeInput.SwitchToInputDesktop();
                            var onNormalDesktop = inputSwitched && !NativeInput.IsInputDesktopSecure();
                            if (!onNormalDesktop)
                            {
                                FileLog.Info("[Capture] Secure/inaccessible input desktop (lock or UAC) — requesting Winlogon relaunch");
                                IpcRemoteInput.SendSecureDesktopDetected();
                                return false;
                            }
                        }
                        else if (!NativeInput.IsInputDesktopSecure())
                        {
                            // Starts timing at the first non-secure check. The else branch clears
                            // it whenever the desktop reads secure again, so only an unbroken run
                            // of non-secure checks counts.
                            if (denyRecoverySw == null)
                                denyRecoverySw = Stopwatch.StartNew();
                            // Intentional delay: a Winlogon sender can be started before
                            // Windows has completed the Default -> secure desktop switch.
                            // One non-secure tick is therefore not proof that the secure
                            // desktop is gone; wait 1.5s before handing back.
                            if (denyRecoverySw.ElapsedMilliseconds > 1500)
                            {
                                FileLog.Info("[Capture] Secure desktop gone (UAC dismissed / signed in) — requesting relaunch in user session");
                                IpcRemoteInput.SendSecureDesktopLeft();
                                return false;
                            }
                        }
                        else
                        {
                            denyRecoverySw = null;
                        }
                    }
                    // The GPU callback sets this when it encodes on this iteration; it stays null
                    // when encoding was skipped or no texture arrived.
                    byte[]? encodedThisFrame = null;
                    // Copies pitch*screenHeight bytes into the pinned buffer. hasFrame is only
                    // ever set true here, so nothing is published until a CPU copy has landed
                    // since start or since the last output change.
                    Action<IntPtr, int> copyCpuFrame = (dataPtr, pitch) =>
                    {
                        Marshal.Copy(dataPtr, lastBgra, 0, pitch * screenHeight);
                        lastPitch = pitch;
                        hasFrame = true;
                    };
                    // With a GPU encoder, the DXGI capture is given both the CPU-copy and texture
                    // callbacks. Otherwise only the CPU copy is used, which is also the GDI path.
                    var gotFrame = gpuEncoder != null && dxgiCap != null
                        ? dxgiCap.CaptureFrame(copyCpuFrame, gpuTex =>
                        {
                            int encFpsCap = IpcRemoteInput.EncFpsCap;
                            // The fps cap throttles encoding. For example, a cap of 15 gives
                            // 1000/15 = 66 ms in integer division, so a texture arriving 40 ms
                            // after the last encode is dropped. A pending keyframe bypasses the
                            // cap, and a cap of 0 disables it.
                            if (encFpsCap > 0 && !gpuEncoder.KeyframePending && encCaptureSw.ElapsedMilliseconds < 1000 / encFpsCap)
                                return;
                            DxgiScreenCapture.CursorState cs = default;
                            // When cursor baking is off, cs stays default and the encoder gets an
                            // empty cursor state.
                            if (IpcRemoteInput.CursorBakeEnabled)
                                dxgiCap.TryGetCursorState(out cs);
                            encodedThisFrame = gpuEncoder.Encode(gpuTex, cs);
                            encCaptureSw.Restart();
                        })
                        : capture.CaptureFrame(copyCpuFrame);
                    // A live reconfigure that opened no codec leaves the encoder unavailable; the
                    // raw path takes over, as when the encoder cannot be built.
                    if (gpuEncoder != null && !gpuEncoder.Available)
                    {
                        gpuEncoder.Dispose();
                        gpuEncoder = null;
                        FileLog.Info("[Capture] GPU encode unavailable after reconfigure — raw path");
                    }
                    // Checked after the capture call so a switch detected during this capture
                    // exits before anything else is published.
                    if (capture.DesktopSwitchRequested)
                    {
                        FileLog.Info("[Capture] Desktop switch requested from " + (launchedOnWinlogonDesktop ? "Winlogon" : "Default") + " sender — exiting for relaunch");
                        return false;
                    }
                    // Consume an output change detected during this capture
                    // (mode change on the active output, or a viewer's request
                    // to switch to another output — applied on this thread).
                    if (capture.ConsumeOutputChanged())
                    {
                        screenWidth = capture.ScreenWidth;
                        screenHeight = capture.ScreenHeight;
                        // GPU encoder is sized per output — rebuild it for the new size.
                        if (gpuEncoder != null && dxgiCap != null)
                        {
                            gpuEncoder.Dispose();
                            gpuEncoder = new HwVideoEncoder(dxgiCap.Device, dxgiCap.Context, screenWidth, screenHeight, 30, 6_000_000);
                            if (!gpuEncoder.Available)
                            {
                                gpuEncoder.Dispose();
                                gpuEncoder = null;
                                FileLog.Info("[Capture] GPU encode unavailable after monitor switch — raw path");
                            }
                        }
                        // The buffer only grows and is never shrunk. It is unpinned before
                        // replacement and the new one is pinned and its pointer refreshed.
                        int needed = (screenWidth * 4 + 4096) * screenHeight;
                        if (needed > lastBgra.Length)
                        {
                            bgraHandle.Free();
                            lastBgra = new byte[needed];
                            bgraHandle = GCHandle.Alloc(lastBgra, GCHandleType.Pinned);
                            bgraPtr = bgraHandle.AddrOfPinnedObject();
                        }
                        // Clearing hasFrame stops the old output's pixels from being published at
                        // the new size. Restarting frameAgeSw gives the new output a fresh 5 s
                        // before the initial-frame check can fire.
                        hasFrame = false;
                        frameAgeSw.Restart();
                        staleActiveCleared = false;
                        NativeInput.SetCaptureMonitorBounds(capture.MonitorLeft, capture.MonitorTop, screenWidth, screenHeight);
                        // Republish the monitor list so viewers see the new layout.
                        IpcRemoteInput.PushMonitorsList();
                        FileLog.Info($"[Capture] Monitor changed → {screenWidth}x{screenHeight} @ {capture.MonitorLeft},{capture.MonitorTop}; bounds re-published");
                    }
                    // Any delivered frame resets all stall bookkeeping: frame age, the inactive
                    // marker, the recovery count and the access-denied timer.
                    if (gotFrame)
                    {
                        frameAgeSw.Restart();
                        staleActiveCleared = false;
                        recoveryAttempts = 0;
                        accessDeniedSw.Restart();
                    }
                    if (hasFrame)
                    {
                        // A new access unit restarts both repeat timers, which opens a new 600 ms
                        // burst window.
                        if (encodedThisFrame != null)
                        {
                            // GPU path: publish the H.264 access unit the sender produced.
                            sharedFrames!.WriteEncodedFrame(encodedThisFrame, screenWidth, screenHeight,
                                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), capture.LastCaptureHadDesktopChanges);
                            frameCount++;
                            displayRepeatSw.Restart();
                            displayIdleRepeatSw.Restart();
                        }
                        else if (gpuEncoder != null)
                        {
                            // GPU path without a new frame: re-emit an idle repeat while a
                            // keyframe is pending, within 600ms of the last encoded frame,
                            // or at least every 900ms, subject to the encode fps cap.
                            bool inBurst = displayIdleRepeatSw.ElapsedMilliseconds <= 600;
                            int encFpsCap = IpcRemoteInput.EncFpsCap;
                            bool skipIdle = encFpsCap > 0 && !gpuEncoder.KeyframePending && encCaptureSw.ElapsedMilliseconds < 1000 / encFpsCap;
                            if (!skipIdle && (gpuEncoder.KeyframePending || inBurst || displayRepeatSw.ElapsedMilliseconds >= 900))
                            {
                                var repeatAu = gpuEncoder.EncodeIdleRepeat();
                                if (repeatAu != null)
                                {
                                    sharedFrames!.WriteEncodedFrame(repeatAu, screenWidth, screenHeight,
                                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false);
                                    frameCount++;
                                    encCaptureSw.Restart();
                                }
                                // Restarted even when EncodeIdleRepeat returns null, so a failed
                                // repeat waits out the interval before it is tried again.
                                displayRepeatSw.Restart();
                            }
                        }
                        else if (gpuEncoder == null)
                        {
                            // CPU encode path (GPU encode unavailable): raw BGRA
                            // for the agent to dirty-check + software-encode.
                            sharedFrames!.WriteFrame(bgraPtr, lastPitch, screenWidth, screenHeight,
                                capture.LastCaptureHadDesktopChanges,
                                capture.LastAccumulatedFrames, capture.LastTotalMetadataBufferSize,
                                IpcRemoteInput.CursorBakeEnabled ? capture.DrawCursorOnFrame : null);
                            frameCount++;
                        }
                        // The cursor is published only after a frame exists and only when the
                        // capture reports a cursor state.
                        if (sharedCursor != null && capture.TryGetCursorState(out var cursorState))
                        {
                            var published = cursorState;
                            // No new frame for 3s: publish the cursor hidden so
                            // the viewer hides a parked cursor.
                            if (frameAgeSw.ElapsedMilliseconds > 3000)
                                published = new DxgiScreenCapture.CursorState(false, cursorState.X, cursorState.Y, cursorState.HotX, cursorState.HotY,
                                    cursorState.Width, cursorState.Height, cursorState.ShapeVersion, cursorState.ShapeBgra,
                                    cursorState.CaretVisible, cursorState.CaretX, cursorState.CaretY);
                            try { sharedCursor.Write(published); }
                            catch (Exception ex) { FileLog.Info("[Capture] Cursor publish error: " + ex.Message); }
                        }
                    }
                    // After 5 s without a delivered frame, the stream is marked inactive once, and
                    // duplication recreates are tried every 1.5 s until a frame arrives.
                    if (hasFrame && frameAgeSw.ElapsedMilliseconds > 5000)
                    {
                        if (!staleActiveCleared)
                        {
                            FileLog.Info("[Capture] No fresh frame for 5s — marking stream inactive until desktop capture resumes");
                            sharedFrames!.SetInactive();
                            staleActiveCleared = true;
                        }
                        if (recoveryAttemptSw.ElapsedMilliseconds > 1500)
                        {
                            recoveryAttemptSw.Restart();
                            recoveryAttempts++;
                            var desktopSecure = NativeInput.IsInputDesktopSecure();
                            FileLog.Info($"[Capture] Capture stall {frameAgeSw.ElapsedMilliseconds}ms — recreating duplication (attempt {recoveryAttempts}{(desktopSecure ? ", secure desktop" : "")}{(launchedOnWinlogonDesktop ? ", winlogon" : "")}, accessDenied={capture.LastRecreateAccessDenied})");
                            capture.ForceRecreateDuplication();
                            // A default-desktop sender whose recreates keep failing with
                            // E_ACCESSDENIED on a normal desktop exits after 12s; a
                            // Winlogon sender exits after more than 6 recreate attempts.
                            // Either way a fresh sender is launched.
                            if (!launchedOnWinlogonDesktop && !desktopSecure && capture.LastRecreateAccessDenied)
                            {
                                if (accessDeniedSw.ElapsedMilliseconds > AccessDeniedExitMs)
                                {
                                    FileLog.Info($"[Capture] Capture wedged on E_ACCESSDENIED for {accessDeniedSw.ElapsedMilliseconds}ms on a normal desktop — exiting for a clean relaunch");
                                    return false;
                                }
                            }
                            else
                            {
                                accessDeniedSw.Restart();
                            }
                            // With recreates 1.5 s apart, the seventh attempt exits a Winlogon
                            // sender roughly 14 s or more into a stall.
                            if (launchedOnWinlogonDesktop && recoveryAttempts > 6)
                            {
                                FileLog.Info("[Capture] Secure-desktop stall persists after recreate attempts — exiting for relaunch");
                                return false;
                            }
                        }
                    }
                    if (fpsSw.ElapsedMilliseconds >= 5000)
                    {
                        // Uses the real elapsed time. For example, 140 frames over 5020 ms logs
                        // FPS=27.9.
                        var fps = frameCount * 1000.0 / fpsSw.ElapsedMilliseconds;
                        FileLog.Info($"[Capture] FPS={fps:F1}");
                        frameCount = 0;
                        fpsSw.Restart();
                    }
                    // frameAgeSw has run since setup or the last output change, so a session that
                    // never produced a CPU copy exits after 5 s.
                    if (!hasFrame && frameAgeSw.ElapsedMilliseconds > 5000)
                    {
                        FileLog.Info("[Capture] No initial frame for 5s — exiting for relaunch");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Per-frame exceptions are logged and swallowed, so the loop keeps pacing and
                    // retrying instead of ending the session.
                    FileLog.Info("[Capture] Frame error: " + ex.Message);
                }

                // Pace to the frame period: sleep in 1ms steps (timer resolution
                // raised to 1ms above) and spin through the final 2ms.
                while (active.IsSet && frameSw.Elapsed.TotalMilliseconds < frameTotalMs)
                {
                    // Example: if frame work took 10 ms, about 21 ms remain, so the loop sleeps in
                    // 1 ms steps until 2 ms or less are left and then spins to the deadline.
                    var remaining = frameTotalMs - frameSw.Elapsed.TotalMilliseconds;
                    if (remaining > 2) Thread.Sleep(1);
                }
            }
            // Reached only after captureActive was reset, which Main treats as a normal stop.
            return true;
        }
        finally
        {
            // Runs on every exit path. It restores the timer, marks the shared stream inactive
            // before closing it, releases capture and encoder resources, and unpins the frame
            // buffer.
            WinMm.timeEndPeriod(1);
            gpuEncoder?.Dispose();
            sharedFrames.SetInactive();
            sharedFrames.Dispose();
            sharedCursor?.Dispose();
            capture.Dispose();
            bgraHandle.Free();
        }
    }
}
