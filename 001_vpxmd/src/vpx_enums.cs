/*
 * The libvpx enumerations the binding's structs and calls use, with libvpx 1.12's values
 * (vpx_codec.h, vpx_encoder.h, vpx_image.h, vp8.h).
 */
namespace vpxmd
{
    /// <summary>vpx_codec_err_t: the result of every codec call.</summary>
    public enum VpxCodecErrT
    {
        VPX_CODEC_OK = 0,
        VPX_CODEC_ERROR = 1,
        VPX_CODEC_MEM_ERROR = 2,
        VPX_CODEC_ABI_MISMATCH = 3,
        VPX_CODEC_INCAPABLE = 4,
        VPX_CODEC_UNSUP_BITSTREAM = 5,
        VPX_CODEC_UNSUP_FEATURE = 6,
        VPX_CODEC_CORRUPT_FRAME = 7,
        VPX_CODEC_INVALID_PARAM = 8,
        VPX_CODEC_LIST_END = 9
    }

    /// <summary>vpx_bit_depth_t: bits per sample.</summary>
    public enum VpxBitDepth
    {
        VPX_BITS_8 = 8,
        VPX_BITS_10 = 10,
        VPX_BITS_12 = 12
    }

    /// <summary>vpx_enc_pass: which pass of a multi-pass encode.</summary>
    public enum VpxEncPass
    {
        VPX_RC_ONE_PASS = 0,
        VPX_RC_FIRST_PASS = 1,
        VPX_RC_LAST_PASS = 2
    }

    /// <summary>vpx_rc_mode: rate control mode.</summary>
    public enum VpxRcMode
    {
        VPX_VBR = 0,
        VPX_CBR = 1,
        VPX_CQ = 2,
        VPX_Q = 3
    }

    /// <summary>vpx_kf_mode: keyframe placement (VPX_KF_FIXED is a deprecated alias of disabled).</summary>
    public enum VpxKfMode
    {
        VPX_KF_FIXED = 0,
        VPX_KF_AUTO = 1,
        VPX_KF_DISABLED = 0
    }

    /// <summary>vpx_ref_frame_type: the VP8 reference buffers, as flags.</summary>
    public enum VpxRefFrameType
    {
        VP8_LAST_FRAME = 1,
        VP8_GOLD_FRAME = 2,
        VP8_ALTR_FRAME = 4
    }

    /// <summary>vpx_img_fmt: pixel layout of a VpxImage.</summary>
    public enum VpxImgFmt
    {
        VPX_IMG_FMT_NONE = 0,
        VPX_IMG_FMT_YV12 = 0x301,
        VPX_IMG_FMT_I420 = 0x102,
        VPX_IMG_FMT_I422 = 0x105,
        VPX_IMG_FMT_I444 = 0x106,
        VPX_IMG_FMT_I440 = 0x107,
        VPX_IMG_FMT_NV12 = 0x109,
        VPX_IMG_FMT_I42016 = 0x902,
        VPX_IMG_FMT_I42216 = 0x905,
        VPX_IMG_FMT_I44416 = 0x906,
        VPX_IMG_FMT_I44016 = 0x907
    }

    /// <summary>vpx_codec_cx_pkt_kind: what an encoder output packet holds.</summary>
    public enum VpxCodecCxPktKind
    {
        VPX_CODEC_CX_FRAME_PKT = 0,
        VPX_CODEC_STATS_PKT = 1,
        VPX_CODEC_FPMB_STATS_PKT = 2,
        VPX_CODEC_PSNR_PKT = 3,
        VPX_CODEC_CUSTOM_PKT = 256
    }
}
