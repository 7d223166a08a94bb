/*
 * Example for vpxmd: opens VP8 and VP9 encoders on libvpx's defaults (320x240, timebase 1/30),
 * encodes a moving gradient it draws, drains the packets, tries the reference and
 * post-processing controls, reads the decoder interface descriptors and runs the decoder controls.
 */
using System;
using vpxmd;

unsafe
{
    const int EncAbi = 25, DecAbi = 12; // VPX_ENCODER_ABI_VERSION, VPX_DECODER_ABI_VERSION of libvpx 1.12
    const uint W = 320, H = 240;
    // Holds one 320x240 I420 picture of 115200 bytes: 76800 bytes of luma, then U and V at 19200
    // bytes each. It is pinned, so the pixel address that VpxImgWrap records stays valid for the
    // whole run.
    var frame = GC.AllocateArray<byte>((int)(W * H * 3 / 2), pinned: true);
    fixed (byte* pixels = frame)
    {
        // V1: open an encoder.
        var cfg = new VpxCodecEncCfg();
        Console.WriteLine($"V1 config default (VP8): {vpx_encoder.VpxCodecEncConfigDefault(vp8cx.VpxCodecVp8Cx(), cfg, 0)}");
        Console.WriteLine($"V1 config default (VP8 decoder): {vpx_encoder.VpxCodecEncConfigDefault(vp8dx.VpxCodecVp8Dx(), cfg, 0)}");
        var enc = new VpxCodecCtx();
        Console.WriteLine($"V1 init, ABI 26: {vpx_encoder.VpxCodecEncInitVer(enc, vp8cx.VpxCodecVp8Cx(), cfg, 0, EncAbi + 1)}");
        Console.WriteLine($"V1 init: {vpx_encoder.VpxCodecEncInitVer(enc, vp8cx.VpxCodecVp8Cx(), cfg, 0, EncAbi)}");
        Console.WriteLine($"V1 config set: {vpx_encoder.VpxCodecEncConfigSet(enc, cfg)}");
        using (var dsf = new VpxRational())
        {
            *(long*)dsf.__Instance = 1L << 32 | 1; // num 1, den 1
            Console.WriteLine($"V1 multi init (1 encoder): {vpx_encoder.VpxCodecEncInitMultiVer(new VpxCodecCtx(), vp8cx.VpxCodecVp8Cx(), cfg, 1, 0, dsf, EncAbi)}");
        }

        // V2: encode and drain, into a buffer of the caller's.
        var img = vpx_image.VpxImgWrap(new VpxImage(), VpxImgFmt.VPX_IMG_FMT_I420, W, H, 1, pixels);
        // Hands the encoder a 1 MiB native output buffer. The memory comes from NativeMemory and
        // is outside the garbage collector.
        var outBuf = new VpxFixedBuf { Buf = (IntPtr)NativeMemoryAlloc(1 << 20), Sz = 1 << 20 };
        Console.WriteLine($"V2 set cx data buf: {vpx_encoder.VpxCodecSetCxDataBuf(enc, outBuf, 0, 0)}");
        // Runs n = 0 to 5: five real frames with pts n and duration 1, then a sixth call with a
        // null image.
        for (int n = 0; n <= 5; n++)
        {
            Draw(frame, W, H, n);
            var r = vpx_encoder.VpxCodecEncode(enc, n < 5 ? img : null, n, 1, 0, 1); // the last call flushes
            if (n == 5) Console.WriteLine($"V2 flush: {r}");
            // The iterator is reset before each drain, because VpxCodecGetCxData walks the packets
            // of the latest encode call through it until it returns null.
            void* iter = null;
            for (VpxCodecCxPkt pkt; (pkt = vpx_encoder.VpxCodecGetCxData(enc, &iter)) != null;)
                Console.WriteLine($"V2 {(n < 5 ? "frame" : "flush")} {n}: {r}, packet pts {pkt.Pts}, {pkt.Sz} bytes, keyframe {(pkt.Flags & 1) != 0}");
        }
        // The preview can be null, and then the null-conditionals print just "x".
        var preview = vpx_encoder.VpxCodecGetPreviewFrame(enc);
        Console.WriteLine($"V2 preview frame: {preview?.DW}x{preview?.DH}");
        Console.WriteLine($"V2 global headers: {(vpx_encoder.VpxCodecGetGlobalHeaders(enc) == null ? "none" : "some")}");

        // V3: set the VP8 encoder's last frame to a picture, copy it back, ask a VP9 encoder for a reference.
        Draw(frame, W, H, 42);
        // VpxRefFrame holds the frame type at offset 0 and an embedded image descriptor at 8.
        // Copying img's 136 bytes there points the reference at frame's pixels, which Draw(42)
        // just rewrote.
        var setRef = new VpxRefFrame();
        *(VpxRefFrameType*)setRef.__Instance = VpxRefFrameType.VP8_LAST_FRAME;
        *(VpxImage.__Internal*)(setRef.__Instance + 8) = *(VpxImage.__Internal*)img.__Instance;
        Console.WriteLine($"V3 VP8_SET_REFERENCE: {vp8.VpxCodecControlVP8SET_REFERENCE(enc, 1, setRef)}");
        var copy = GC.AllocateArray<byte>(frame.Length, pinned: true);
        fixed (byte* copyPixels = copy)
        {
            // This target image wraps the separate copy buffer, so SequenceEqual compares the
            // picture the encoder hands back against the one set above.
            var getRef = new VpxRefFrame();
            *(VpxRefFrameType*)getRef.__Instance = VpxRefFrameType.VP8_LAST_FRAME;
            *(VpxImage.__Internal*)(getRef.__Instance + 8) = *(VpxImage.__Internal*)vpx_image.VpxImgWrap(new VpxImage(), VpxImgFmt.VPX_IMG_FMT_I420, W, H, 1, copyPixels).__Instance;
            Console.WriteLine($"V3 VP8_COPY_REFERENCE: {vp8.VpxCodecControlVP8COPY_REFERENCE(enc, 2, getRef)}, same picture: {copy.AsSpan().SequenceEqual(frame)}");
        }
        var enc9 = new VpxCodecCtx();
        // Reuses cfg, overwriting the VP8 defaults with VP9's.
        vpx_encoder.VpxCodecEncConfigDefault(vp8cx.VpxCodecVp9Cx(), cfg, 0);
        vpx_encoder.VpxCodecEncInitVer(enc9, vp8cx.VpxCodecVp9Cx(), cfg, 0, EncAbi);
        vpx_encoder.VpxCodecEncode(enc9, img, 0, 1, 0, 1);
        void* iter9 = null;
        // Prints 0 when no packet is ready yet, through the null-conditional and ??.
        Console.WriteLine($"V2 VP9 (lag 25) packets before flush: {vpx_encoder.VpxCodecGetCxData(enc9, &iter9)?.Sz ?? 0} bytes");
        vpx_encoder.VpxCodecEncode(enc9, null, 1, 1, 0, 1);
        iter9 = null;
        var pkt9 = vpx_encoder.VpxCodecGetCxData(enc9, &iter9);
        Console.WriteLine($"V2 VP9 after flush: {pkt9.Sz} bytes, keyframe {(pkt9.Flags & 1) != 0}");
        var ref9 = new Vp9RefFrame();
        *(int*)ref9.__Instance = 0;
        var r9 = vp8.VpxCodecControlVP9GET_REFERENCE(enc9, 128, ref9);
        // Reads the embedded image's d_w and d_h: the image starts at 8, so 8+24 and 8+28 are
        // offsets 32 and 36.
        Console.WriteLine($"V3 VP9_GET_REFERENCE: {r9}, {*(uint*)(ref9.__Instance + 8 + 24)}x{*(uint*)(ref9.__Instance + 8 + 28)}");
        var dec8 = new VpxCodecCtx();
        vpx_decoder.VpxCodecDecInitVer(dec8, vp8dx.VpxCodecVp8Dx(), IntPtr.Zero, 0, DecAbi);
        var pp = new Vp8PostprocCfg();
        *(Vp8PostprocCfg.__Internal*)pp.__Instance = default;
        Console.WriteLine($"V3 VP8_SET_POSTPROC: {vp8.VpxCodecControlVP8SET_POSTPROC(dec8, 3, pp)}");

        // V4: decoder interfaces and their descriptors.
        Console.WriteLine($"V4 {vp8dx.VpxCodecVp8Dx().Name} / {vp8dx.VpxCodecVp9Dx().Name}");
        // VpxCodecVp8DxAlgo returns an owned copy, so the using blocks free both copies at the
        // end.
        using (var algo8 = vp8dx.VpxCodecVp8DxAlgo)
        using (var algo9 = vp8dx.VpxCodecVp9DxAlgo)
        {
            Console.WriteLine($"V4 vpx_codec_vp8_dx_algo: {algo8.Name}, ABI {algo8.AbiVersion}, caps 0x{algo8.Caps:x}");
            Console.WriteLine($"V4 vpx_codec_vp9_dx_algo: {algo9.Name}, ABI {algo9.AbiVersion}, caps 0x{algo9.Caps:x}");
            vp8dx.VpxCodecVp8DxAlgo = algo8; // written back unchanged
        }

        // V5: decoder controls on an initialised VP9 decoder (ids from vp8dx.h).
        var dec9 = new VpxCodecCtx();
        Console.WriteLine($"V5 VP9 decoder init: {vpx_decoder.VpxCodecDecInitVer(dec9, vp8dx.VpxCodecVp9Dx(), IntPtr.Zero, 0, DecAbi)}");
        var decrypt = new VpxDecryptInit();
        *(VpxDecryptInit.__Internal*)decrypt.__Instance = default;
        // The decryptor settings are all zero, as written on the line before.
        Console.WriteLine($"V5 VPXD_SET_DECRYPTOR: {vp8dx.VpxCodecControlVPXD_SET_DECRYPTOR(dec9, 259, decrypt)}");
        Console.WriteLine($"V5 VP8D_SET_DECRYPTOR (VP8 decoder): {vp8dx.VpxCodecControlVP8D_SET_DECRYPTOR(dec8, 259, decrypt)}");
        Console.WriteLine($"V5 VP9_INVERT_TILE_DECODE_ORDER: {vp8dx.VpxCodecControlVP9INVERT_TILE_DECODE_ORDER(dec9, 264, 1)}");
        Console.WriteLine($"V5 VP9_DECODE_SVC_SPATIAL_LAYER: {vp8dx.VpxCodecControlVP9DECODE_SVC_SPATIAL_LAYER(dec9, 266, 0)}");
        Console.WriteLine($"V5 VP9_SET_SKIP_LOOP_FILTER: {vp8dx.VpxCodecControlVP9SET_SKIP_LOOP_FILTER(dec9, 265, 1)}");
        Console.WriteLine($"V5 VP9D_SET_ROW_MT: {vp8dx.VpxCodecControlVP9D_SET_ROW_MT(dec9, 268, 1)}");
        Console.WriteLine($"V5 VP9D_SET_LOOP_FILTER_OPT: {vp8dx.VpxCodecControlVP9D_SET_LOOP_FILTER_OPT(dec9, 269, 1)}");
    }
}

// An I420 picture: a luma gradient that moves with n, flat chroma.
static void Draw(byte[] f, uint w, uint h, int n)
{
    // Each luma byte is x + y + 4n truncated to 8 bits. For example, x=300, y=200, n=2 gives 508,
    // stored as 252.
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            f[y * w + x] = (byte)(x + y + 4 * n);
    // Sets both chroma planes to 128: w*h/2 = 38400 bytes starting right after the 76800 luma
    // bytes.
    Array.Fill(f, (byte)128, (int)(w * h), (int)(w * h / 2));
}

// NativeMemory.Alloc throws OutOfMemoryException on failure, so the pointer is never null.
static unsafe void* NativeMemoryAlloc(int n) => System.Runtime.InteropServices.NativeMemory.Alloc((nuint)n);
