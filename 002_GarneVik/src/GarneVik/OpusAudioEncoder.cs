/*
 * Opus encoder (Concentus) for the loopback audio: 48 kHz stereo, music application, one packet per
 * 20 ms frame from WasapiLoopbackCapture. The bitrate given to the constructor is replaced by
 * EVSARIX_AUDIO_BITRATE when that holds a positive number, and later by SetBitrate (AUD_BITRATE from
 * the peer). Opus itself limits the rate to 0.5 to 600 kbit/s for stereo.
 */
using Concentus;
using Concentus.Enums;

namespace GarneVik;

/// <summary>
/// Encodes 20 ms frames of 48 kHz interleaved stereo float PCM into Opus packets. Encode and
/// SetBitrate may run on different threads; both are serialised.
/// </summary>
public sealed class OpusAudioEncoder : IDisposable
{
    const int FrameSamples = 960; // per channel, 20 ms at 48 kHz

    readonly object _gate = new();
    readonly byte[] _packet = new byte[1275]; // largest Opus packet for one frame
    IOpusEncoder? _enc;

    /// <summary>Creates the encoder at <paramref name="bitrate"/> bit/s unless EVSARIX_AUDIO_BITRATE sets another.</summary>
    public OpusAudioEncoder(int bitrate)
    {
        if (int.TryParse(Environment.GetEnvironmentVariable("EVSARIX_AUDIO_BITRATE"), out int env) && env > 0)
            bitrate = env;
        _enc = OpusCodecFactory.CreateEncoder(48000, 2, OpusApplication.OPUS_APPLICATION_AUDIO);
        _enc.Bitrate = bitrate;
        FileLog.Info($"[Audio] Opus bitrate {bitrate}");
    }

    /// <summary>Changes the bitrate for the following packets; ignored after Dispose.</summary>
    public void SetBitrate(int bitrate)
    {
        lock (_gate)
        {
            if (_enc == null) return;
            _enc.Bitrate = bitrate;
        }
        FileLog.Info($"[Audio] Opus bitrate set to {bitrate}");
    }

    /// <summary>
    /// Encodes one frame (1920 interleaved floats); returns the packet, or null for a frame of
    /// another length or after Dispose.
    /// </summary>
    public byte[]? Encode(float[] pcm)
    {
        lock (_gate)
        {
            if (_enc == null || pcm.Length != FrameSamples * 2) return null;
            int n = _enc.Encode(pcm, FrameSamples, _packet, _packet.Length);
            return n > 0 ? _packet[..n] : null;
        }
    }

    /// <summary>Releases the encoder.</summary>
    public void Dispose()
    {
        lock (_gate) { (_enc as IDisposable)?.Dispose(); _enc = null; }
    }
}
