/*
 * Tests of the vpxmd binding through libvpx behind the native stand-in: one per job (V1 to V5)
 * with its error paths, and one that every imported entry point has code behind it.
 * One class, so the tests that change the shared decoder descriptors never run alongside others.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using vpxmd;
using Xunit;
using static vpxmd.VpxCodecErrT;

namespace vpxmd.Tests;

/// <summary>
/// Declared unsafe so the tests can write through the __Instance pointers of binding objects,
/// reading and setting native struct fields the wrappers do not expose.
/// </summary>
public unsafe class VpxmdTests
{
    /// <summary>
    /// ABI versions passed to the encoder and decoder init calls; the tests pass one more than each
    /// to get VPX_CODEC_ABI_MISMATCH.
    /// </summary>
    const int EncAbi = 25, DecAbi = 12;
    const uint W = 320, H = 240; // libvpx's default encoder size

    /// <summary>
    /// Fills cfg with the interface's defaults and opens an encoder with it, asserting both calls
    /// succeed, so every later step starts from a working context.
    /// </summary>
    static VpxCodecCtx Encoder(VpxCodecIface iface, out VpxCodecEncCfg cfg)
    {
        cfg = new VpxCodecEncCfg();
        Assert.Equal(VPX_CODEC_OK, vpx_encoder.VpxCodecEncConfigDefault(iface, cfg, 0));
        var ctx = new VpxCodecCtx();
        Assert.Equal(VPX_CODEC_OK, vpx_encoder.VpxCodecEncInitVer(ctx, iface, cfg, 0, EncAbi));
        return ctx;
    }

    /// <summary>
    /// Opens a decoder with no configuration (IntPtr.Zero) and no flags.
    /// </summary>
    static VpxCodecCtx Decoder(VpxCodecIface iface)
    {
        var ctx = new VpxCodecCtx();
        Assert.Equal(VPX_CODEC_OK, vpx_decoder.VpxCodecDecInitVer(ctx, iface, IntPtr.Zero, 0, DecAbi));
        return ctx;
    }

    /// <summary>A pinned I420 picture (gradient moved by n) and the VpxImage wrapping it; the caller keeps px alive while libvpx reads it.</summary>
    static VpxImage Picture(int n, out byte[] px)
    {
        px = GC.AllocateArray<byte>((int)(W * H * 3 / 2), pinned: true);
        // Luma byte i gets column plus row plus 4n, wrapped by the byte cast; e.g. i = W + 5 is
        // column 5, row 1, giving 6 + 4n.
        for (int i = 0; i < W * H; i++) px[i] = (byte)(i % W + i / W + 4 * n);
        // The bytes after the W*H luma plane (W*H/2 more, both chroma planes) are set to 128.
        px.AsSpan((int)(W * H)).Fill(128);
        // The pointer outlives the fixed block only because the array was allocated pinned;
        // VpxImgWrap keeps it as the plane address.
        fixed (byte* p = px) return vpx_image.VpxImgWrap(new VpxImage(), VpxImgFmt.VPX_IMG_FMT_I420, W, H, 1, p);
    }

    static VpxCodecCxPkt Next(VpxCodecCtx ctx, ref IntPtr iter)
    {
        // iter must keep its value between calls, since libvpx advances it to walk the packet
        // list; the call returns null once no packet is left.
        fixed (IntPtr* it = &iter) return vpx_encoder.VpxCodecGetCxData(ctx, (void**)it);
    }

    static VpxRefFrame RefFrame(VpxImage img)
    {
        // The first field of the struct is the frame type; the image struct is then copied by
        // value, so its plane pointers still point into the caller's pixels.
        var rf = new VpxRefFrame();
        *(VpxRefFrameType*)rf.__Instance = VpxRefFrameType.VP8_LAST_FRAME;
        ((VpxRefFrame.__Internal*)rf.__Instance)->img = *(VpxImage.__Internal*)img.__Instance;
        return rf;
    }

    [Fact]
    public void V1_OpensEncoderAndRefusesMistakes()
    {
        var ctx = Encoder(vp8cx.VpxCodecVp8Cx(), out var cfg);
        Assert.Equal(VPX_CODEC_OK, vpx_encoder.VpxCodecEncConfigSet(ctx, cfg));
        using var dsf = new VpxRational();
        *(long*)dsf.__Instance = 1L << 32 | 1;
        var multi = vpx_encoder.VpxCodecEncInitMultiVer(new VpxCodecCtx(), vp8cx.VpxCodecVp8Cx(), cfg, 1, 0, dsf, EncAbi);
        // Either result passes, since a libvpx build may lack multi-resolution encoding.
        Assert.True(multi is VPX_CODEC_OK or VPX_CODEC_INCAPABLE, multi.ToString());
        // Asking for zero encoders is rejected.
        Assert.Equal(VPX_CODEC_INVALID_PARAM, vpx_encoder.VpxCodecEncInitMultiVer(new VpxCodecCtx(), vp8cx.VpxCodecVp8Cx(), cfg, 0, 0, dsf, EncAbi));

        // Asking a decoder interface for encoder defaults is refused.
        Assert.Equal(VPX_CODEC_INCAPABLE, vpx_encoder.VpxCodecEncConfigDefault(vp8dx.VpxCodecVp8Dx(), cfg, 0));
        Assert.Equal(VPX_CODEC_ABI_MISMATCH, vpx_encoder.VpxCodecEncInitVer(new VpxCodecCtx(), vp8cx.VpxCodecVp8Cx(), cfg, 0, EncAbi + 1));
        ((VpxCodecEncCfg.__Internal*)cfg.__Instance)->g_w = 2 * W; // larger than at init
        Assert.Equal(VPX_CODEC_INVALID_PARAM, vpx_encoder.VpxCodecEncConfigSet(ctx, cfg));
        // Setting an encoder configuration on a decoder context is refused.
        Assert.Equal(VPX_CODEC_INCAPABLE, vpx_encoder.VpxCodecEncConfigSet(Decoder(vp8dx.VpxCodecVp8Dx()), cfg));
    }

    [Fact]
    public void V1_ConfigDefaultStaysInsideTheBindingsBlock()
    {
        // Only the first 384 bytes belong to the config; the 64 bytes after them are filled with
        // 0xAB so any write past that point shows up.
        var block = new byte[384 + 64];
        block.AsSpan(384).Fill(0xAB);
        fixed (byte* p = block)
            Assert.Equal(VPX_CODEC_OK, vpx_encoder.VpxCodecEncConfigDefault(vp8cx.VpxCodecVp9Cx(), VpxCodecEncCfg.__CreateInstance((IntPtr)p), 0));
        Assert.All(block.Skip(384), b => Assert.Equal(0xAB, b));
        // The default width lands in the block, proving the call wrote through the given pointer.
        fixed (byte* p = block) Assert.Equal(W, ((VpxCodecEncCfg.__Internal*)p)->g_w);
    }

    [Fact]
    public void V2_EncodesRealFramesAndFlushes()
    {
        var ctx = Encoder(vp8cx.VpxCodecVp8Cx(), out _);
        // No preview frame exists before any picture is encoded.
        Assert.Null(vpx_encoder.VpxCodecGetPreviewFrame(ctx));
        for (int n = 0; n < 4; n++)
        {
            // Arguments are pts n, duration 1, no flags and deadline 1.
            Assert.Equal(VPX_CODEC_OK, vpx_encoder.VpxCodecEncode(ctx, Picture(n, out var px), n, 1, 0, 1));
            GC.KeepAlive(px); // libvpx reads the pixels through the image until the call returns
            // A zero iterator starts the walk over this call's packets.
            IntPtr iter = 0;
            var pkt = Next(ctx, ref iter);
            Assert.Equal(VpxCodecCxPktKind.VPX_CODEC_CX_FRAME_PKT, pkt.Kind);
            Assert.Equal(n, pkt.Pts);
            // Bit 0 of the packet flags marks a keyframe, expected on the first frame only.
            Assert.Equal(n == 0, (pkt.Flags & 1) != 0);
            var b = pkt.Bytes;
            Assert.Equal((ulong)b.Length, pkt.Sz);
            Assert.Equal(n != 0, (b[0] & 1) != 0); // VP8 frame tag: 0 marks a keyframe
            if (n == 0) Assert.Equal(new byte[] { 0x9d, 0x01, 0x2a }, b[3..6]); // keyframe start code
            // Each frame gives exactly one packet.
            Assert.Null(Next(ctx, ref iter));
        }
        // A null image flushes the encoder.
        Assert.Equal(VPX_CODEC_OK, vpx_encoder.VpxCodecEncode(ctx, null, 4, 1, 0, 1));
        Assert.Equal(W, vpx_encoder.VpxCodecGetPreviewFrame(ctx).DW);
        Assert.Null(vpx_encoder.VpxCodecGetGlobalHeaders(ctx));
    }

    [Fact]
    public void V2_PacketsGoToTheCallersBufferAndVp9HoldsFramesUntilFlush()
    {
        var ctx = Encoder(vp8cx.VpxCodecVp8Cx(), out _);
        // 64 KiB of native memory that the encoder writes packets into instead of its own buffer.
        var mem = (IntPtr)NativeMemory.Alloc(1 << 16);
        using var buf = new VpxFixedBuf { Buf = mem, Sz = 1 << 16 };
        // Asks for 8 spare bytes before and 8 after each packet.
        Assert.Equal(VPX_CODEC_OK, vpx_encoder.VpxCodecSetCxDataBuf(ctx, buf, 8, 8));
        vpx_encoder.VpxCodecEncode(ctx, Picture(0, out var px), 0, 1, 0, 1);
        GC.KeepAlive(px);
        IntPtr iter = 0;
        var pkt = Next(ctx, ref iter);
        Assert.Equal(pkt.Bytes, new Span<byte>((void*)mem, (int)pkt.Sz).ToArray());
        Assert.Equal(0x9d, ((byte*)mem)[8 + 3]); // the frame sits after the 8 bytes asked before it
        // Freed only after the packet's bytes have been read.
        NativeMemory.Free((void*)mem);

        var vp9 = Encoder(vp8cx.VpxCodecVp9Cx(), out _); // VP9's default lag is 25 frames
        vpx_encoder.VpxCodecEncode(vp9, Picture(0, out px), 0, 1, 0, 1);
        GC.KeepAlive(px);
        iter = 0;
        // With the lag, one frame yields no packet until the flush.
        Assert.Null(Next(vp9, ref iter));
        Assert.Equal(VPX_CODEC_OK, vpx_encoder.VpxCodecEncode(vp9, null, 1, 1, 0, 1));
        iter = 0;
        pkt = Next(vp9, ref iter);
        Assert.Equal(1u, pkt.Flags & 1);
        Assert.Equal(2, pkt.Bytes[0] >> 6); // VP9 frame marker
    }

    [Fact]
    public void V3_ReferenceAndPostprocControls()
    {
        var ctx = Encoder(vp8cx.VpxCodecVp8Cx(), out _);
        // Sets the VP8 last-frame reference from picture 7.
        Assert.Equal(VPX_CODEC_OK, vp8.VpxCodecControlVP8SET_REFERENCE(ctx, 1, RefFrame(Picture(7, out var set))));
        // The copy target wraps picture 0's pixels, so COPY_REFERENCE writes straight into got.
        var copy = RefFrame(Picture(0, out var got));
        Assert.Equal(VPX_CODEC_OK, vp8.VpxCodecControlVP8COPY_REFERENCE(ctx, 2, copy));
        // got now holds the same bytes as set, proving the reference round-trips.
        Assert.Equal(set, got);
        Assert.Equal(VPX_CODEC_INVALID_PARAM, vp8.VpxCodecControlVP8COPY_REFERENCE(ctx, 2, null));

        var vp9 = Encoder(vp8cx.VpxCodecVp9Cx(), out _);
        vpx_encoder.VpxCodecEncode(vp9, Picture(0, out var px), 0, 1, 0, 1);
        GC.KeepAlive(px);
        // Flushing forces the held VP9 frame out, so a reference exists to read.
        vpx_encoder.VpxCodecEncode(vp9, null, 1, 1, 0, 1);
        using var r9 = new Vp9RefFrame();
        var f = (Vp9RefFrame.__Internal*)r9.__Instance;
        f->idx = 0;
        Assert.Equal(VPX_CODEC_OK, vp8.VpxCodecControlVP9GET_REFERENCE(vp9, 128, r9));
        // The returned reference image has the encoder's size.
        Assert.Equal((W, H), (f->img.d_w, f->img.d_h));
        Assert.Equal(VPX_CODEC_INVALID_PARAM, vp8.VpxCodecControlVP9GET_REFERENCE(vp9, 128, null));

        var dec = Decoder(vp8dx.VpxCodecVp8Dx());
        using var pp = new Vp8PostprocCfg();
        *(Vp8PostprocCfg.__Internal*)pp.__Instance = default;
        Assert.Equal(VPX_CODEC_OK, vp8.VpxCodecControlVP8SET_POSTPROC(dec, 3, pp));
        Assert.Equal(VPX_CODEC_INVALID_PARAM, vp8.VpxCodecControlVP8SET_POSTPROC(dec, 3, null));
    }

    [Fact]
    public void V4_DecoderInterfacesAndWritableDescriptors()
    {
        Assert.StartsWith("WebM Project VP8 Decoder", vp8dx.VpxCodecVp8Dx().Name);
        Assert.StartsWith("WebM Project VP9 Decoder", vp8dx.VpxCodecVp9Dx().Name);
        using var vp8Algo = vp8dx.VpxCodecVp8DxAlgo;
        using var vp9Algo = vp8dx.VpxCodecVp9DxAlgo;
        // The getter hands back a copy of the descriptor, not the library's own.
        Assert.NotEqual(vp8dx.VpxCodecVp8Dx().__Instance, vp8Algo.__Instance); // a copy
        Assert.Equal(vp8dx.VpxCodecVp8Dx().Name, vp8Algo.Name);
        Assert.Equal(1, vp9Algo.Caps & 1); // a decoder
        // The setter overwrites the library's descriptor, so the VP8 interface then reports the
        // VP9 name; finally restores it so later tests see VP8 again.
        vp8dx.VpxCodecVp8DxAlgo = vp9Algo;
        try { Assert.StartsWith("WebM Project VP9 Decoder", vp8dx.VpxCodecVp8Dx().Name); }
        finally { vp8dx.VpxCodecVp8DxAlgo = vp8Algo; }
        Assert.StartsWith("WebM Project VP8 Decoder", vp8dx.VpxCodecVp8Dx().Name);
        // A missing export resolves to IntPtr.Zero rather than throwing.
        Assert.Equal(IntPtr.Zero, CppSharp.SymbolResolver.ResolveSymbol("vpxmd", "no_such_symbol"));
    }

    [Fact]
    public void V5_DecoderControls()
    {
        var dec = Decoder(vp8dx.VpxCodecVp9Dx());
        using var decrypt = new VpxDecryptInit();
        *(VpxDecryptInit.__Internal*)decrypt.__Instance = default;
        Assert.Equal(VPX_CODEC_OK, vp8dx.VpxCodecControlVPXD_SET_DECRYPTOR(dec, 259, decrypt));
        Assert.Equal(VPX_CODEC_OK, vp8dx.VpxCodecControlVP9INVERT_TILE_DECODE_ORDER(dec, 264, 1));
        Assert.Equal(VPX_CODEC_OK, vp8dx.VpxCodecControlVP9DECODE_SVC_SPATIAL_LAYER(dec, 266, 0));
        // A negative spatial layer is rejected.
        Assert.Equal(VPX_CODEC_INVALID_PARAM, vp8dx.VpxCodecControlVP9DECODE_SVC_SPATIAL_LAYER(dec, 266, -1));
        Assert.Equal(VPX_CODEC_OK, vp8dx.VpxCodecControlVP9SET_SKIP_LOOP_FILTER(dec, 265, 1));
        Assert.Equal(VPX_CODEC_OK, vp8dx.VpxCodecControlVP9D_SET_ROW_MT(dec, 268, 1));
        Assert.Equal(VPX_CODEC_OK, vp8dx.VpxCodecControlVP9D_SET_LOOP_FILTER_OPT(dec, 269, 1));

        var vp8Dec = Decoder(vp8dx.VpxCodecVp8Dx());
        Assert.Equal(VPX_CODEC_OK, vp8dx.VpxCodecControlVP8D_SET_DECRYPTOR(vp8Dec, 259, decrypt));
        // A VP9-only control on a VP8 decoder is refused, while control id 0 is rejected as an
        // invalid parameter.
        Assert.Equal(VPX_CODEC_INCAPABLE, vp8dx.VpxCodecControlVP9D_SET_ROW_MT(vp8Dec, 268, 1));
        Assert.Equal(VPX_CODEC_INVALID_PARAM, vp8dx.VpxCodecControlVP9D_SET_ROW_MT(vp8Dec, 0, 1));
        Assert.Equal(VPX_CODEC_ABI_MISMATCH, vpx_decoder.VpxCodecDecInitVer(new VpxCodecCtx(), vp8dx.VpxCodecVp9Dx(), IntPtr.Zero, 0, DecAbi + 1));
    }

    [Fact]
    public void EveryImportedEntryPointHasCode()
    {
        var lib = NativeLibrary.Load("vpxmd", typeof(VpxCodecCtx).Assembly, null);
        // Collects the EntryPoint of every static method, public or not, carrying a DllImport
        // attribute in the binding assembly.
        var names = typeof(VpxCodecCtx).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            .Select(m => m.GetCustomAttribute<DllImportAttribute>()?.EntryPoint).Where(n => n != null).ToList();
        Assert.Equal(40, names.Count); // 36 first-commit imports and 4 added
        // Each entry point must resolve as an export of the loaded library; the failing name is
        // the assertion message.
        Assert.All(names, n => Assert.True(NativeLibrary.TryGetExport(lib, n, out _), n));
    }
}
