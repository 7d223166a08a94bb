/*
 * Converts captured BGRA desktop textures to NV12 on the GPU with the Direct3D 11 video processor,
 * hands each NV12 pool surface to FFmpeg's h264_qsv encoder by mapping it rather than copying it,
 * and returns the encoded bytes for that frame. The constructor builds the whole chain once: the
 * video processor, a D3D11VA device wrapping the caller's device, a derived QSV device, an NV12
 * frames pool, a derived QSV frames context and the codec. Bitrate, reference-mode and keyframe
 * requests can arrive through IpcRemoteInput events at any time. They only set pending state, and
 * the next encode consumes it at a frame boundary, reopening the codec if needed. With no cursor
 * compositor, each encoded desktop frame is also copied into a held texture so an idle tick can
 * encode it again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Vortice.Direct3D11;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
using ID3D11DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext;
using ID3D11VideoDevice = Vortice.Direct3D11.ID3D11VideoDevice;
using ID3D11VideoContext = Vortice.Direct3D11.ID3D11VideoContext;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace GarneVik;

/// <summary>
/// Zero-copy GPU H.264 encode (Intel Quick Sync Video). Frame path:
///
///   DXGI BGRA texture --[D3D11 Video Processor]--> NV12 surface from a D3D11VA
///   frames pool --[map]--> QSV frame --[h264_qsv]--> bitstream.
///
/// The QSV frames context is derived from the D3D11VA frames context, so the
/// NV12 surfaces are handed to the encoder without a pixel copy.
/// </summary>
internal sealed class HwVideoEncoder : IDisposable
{
    /// <summary>
    /// False when construction failed, after Dispose, or when a failed reconfigure left no codec
    /// context; Encode and EncodeIdleRepeat then return null.
    /// </summary>
    public bool Available { get; private set; }
    public int  Width { get; }
    public int  Height { get; }

    private readonly ID3D11Device         _d3dDevice;
    private readonly ID3D11DeviceContext  _d3dCtx;
    private readonly ID3D11VideoDevice    _vdevice;
    private readonly ID3D11VideoContext   _vcontext;
    private readonly ID3D11VideoProcessor _vp;
    private readonly ID3D11VideoProcessorEnumerator _vpEnum;

    // Full-range BT.709 output (video processor and codec colour tags).
    // Enabled with EVSARIX_FULLRANGE=1; off by default.
    private static readonly bool FullRangeColor =
        Environment.GetEnvironmentVariable("EVSARIX_FULLRANGE") == "1";

    private CursorCompositor _cursor;    // null when the compositor can't be built

    // Content-frame repeat: when cursor compositing is off, the last encoded
    // desktop frame is copied here so an idle tick can re-encode it.
    private ID3D11Texture2D _persist;
    private bool      _persistValid;   // _persist holds a complete current-frame SRC

    // FFmpeg objects (all raw pointers; freed in Dispose).
    private unsafe AVBufferRef* _d3d11Dev;
    private unsafe AVBufferRef* _qsvDev;
    private unsafe AVBufferRef* _d3d11Frames;
    private unsafe AVBufferRef* _qsvFrames;
    private unsafe AVCodecContext* _ctx;
    private unsafe AVPacket* _pkt;
    /// <summary>
    /// Presentation timestamp in time_base units of 1/fps, one step per encoded frame; it keeps
    /// counting across codec reopens and idle repeats.
    /// </summary>
    private long _pts;
    /// <summary>
    /// Set by ForceKeyframe and by every OpenCodec; cleared by the next frame sent to the codec,
    /// which goes out as an I-frame.
    /// </summary>
    private bool _forceKeyframe;
    private bool _disposed;
    private unsafe AVCodec* _codec;

    private int _fps;
    // Runtime-reconfig target + the values the codec was actually opened with.
    // A change is applied by reopening the codec at the next encode boundary.
    private long _curBitrate, _curMaxrate, _curBufsize;
    private long _pBitrate, _pMaxrate, _pBufsize;
    /// <summary>
    /// Volatile so EncodeTexture can test it on each frame without taking _cfgLock; the values
    /// themselves are only read under the lock.
    /// </summary>
    private volatile bool _configPending;
    private readonly object _cfgLock = new();
    private bool _singleRef;       // single reference frame (see SetSingleRef)
    /// <summary>
    /// Makes ApplyPendingConfig reopen the codec even when the pending rates equal the current
    /// ones.
    /// </summary>
    private bool _refModePending;

    // Encode diagnostics (so a regression is self-evident, not silent).
    private long _encOk, _encFail;
    /// <summary>
    /// Counters for the current two-second stats window; MaybeLogStats resets them after logging.
    /// </summary>
    private string _lastFail = "";
    private long _lastStatMs;
    private double _encMsSum;

    /// <summary>
    /// All setup failures are caught below and leave Available false, so the caller checks
    /// Available rather than catching.
    /// </summary>
    public unsafe HwVideoEncoder(ID3D11Device device, ID3D11DeviceContext context,
        int width, int height, int fps, long bitRate)
    {
        Width = width; Height = height;
        _d3dDevice = device; _d3dCtx = context;
        try
        {
            // Tells FFmpeg.AutoGen to load the native FFmpeg libraries from the application
            // directory.
            ffmpeg.RootPath = AppContext.BaseDirectory;
            var sw = Stopwatch.StartNew();

            // The video interfaces are queried from the caller's device and context, so the
            // converter runs on the same device that owns the captured textures.
            _vdevice  = ((SharpGen.Runtime.ComObject)device).QueryInterface<ID3D11VideoDevice>();
            _vcontext = ((SharpGen.Runtime.ComObject)context).QueryInterface<ID3D11VideoContext>();
            var desc = new VideoProcessorContentDescription
            {
                InputFrameFormat = VideoFrameFormat.Progressive,
                InputFrameRate   = new Vortice.DXGI.Rational((uint)fps, 1),
                InputWidth  = (uint)width, InputHeight  = (uint)height,
                OutputFrameRate = new Vortice.DXGI.Rational((uint)fps, 1),
                OutputWidth  = (uint)width, OutputHeight = (uint)height,
                Usage = VideoUsage.PlaybackNormal,
            };
            // Input and output use the same size and rate, so the processor only converts colour
            // and never scales. Processor index 0 is taken from the enumerator.
            _vpEnum = _vdevice.CreateVideoProcessorEnumerator(desc);
            _vp     = _vdevice.CreateVideoProcessor(_vpEnum, 0);

            if (FullRangeColor)
            {
                // Declare full-range BT.709 YCbCr on the output and the stream so the
                // video processor skips the limited-range rescale.
                // YCbCr_Matrix=1 is BT.709, Nominal_Range=2 is full range.
                try
                {
                    _vcontext.VideoProcessorSetOutputColorSpace(_vp, new VideoProcessorColorSpace
                    {
                        Usage = 0, RGB_Range = 0, YCbCr_Matrix = 1, YCbCr_xvYCC = 0, Nominal_Range = 2,
                    });
                    _vcontext.VideoProcessorSetStreamColorSpace(_vp, 0, new VideoProcessorColorSpace
                    {
                        Usage = 0, RGB_Range = 0, YCbCr_Matrix = 1, YCbCr_xvYCC = 0, Nominal_Range = 2,
                    });
                }
                catch { /* driver may not support; harmless (reverts to limited-range path) */ }
            }

            _d3d11Dev = ffmpeg.av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
            if (_d3d11Dev == null) throw new InvalidOperationException("av_hwdevice_ctx_alloc(D3D11VA) failed");
            // FFmpeg is given the caller's existing device and context instead of creating its
            // own. Pool surfaces and captured textures must share one device for the video
            // processor to read one and write the other. The extra AddRef calls balance the
            // references FFmpeg releases when the device context is freed.
            var devCtx = (AVHWDeviceContext*)(*_d3d11Dev).data;
            var d3dData = (AVD3D11VADeviceContext*)devCtx->hwctx;
            d3dData->device = (FFmpeg.AutoGen.ID3D11Device*)((SharpGen.Runtime.CppObject)device).NativePointer;
            d3dData->device_context = (FFmpeg.AutoGen.ID3D11DeviceContext*)((SharpGen.Runtime.CppObject)context).NativePointer;
            ((SharpGen.Runtime.ComObject)device).AddRef();
            ((SharpGen.Runtime.ComObject)context).AddRef();
            var t0 = sw.ElapsedMilliseconds;
            // The D3D11VA device context must be initialised before a QSV device can be derived
            // from it.
            Check(ffmpeg.av_hwdevice_ctx_init(_d3d11Dev), "av_hwdevice_ctx_init(D3D11VA)");

            AVBufferRef* qsvDev = null;
            // Deriving rather than creating the QSV device keeps it on the same GPU device, which
            // the later surface mapping depends on.
            Check(ffmpeg.av_hwdevice_ctx_create_derived(&qsvDev, AVHWDeviceType.AV_HWDEVICE_TYPE_QSV, _d3d11Dev, 0),
                "derive QSV device");
            _qsvDev = qsvDev;
            var t1 = sw.ElapsedMilliseconds;

            // NV12 D3D11VA frames pool (render target + shader resource binds), then a
            // QSV frames context derived from it so pool surfaces map straight to QSV.
            _d3d11Frames = ffmpeg.av_hwframe_ctx_alloc(_d3d11Dev);
            var frames = (AVHWFramesContext*)(*_d3d11Frames).data;
            frames->format = AVPixelFormat.AV_PIX_FMT_D3D11;
            frames->sw_format = AVPixelFormat.AV_PIX_FMT_NV12;
            frames->width = width; frames->height = height;
            // Each encoded frame takes one surface from this pool and returns it when its AVFrame
            // is freed at the end of EncodeTexture.
            frames->initial_pool_size = 16;
            var d3dFrames = (AVD3D11VAFramesContext*)frames->hwctx;
            // Render-target binding is needed because these surfaces are the video processor's
            // output views.
            d3dFrames->BindFlags = (uint)(BindFlags.RenderTarget | BindFlags.ShaderResource);
            Check(ffmpeg.av_hwframe_ctx_init(_d3d11Frames), "D3D11 frames init");
            AVBufferRef* qsvFrames = null;
            Check(ffmpeg.av_hwframe_ctx_create_derived(&qsvFrames, AVPixelFormat.AV_PIX_FMT_QSV,
                      _qsvDev, _d3d11Frames, 8),
                "derive QSV frames (D3D11->QSV map)");
            _qsvFrames = qsvFrames;

            _codec = ffmpeg.avcodec_find_encoder_by_name("h264_qsv");
            if (_codec == null) throw new InvalidOperationException("h264_qsv encoder not found");
            _fps = fps;
            // Starts with maxrate at four thirds of the bitrate and bufsize equal to it; for
            // example, 6,000,000 gives maxrate 8,000,000 and bufsize 6,000,000.
            OpenCodec(bitRate, bitRate * 4 / 3, bitRate);

            // One packet is allocated once here and reused by every Drain call.
            _pkt = ffmpeg.av_packet_alloc();
            Available = true;
            FileLog.Info($"[HwEnc] GPU H.264 encoder ready {width}x{height}@{fps} bitrate={bitRate} " +
                         $"fullRangeColour={(FullRangeColor ? "ON" : "off")} — timing: videoProcessor={t0}ms qsvDevice={t1 - t0}ms framesAndCodec={sw.ElapsedMilliseconds - t1}ms");

            // Software cursor compositing on the captured desktop texture; dropped
            // when the compositor can't be built on this device.
            _cursor = new CursorCompositor(device, context, width, height);
            // A compositor that reports itself unavailable is disposed at once; the null field
            // then selects the held-copy path in Encode and EncodeIdleRepeat.
            if (!_cursor.Available) { _cursor.Dispose(); _cursor = null; }

            // Live retarget: the client drives the encoder rate without a stream
            // restart. Applied at the next encode boundary.
            IpcRemoteInput.ForceKeyframeRequested += ForceKeyframe;
            // These handlers only record requests; the encode thread applies them, so no codec
            // call runs inside an event.
            IpcRemoteInput.EncoderConfigRequested += SetTargetConfig;
            IpcRemoteInput.SingleRefRequested += SetSingleRef;

            // Adopt the last values the client pushed before this encoder existed.
            SetSingleRef(IpcRemoteInput.LastSingleRef);
            // A cached config replaces any rate queued by SetSingleRef just above;
            // ApplyPendingConfig still sees the reference-mode change.
            if (IpcRemoteInput.LastEncoderConfig is var cached && cached.HasValue)
            {
                var (cb, cm, cbuf) = cached.Value;
                SetTargetConfig(cb, cm, cbuf);
                FileLog.Info($"[HwEnc] adopting cached ENC_CONFIG bitrate={cb} maxrate={cm} bufsize={cbuf}");
            }
        }
        catch (Exception e)
        {
            // Hardware encode path can fail on this host (driver/engine variance). Don't take the
            // whole receiver down with it — caller falls back to CPU encoding.
            FileLog.Info($"[HwEnc] GPU encode unavailable ({e.Message}) — caller falls back to CPU");
            Available = false;
        }
    }

    /// <summary>
    /// Only sets a flag; the I-frame is produced by the next EncodeTexture call.
    /// </summary>
    public void ForceKeyframe() => _forceKeyframe = true;
    public bool KeyframePending => _forceKeyframe;

    /// <summary>
    /// (Re)open the QSV codec with the given bitrate parameters; used both at construction
    /// and when the client retargets the encoder live. Tries CQP (high bitrates only), QVBR
    /// and VBR, each without and with low-power mode, keeping the first that opens.
    /// Forces a keyframe so the new rate applies on the next frame.
    /// </summary>
    private unsafe void OpenCodec(long bitrate, long maxrate, long bufsize)
    {
        // Candidates are tried in list order. At 7,000,000 bps or more, CQP comes first, then QVBR
        // and then VBR; below that, CQP is skipped. Each mode is tried without low-power mode
        // before with it.
        var tryRc = new List<(string Mode, bool LowPower)>();
        if (bitrate >= 7000000)
        {
            tryRc.Add(("CQP", false));
            tryRc.Add(("CQP", true));
        }
        tryRc.Add(("QVBR", false));
        tryRc.Add(("QVBR", true));
        tryRc.Add(("VBR", false));
        tryRc.Add(("VBR", true));

        int last = -1;
        foreach (var (mode, lowPower) in tryRc)
        {
            // Each attempt starts from a fresh context. This frees the failed context of an
            // earlier attempt, or the live codec when reopening for a new rate.
            if (_ctx != null) { var old = _ctx; ffmpeg.avcodec_free_context(&old); _ctx = null; }
            _ctx = ffmpeg.avcodec_alloc_context3(_codec);
            _ctx->width = Width; _ctx->height = Height;
            _ctx->time_base = new AVRational { num = 1, den = _fps };
            _ctx->framerate = new AVRational { num = _fps, den = 1 };
            _ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_QSV;
            _ctx->bit_rate = bitrate;
            _ctx->rc_max_rate = maxrate;
            // bufsize is narrowed to int here, as the FFmpeg field requires.
            _ctx->rc_buffer_size = (int)bufsize;
            // Regular keyframes come only every 600 seconds; at 30 fps that is 18,000 frames. In
            // practice, keyframes come from forced requests and codec reopens.
            _ctx->gop_size = _fps * 600;
            // With no B-frames, no frame is held back for reordering, so each sent frame can come
            // out before the next one is captured.
            _ctx->max_b_frames = 0;
            if (_singleRef) _ctx->refs = 1;   // single reference frame (SetSingleRef)
            _ctx->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
            // The codec context holds its own reference to the QSV frames context, which is
            // released when the context is freed.
            _ctx->hw_frames_ctx = ffmpeg.av_buffer_ref(_qsvFrames);
            ffmpeg.av_opt_set((*_ctx).priv_data, "async_depth", "1", 0);
            ffmpeg.av_opt_set((*_ctx).priv_data, "preset", "medium", 0);
            ffmpeg.av_opt_set((*_ctx).priv_data, "low_power", lowPower ? "1" : "0", 0);
            ffmpeg.av_opt_set((*_ctx).priv_data, "scenario", "displayremoting", 0);
            ffmpeg.av_opt_set((*_ctx).priv_data, "look_ahead", "0", 0);
            ffmpeg.av_opt_set((*_ctx).priv_data, "skip_frame", "0", 0);
            ffmpeg.av_opt_set((*_ctx).priv_data, "forced_idr", "1", 0);
            if (_singleRef) ffmpeg.av_opt_set_int((*_ctx).priv_data, "num_ref_frame", 1, 0);
            if (mode == "CQP")
            {
                // Constant QP 14: bit rate limits are cleared; the per-frame size guards
                // below, derived from the target max rate, cap the output instead.
                _ctx->flags |= ffmpeg.AV_CODEC_FLAG_QSCALE;
                // With the qscale flag, global_quality is read in lambda units, so QP 14 is scaled
                // by FF_QP2LAMBDA.
                _ctx->global_quality = 14 * ffmpeg.FF_QP2LAMBDA;
                _ctx->bit_rate = 0;
                _ctx->rc_max_rate = 0;
                _ctx->rc_buffer_size = 0;
                // Example with maxrate 12,000,000: the P-frame cap is max(96000, 12e6*0.30/8 =
                // 450000) = 450000 bytes, and the I-frame cap is max(200000, 1500000) = 1500000
                // bytes.
                ffmpeg.av_opt_set_int((*_ctx).priv_data, "max_frame_size_p", Math.Max(96000, (int)(maxrate * 0.30d / 8.0d)), 0);
                ffmpeg.av_opt_set_int((*_ctx).priv_data, "max_frame_size_i", Math.Max(200000, (int)(maxrate / 8)), 0);
                ffmpeg.av_opt_set_int((*_ctx).priv_data, "adaptive_gop", 0, 0);
            }
            else if (mode == "QVBR")
            {
                // QVBR quality target 16 with macroblock-level rate control and
                // per-frame size guards derived from the target bitrate.
                _ctx->global_quality = 16;
                ffmpeg.av_opt_set_int((*_ctx).priv_data, "mbbrc", 1, 0);
                ffmpeg.av_opt_set_int((*_ctx).priv_data, "max_frame_size_i", Math.Max(150000, (int)(bitrate * 0.6 / 8)), 0);
                ffmpeg.av_opt_set_int((*_ctx).priv_data, "max_frame_size_p", Math.Min(96000, Math.Max(12000, (int)(bitrate * 0.4 / 8))), 0);
                ffmpeg.av_opt_set_int((*_ctx).priv_data, "idr_interval", 0, 0);
                ffmpeg.av_opt_set_int((*_ctx).priv_data, "adaptive_gop", 1, 0);
            }

            // VBR gets no extra options, so it runs on bit_rate, rc_max_rate and rc_buffer_size
            // alone.
            if (FullRangeColor)
            {
                _ctx->color_range = AVColorRange.AVCOL_RANGE_JPEG;
                _ctx->colorspace = AVColorSpace.AVCOL_SPC_BT709;
                _ctx->color_primaries = AVColorPrimaries.AVCOL_PRI_BT709;
                _ctx->color_trc = AVColorTransferCharacteristic.AVCOL_TRC_BT709;
            }

            // last keeps the result of the most recent attempt, so if every mode fails, Check
            // below throws with that attempt's error and the _cur values stay unchanged.
            last = ffmpeg.avcodec_open2(_ctx, _codec, null);
            if (last >= 0)
            {
                FileLog.Info($"[HwEnc] codec opened rc={(mode == "CQP" ? "CQP qp=14" : mode == "QVBR" ? "QVBR gq=16" : "VBR")} lowPower={lowPower} preset=medium gop={_ctx->gop_size}");
                break;
            }
        }
        Check(last, "avcodec_open2(h264_qsv)");

        _curBitrate = bitrate; _curMaxrate = maxrate; _curBufsize = bufsize;
        _forceKeyframe = true;   // a new rate can't apply mid-GOP on the old codec state
    }

    /// <summary>Encoder config handler: the client's target bitrate. Applied at the
    /// next encode boundary via codec reopen — the old codec keeps encoding meanwhile.</summary>
    public void SetTargetConfig(long bitrate, long maxrate, long bufsize)
    {
        // Non-positive bitrates are ignored. The three values and the flag are written together
        // under the lock, so ApplyPendingConfig never reads a mix of old and new values.
        if (bitrate <= 0) return;
        lock (_cfgLock) { _pBitrate = bitrate; _pMaxrate = maxrate; _pBufsize = bufsize; _configPending = true; }
    }

    /// <summary>
    /// Switch between single and normal reference-frame mode. The codec is reopened
    /// at the next encode boundary, at the current rate if no other config is pending.
    /// </summary>
    public unsafe void SetSingleRef(bool single)
    {
        lock (_cfgLock)
        {
            // The _ctx test lets a call made before any codec is open still queue a reopen.
            if (_singleRef == single && _ctx != null) return;   // already in this mode
            _singleRef = single;
            _refModePending = true;
            _configPending = true;
            // The current rates are copied in only when no retarget is pending, so a pending
            // bitrate change is not overwritten.
            if (_pBitrate <= 0) { _pBitrate = _curBitrate; _pMaxrate = _curMaxrate; _pBufsize = _curBufsize; }
        }
    }

    /// <summary>Reopen the codec at the pending config (encode thread only, at a
    /// frame boundary — no encode call is in flight). Skipped when nothing changed.</summary>
    private unsafe void ApplyPendingConfig()
    {
        long b, m, f; bool refChanged;
        lock (_cfgLock)
        {
            if (!_configPending) return;
            // The flags are cleared under the lock before reopening. A request that arrives during
            // OpenCodec sets them again and is applied on the next frame.
            _configPending = false;
            b = _pBitrate; m = _pMaxrate; f = _pBufsize;
            refChanged = _refModePending; _refModePending = false;
        }
        if (b <= 0) return;
        // An identical config skips the reopen, and with it the forced keyframe that every
        // OpenCodec produces.
        if (b == _curBitrate && m == _curMaxrate && f == _curBufsize && !refChanged) return;
        try
        {
            OpenCodec(b, m, f);
            FileLog.Info($"[HwEnc] reconfigured bitrate={b} maxrate={m} bufsize={f} singleRef={_singleRef}");
        }
        catch (Exception e)
        {
            FileLog.Info("[HwEnc] reconfigure failed (" + e.Message + ") — encoder unavailable");
            // OpenCodec freed the previous codec before its first attempt, so the encoder stays
            // usable only if a context actually opened; Encode otherwise returns null and the
            // capture loop falls back to the raw path.
            Available = _ctx != null && ffmpeg.avcodec_is_open(_ctx) != 0;
        }
    }

    /// <summary>
    /// Encode one frame — compositing the cursor first when the compositor is available.
    /// </summary>
    public byte[] Encode(ID3D11Texture2D bgraDesktop, in DxgiScreenCapture.CursorState cursor)
    {
        if (!Available || _disposed) return null;
        // The compositor returns the texture to encode. Without it, the captured texture is used
        // directly.
        var tex = _cursor != null ? _cursor.Composite(bgraDesktop, cursor) : bgraDesktop;
        // Without the compositor, keep a copy of the encoded frame for idle repeats.
        if (_cursor == null)
        {
            // cursor compositing off: the captured desktop is already the full current frame
            try
            {
                // Created once and reused. CopyResource needs the source to match this size and
                // format, so the captured texture must be Width by Height BGRA.
                _persist ??= _d3dDevice.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
                    Format = Vortice.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                    Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget, CPUAccessFlags = CpuAccessFlags.None,
                });
                _d3dCtx.CopyResource(_persist, tex);
                _persistValid = true;
            }
            catch { }
        }
        return EncodeTexture(tex);
    }

    /// <summary>
    /// Content-frame repeat: re-encode the last frame we already hold (the
    /// compositor's last composited frame, else <see cref="_persist"/>) with no
    /// desktop fetch. Returns null when no complete frame is held yet, and the
    /// caller falls back to normal capture.
    /// </summary>
    public byte[] EncodeIdleRepeat()
    {
        if (!Available || _disposed) return null;

        // The compositor's last composited frame takes priority over the held copy.
        if (_cursor?.LastComposited is { } cached) return EncodeTexture(cached);
        if (_persistValid && _persist != null) return EncodeTexture(_persist);
        return null;
    }

    private unsafe byte[] EncodeTexture(ID3D11Texture2D srcTex)
    {
        // Reconfigure BEFORE taking surfaces from the frames pool, at a frame boundary.
        if (_configPending) ApplyPendingConfig();

        var t0 = Stopwatch.GetTimestamp();
        AVFrame* frameD3d = null;
        AVFrame* qsvFrame = null;
        try
        {
            // D3D11 frames-pool surface for this frame (the BGRA→NV12 output).
            frameD3d = ffmpeg.av_frame_alloc();
            // Takes a free NV12 surface from the pool; failure is logged and the frame is dropped
            // with a null result.
            int rc = ffmpeg.av_hwframe_get_buffer(_d3d11Frames, frameD3d, 0);
            if (rc < 0) return Fail("hwframe_get_buffer", rc);
            var dst = new ID3D11Texture2D((nint)(*frameD3d).data[0]);
            // For D3D11 frames, FFmpeg stores the texture in data[0] and the array slice index in
            // data[1]; the output view below targets that single slice.
            var subresource = (uint)(*frameD3d).data[1];

            // BGRA -> NV12 on the video processor.
            using (var srcView = _vdevice.CreateVideoProcessorInputView(srcTex, _vpEnum,
                new VideoProcessorInputViewDescription
                {
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                }))
            using (var dstView = _vdevice.CreateVideoProcessorOutputView(dst, _vpEnum,
                new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2DArray,
                    Texture2DArray = new Texture2DArrayVideoProcessorOutputView
                    {
                        ArraySize = 1, FirstArraySlice = subresource,
                    },
                }))
            {
                var stream = new VideoProcessorStream { Enable = true, InputSurface = srcView };
                // One enabled input stream is blitted into output frame 0; this single call does
                // the BGRA to NV12 conversion.
                _vcontext.VideoProcessorBlt(_vp, dstView, 0, new[] { stream });
            }

            // Keep the wrapper around the pool texture alive until here.
            GC.KeepAlive(dst);

            // The QSV frame gets no pixels of its own. av_hwframe_map points it at the D3D11
            // surface just written, through the derived frames context.
            qsvFrame = ffmpeg.av_frame_alloc();
            qsvFrame->hw_frames_ctx = ffmpeg.av_buffer_ref(_qsvFrames);
            qsvFrame->format = (int)AVPixelFormat.AV_PIX_FMT_QSV;
            qsvFrame->width = Width; qsvFrame->height = Height;
            rc = ffmpeg.av_hwframe_map(qsvFrame, frameD3d, MAP_READ | MAP_DIRECT);
            if (rc < 0) return Fail("hwframe_map", rc);

            qsvFrame->pts = _pts++;
            // The forced keyframe is consumed only when a frame actually reaches this point, so a
            // request survives frames that fail earlier.
            if (_forceKeyframe) { qsvFrame->pict_type = AVPictureType.AV_PICTURE_TYPE_I; _forceKeyframe = false; FileLog.Info("[HwEnc] emitting forced IDR (keyframe requested)"); }
            rc = ffmpeg.avcodec_send_frame(_ctx, qsvFrame);
            if (rc < 0) return Fail("send_frame", rc);

            // All packets ready after this frame are collected. No output counts as a failure, so
            // the caller never receives an empty array.
            var bytes = Drain();
            if (bytes == null) return Fail("drain", 0);

            _encOk++;
            // Elapsed Stopwatch ticks are converted to milliseconds: ticks * 1000 / Frequency.
            _encMsSum += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            MaybeLogStats();
            return bytes;
        }
        catch (Exception ex) { return Fail("exception:" + ex.Message, 0); }
        finally
        {
            // Both frames are freed on every path, including early returns and exceptions, which
            // also returns the pool surface for reuse.
            if (qsvFrame != null) { var q = qsvFrame; ffmpeg.av_frame_free(&q); }
            if (frameD3d != null) { var f = frameD3d; ffmpeg.av_frame_free(&f); }
        }
    }

    /// <summary>
    /// Records the failing step for the next stats line and returns null, so callers can write
    /// "return Fail(...)".
    /// </summary>
    private byte[] Fail(string step, int rc)
    {
        // rc 0 marks a step with no FFmpeg error code, so only the step name is kept.
        _encFail++; _lastFail = rc != 0 ? $"{step}({Err(rc)})" : step;
        MaybeLogStats();
        return null;
    }

    private void MaybeLogStats()
    {
        long now = Environment.TickCount64;
        // Logs at most once every 2000 ms of TickCount64; calls inside the window only accumulate
        // counters.
        if (now - _lastStatMs < 2000) return;
        _lastStatMs = now;
        // The average covers only successful encodes in the window; with none, it shows 0.
        double avg = _encOk > 0 ? _encMsSum / _encOk : 0;
        FileLog.Info($"[HwEnc] encode ok={_encOk} fail={_encFail} avgEncodeMs={avg:F1} lastFail={_lastFail}");
        _encOk = 0; _encFail = 0; _encMsSum = 0;
    }

    /// <summary>
    /// Formats an FFmpeg error code as its message text followed by the number, using a 128-byte
    /// stack buffer.
    /// </summary>
    private static unsafe string Err(int rc) { var b = stackalloc byte[128]; ffmpeg.av_strerror(rc, b, 128); return $"{Marshal.PtrToStringAnsi((IntPtr)b)} ({rc})"; }

    private unsafe byte[] Drain()
    {
        using var ms = new MemoryStream();
        while (true)
        {
            // Receives until the encoder reports EAGAIN or EOF, copying each packet's bytes and
            // unreferencing it so _pkt can be reused. Any other negative code discards everything
            // received so far.
            int rc = ffmpeg.avcodec_receive_packet(_ctx, _pkt);
            if (rc == ffmpeg.AVERROR(ffmpeg.EAGAIN) || rc == ffmpeg.AVERROR_EOF) break;
            if (rc < 0) return null;
            var span = new ReadOnlySpan<byte>((void*)(*_pkt).data, (*_pkt).size);
            ms.Write(span);
            ffmpeg.av_packet_unref(_pkt);
        }
        // Several packets are joined into one array; no bytes gives null.
        return ms.Length > 0 ? ms.ToArray() : null;
    }

    /// <summary>
    /// Turns a negative FFmpeg return code into an InvalidOperationException carrying the step name
    /// and the error text.
    /// </summary>
    private static unsafe void Check(int rc, string what)
    {
        if (rc < 0)
        {
            var buf = stackalloc byte[256];
            ffmpeg.av_strerror(rc, buf, 256);
            throw new InvalidOperationException($"{what}: {Marshal.PtrToStringAnsi((IntPtr)buf)} ({rc})");
        }
    }

    public unsafe void Dispose()
    {
        // Repeated calls do nothing. Available is cleared first so Encode returns null from then
        // on.
        if (_disposed) return;
        _disposed = true;
        Available = false;
        // Handlers are removed before anything is freed, so no later request touches released
        // state. Every step has its own catch so one failure does not skip the rest.
        try { IpcRemoteInput.ForceKeyframeRequested -= ForceKeyframe; } catch { }
        try { IpcRemoteInput.EncoderConfigRequested -= SetTargetConfig; } catch { }
        try { IpcRemoteInput.SingleRefRequested -= SetSingleRef; } catch { }
        try { _cursor?.Dispose(); _cursor = null; } catch { }
        try { _persist?.Dispose(); _persist = null; } catch { }
        // Objects are released roughly in reverse order of creation: packet and codec, then the
        // derived QSV frames, the D3D11 frames, the QSV device, the D3D11 device, and finally the
        // video processor objects.
        try { if (_pkt != null) { var p = _pkt; ffmpeg.av_packet_free(&p); _pkt = null; } } catch { }
        try { if (_ctx != null) { var c = _ctx; ffmpeg.avcodec_free_context(&c); _ctx = null; } } catch { }
        try { if (_qsvFrames != null) { var f = _qsvFrames; ffmpeg.av_buffer_unref(&f); _qsvFrames = null; } } catch { }
        try { if (_d3d11Frames != null) { var f = _d3d11Frames; ffmpeg.av_buffer_unref(&f); _d3d11Frames = null; } } catch { }
        try { if (_qsvDev != null) { var d = _qsvDev; ffmpeg.av_buffer_unref(&d); _qsvDev = null; } } catch { }
        try { if (_d3d11Dev != null) { var d = _d3d11Dev; ffmpeg.av_buffer_unref(&d); _d3d11Dev = null; } } catch { }
        try { _vp?.Dispose(); } catch { }
        try { _vpEnum?.Dispose(); } catch { }
        try { _vcontext?.Dispose(); } catch { }
        try { _vdevice?.Dispose(); } catch { }
    }
    private const int MAP_READ = 1;       // AV_HWFRAME_MAP_READ
    private const int MAP_DIRECT = 8;     // AV_HWFRAME_MAP_DIRECT
}
