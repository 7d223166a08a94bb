/*
 * Records what this PC plays through NAudio's WASAPI loopback capture of the default render device
 * and cuts it into 20 ms frames of 48 kHz interleaved stereo float, the input OpusAudioEncoder takes.
 * The device's mix format may differ (16/24/32-bit integer or float, any rate, mono or more than two
 * channels); PcmFrameAssembler converts each captured buffer and keeps the remainder for the next
 * frame. WASAPI delivers nothing while nothing plays, so GetFrame then returns null.
 */
using NAudio.Dmo;
using NAudio.Wave;

namespace GarneVik;

/// <summary>
/// Loopback capture of the default output device, started and stopped with each capture session.
/// Every Start opens a fresh NAudio capture, so a default device switched between sessions is followed.
/// </summary>
public sealed class WasapiLoopbackCapture : IDisposable
{
    readonly PcmFrameAssembler _frames = new();
    NAudio.Wave.WasapiLoopbackCapture? _capture;

    /// <summary>True while at least one full frame is waiting for <see cref="GetFrame"/>.</summary>
    public bool HasFrames => _frames.HasFrames;

    /// <summary>
    /// Opens the default render device for loopback and starts recording. Throws (COMException and
    /// the like) when there is no device or WASAPI refuses; the caller logs it and rebuilds.
    /// </summary>
    public void Start()
    {
        Stop();
        _frames.Clear();
        var cap = new NAudio.Wave.WasapiLoopbackCapture();
        try
        {
            var fmt = cap.WaveFormat;
            cap.DataAvailable += (_, e) => _frames.Push(e.Buffer, e.BytesRecorded, fmt);
            cap.RecordingStopped += (_, e) => { if (e.Exception != null) FileLog.Info("[Audio] Loopback capture failed: " + e.Exception.Message); };
            cap.StartRecording();
            FileLog.Info($"[Audio] Loopback format {fmt.Encoding} {fmt.SampleRate} Hz {fmt.Channels} ch {fmt.BitsPerSample} bit");
        }
        catch { cap.Dispose(); throw; }
        _capture = cap;
    }

    /// <summary>Stops recording and releases the device; Start may be called again afterwards.</summary>
    public void Stop()
    {
        var cap = Interlocked.Exchange(ref _capture, null);
        cap?.Dispose(); // stops recording and joins NAudio's capture thread
    }

    /// <summary>One 20 ms frame (960 samples x 2 channels, float, 48 kHz), or null when none is ready.</summary>
    public float[]? GetFrame() => _frames.TakeFrame();

    /// <summary>Stops recording.</summary>
    public void Dispose() => Stop();
}

/// <summary>
/// Turns captured buffers of any size and PCM format into 20 ms frames of 48 kHz stereo float:
/// integer samples are scaled to [-1, 1], mono is doubled, channels past the first two are dropped,
/// and other rates are linearly resampled with the interpolation position carried across buffers.
/// Thread-safe: Push runs on the capture thread, TakeFrame on the encoding thread.
/// </summary>
internal sealed class PcmFrameAssembler
{
    /// <summary>Output rate.</summary>
    public const int SampleRate = 48000;
    /// <summary>Interleaved float values in one frame (20 ms, stereo).</summary>
    public const int FrameLength = SampleRate / 50 * 2;
    const int MaxBuffered = FrameLength * 50; // one second; older audio is dropped if the reader lags

    readonly object _gate = new();
    float[] _buf = new float[FrameLength * 4];
    int _count;
    double _pos;            // next output position in input frames, relative to the current buffer
    float _prevL, _prevR;   // last input frame of the previous buffer (index -1)

    /// <summary>True while at least one full frame is buffered.</summary>
    public bool HasFrames { get { lock (_gate) return _count >= FrameLength; } }

    /// <summary>Drops buffered audio and resampling state.</summary>
    public void Clear() { lock (_gate) { _count = 0; _pos = 0; _prevL = _prevR = 0; } }

    /// <summary>Converts <paramref name="count"/> bytes of <paramref name="fmt"/> audio and appends them.</summary>
    public void Push(byte[] data, int count, WaveFormat fmt)
    {
        int ch = fmt.Channels, bytes = fmt.BitsPerSample / 8, n = count / (bytes * ch);
        bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat ||
            fmt is WaveFormatExtensible x && x.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        float Sample(int frame, int c)
        {
            int o = (frame * ch + c) * bytes;
            if (isFloat) return bytes == 8 ? (float)BitConverter.ToDouble(data, o) : BitConverter.ToSingle(data, o);
            return bytes switch
            {
                1 => (data[o] - 128) / 128f,
                2 => BitConverter.ToInt16(data, o) / 32768f,
                3 => (data[o] << 8 | data[o + 1] << 16 | data[o + 2] << 24) / 2147483648f,
                _ => BitConverter.ToInt32(data, o) / 2147483648f,
            };
        }
        if (n == 0) return;
        lock (_gate)
        {
            double step = (double)fmt.SampleRate / SampleRate;
            for (; _pos <= n - 1; _pos += step)
            {
                int i = (int)Math.Floor(_pos);
                float f = (float)(_pos - i);
                float l0 = i < 0 ? _prevL : Sample(i, 0), r0 = i < 0 ? _prevR : Sample(i, ch > 1 ? 1 : 0);
                float l1 = l0, r1 = r0;
                if (f > 0) { l1 = Sample(i + 1, 0); r1 = Sample(i + 1, ch > 1 ? 1 : 0); }
                Append(l0 + (l1 - l0) * f, r0 + (r1 - r0) * f);
            }
            _pos -= n;
            _prevL = Sample(n - 1, 0);
            _prevR = Sample(n - 1, ch > 1 ? 1 : 0);
        }
    }

    void Append(float l, float r)
    {
        if (_count + 2 > _buf.Length)
        {
            if (_buf.Length < MaxBuffered) Array.Resize(ref _buf, _buf.Length * 2);
            else { Array.Copy(_buf, FrameLength, _buf, 0, _count - FrameLength); _count -= FrameLength; }
        }
        _buf[_count++] = l;
        _buf[_count++] = r;
    }

    /// <summary>Removes and returns the oldest full frame, or null when fewer than 20 ms are buffered.</summary>
    public float[]? TakeFrame()
    {
        lock (_gate)
        {
            if (_count < FrameLength) return null;
            var frame = _buf[..FrameLength];
            Array.Copy(_buf, FrameLength, _buf, 0, _count - FrameLength);
            _count -= FrameLength;
            return frame;
        }
    }
}
