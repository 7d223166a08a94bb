/*
 * Tests of the loopback audio path without a sound device: captured buffers in device formats go
 * through PcmFrameAssembler, OpusAudioEncoder and the SharedAudioWriter ring, and are read back the
 * way the sharing service reads them.
 */
using System.IO.MemoryMappedFiles;
using Concentus;
using NAudio.Wave;
using Xunit;

namespace GarneVik.Tests;

/// <summary>Audio capture, encoding and shared-memory tests.</summary>
public class AudioTests
{
    static byte[] Pcm16(int rate, int frames, double hz, long start) => Enumerable.Range(0, frames)
        .SelectMany(i => BitConverter.GetBytes((short)(12000 * Math.Sin(2 * Math.PI * hz * (start + i) / rate)))).ToArray();

    static double AvgPacket(OpusAudioEncoder enc, Random rnd) => Enumerable.Range(0, 25).Average(_ =>
        enc.Encode(Enumerable.Range(0, 1920).Select(_ => (float)(rnd.NextDouble() - 0.5) * 0.5f).ToArray())!.Length);

    [Fact]
    public void CapturedToneReachesTheReaderAsOpusThatDecodesToTheSameTone()
    {
        string name = "Local\\EvsarixAudioTest" + Guid.NewGuid().ToString("N");
        using var writer = new SharedAudioWriter(name);
        using var enc = new OpusAudioEncoder(128_000);
        var asm = new PcmFrameAssembler();
        var fmt = new WaveFormat(44100, 16, 1); // mono 16-bit at 44.1 kHz, in 17 ms buffers
        writer.SetActive(true);
        for (int i = 0; i < 60; i++)
        {
            var buf = Pcm16(44100, 750, 1000, i * 750L);
            asm.Push(buf, buf.Length, fmt);
            while (asm.TakeFrame() is { } f) { var p = enc.Encode(f)!; writer.WriteFrame(p, p.Length); }
        }

        using var map = MemoryMappedFile.OpenExisting(name);
        using var v = map.CreateViewAccessor();
        Assert.Equal(0x55415645u, v.ReadUInt32(0));
        Assert.Equal(1, v.ReadInt32(8)); // active
        Assert.Equal((64, 2048, 48000, 2, 960), (v.ReadInt32(12), v.ReadInt32(16), v.ReadInt32(20), v.ReadInt32(24), v.ReadInt32(28)));
        long written = v.ReadInt64(32);
        Assert.Equal(51, written); // 45000 samples at 44.1 kHz = 1020 ms = 51 frames of 20 ms
        var dec = OpusCodecFactory.CreateDecoder(48000, 2);
        var left = new List<short>();
        var pcm = new short[1920];
        for (long seq = 0; seq < written; seq++)
        {
            long slot = 64 + seq % 64 * (16 + 2048);
            Assert.Equal(seq, v.ReadInt64(slot));
            var packet = new byte[v.ReadInt32(slot + 8)];
            v.ReadArray(slot + 16, packet, 0, packet.Length);
            Assert.Equal(960, dec.Decode(packet, pcm, 960));
            if (seq >= 5) for (int k = 0; k < 1920; k += 2) left.Add(pcm[k]);
        }
        int rises = Enumerable.Range(1, left.Count - 1).Count(k => left[k - 1] < 0 && left[k] >= 0);
        Assert.InRange(rises / (left.Count / 48000.0), 990, 1010);
        writer.SetActive(false);
        Assert.Equal(0, v.ReadInt32(8));
    }

    [Fact]
    public void AssemblerKeepsFrontChannelsOfFloatSurroundAcrossOddBufferSizes()
    {
        var asm = new PcmFrameAssembler();
        var fmt = new WaveFormatExtensible(48000, 32, 6); // a usual 5.1 mix format: float, extensible
        var all = Enumerable.Range(0, 3000 * 6).Select(i => (float)(i % 6 < 2 ? Math.Sin(i * 0.001) : 1)).ToArray();
        var bytes = new byte[all.Length * 4];
        Buffer.BlockCopy(all, 0, bytes, 0, bytes.Length);
        for (int f = 0; f < 3000; f += 700)
        {
            int n = Math.Min(700, 3000 - f) * 24;
            asm.Push(bytes[(f * 24)..(f * 24 + n)], n, fmt);
        }
        var got = new List<float>();
        while (asm.TakeFrame() is { } frame) got.AddRange(frame);
        Assert.Equal(3 * 1920, got.Count); // 3000 frames = 3 full frames, 120 left over
        for (int i = 0; i < got.Count; i++) Assert.Equal(all[i / 2 * 6 + i % 2], got[i]);
    }

    [Fact]
    public void AssemblerUpsamplesMonoIntegerAudioToStereo48k()
    {
        var asm = new PcmFrameAssembler();
        var fmt = new WaveFormat(24000, 16, 1);
        var samples = Enumerable.Range(0, 960).Select(i => (short)(i * 30)).ToArray();
        var bytes = samples.SelectMany(BitConverter.GetBytes).ToArray();
        asm.Push(bytes[..402], 402, fmt); // 201 samples, then the rest: interpolation spans the split
        asm.Push(bytes[402..], bytes.Length - 402, fmt);
        var frame = asm.TakeFrame()!;
        Assert.Null(asm.TakeFrame()); // 960 inputs at 24 kHz give 1919 outputs: one frame
        for (int i = 0; i < 960; i++)
        {
            Assert.Equal(frame[2 * i], frame[2 * i + 1]);
            Assert.Equal(i * 15 / 32768f, frame[2 * i], 5); // every other output lies halfway
        }
    }

    [Fact]
    public void BitrateComesFromEnvironmentThenFromLaterRequests()
    {
        var rnd = new Random(1);
        Environment.SetEnvironmentVariable("EVSARIX_AUDIO_BITRATE", "64000");
        try
        {
            using var enc = new OpusAudioEncoder(320_000);
            Assert.InRange(AvgPacket(enc, rnd), 120, 200); // 64 kbit/s = 160 bytes per 20 ms
            enc.SetBitrate(192_000); // as Program applies an AUD_BITRATE that came before the encoder
            Assert.InRange(AvgPacket(enc, rnd), 400, 560);
            enc.SetBitrate(5_000_000); // above Opus's range: limited by Opus, no error
            Assert.InRange(AvgPacket(enc, rnd), 1000, 1275);
            enc.Dispose();
            enc.SetBitrate(96_000); // an old encoder stays subscribed to AUD_BITRATE after a rebuild
            Assert.Null(enc.Encode(new float[1920]));
        }
        finally { Environment.SetEnvironmentVariable("EVSARIX_AUDIO_BITRATE", null); }
    }

    [Fact]
    public void RingWrapsAndAReopenedWriterContinuesTheNumbering()
    {
        string name = "Local\\EvsarixAudioTest" + Guid.NewGuid().ToString("N");
        using var reader = MemoryMappedFile.CreateOrOpen(name, SharedAudioWriter.TotalSize);
        using var v = reader.CreateViewAccessor();
        using (var w = new SharedAudioWriter(name))
            for (int i = 0; i < 70; i++) w.WriteFrame([(byte)i, 7], 2);
        using (var w = new SharedAudioWriter(name)) w.WriteFrame([70], 1);
        Assert.Equal(71, v.ReadInt64(32));
        long slot6 = 64 + 6 * (16 + 2048); // packet 6 was overwritten by 70
        Assert.Equal((70L, 1, (byte)70), (v.ReadInt64(slot6), v.ReadInt32(slot6 + 8), v.ReadByte(slot6 + 16)));
        long slot7 = slot6 + 16 + 2048;
        Assert.Equal((7L, 2, (byte)7), (v.ReadInt64(slot7), v.ReadInt32(slot7 + 8), v.ReadByte(slot7 + 16)));
    }
}
