/*
 * The encoder side of the codec entry points: the VP8 and VP9 encoder interfaces (vp8cx.h) to pass
 * to vpx_encoder, and the decoder init (vpx_decoder.h) that opens a context on a vp8dx interface.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// Static entry to the encoder interfaces.
    /// </summary>
    public unsafe class vp8cx
    {
        /// <summary>The VP8 encoder interface (borrowed; it lives in the library).</summary>
        public static global::vpxmd.VpxCodecIface VpxCodecVp8Cx() => Wrap(__Internal.VpxCodecVp8Cx());

        /// <summary>The VP9 encoder interface (borrowed; it lives in the library).</summary>
        public static global::vpxmd.VpxCodecIface VpxCodecVp9Cx() => Wrap(__Internal.VpxCodecVp9Cx());

        private static global::vpxmd.VpxCodecIface Wrap(global::System.IntPtr __ret)
        {
            if (__ret == IntPtr.Zero) return null;
            if (global::vpxmd.VpxCodecIface.NativeToManagedMap.ContainsKey(__ret))
                return (global::vpxmd.VpxCodecIface) global::vpxmd.VpxCodecIface.NativeToManagedMap[__ret];
            return global::vpxmd.VpxCodecIface.__CreateInstance(__ret);
        }

        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_vp8_cx")]
            internal static extern global::System.IntPtr VpxCodecVp8Cx();

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_vp9_cx")]
            internal static extern global::System.IntPtr VpxCodecVp9Cx();
        }
    }

    /// <summary>
    /// Static entry to the decoder calls of vpx_decoder.h.
    /// </summary>
    public unsafe class vpx_decoder
    {
        /// <summary>
        /// Opens a decoder on ctx. cfg is the address of a vpx_codec_dec_cfg_t (threads, w, h) or
        /// IntPtr.Zero for the defaults; ver is VPX_DECODER_ABI_VERSION and is forwarded unchanged,
        /// so a mismatch answers VPX_CODEC_ABI_MISMATCH.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecDecInitVer(global::vpxmd.VpxCodecCtx ctx,
            global::vpxmd.VpxCodecIface iface, global::System.IntPtr cfg, int flags, int ver)
        {
            global::System.IntPtr __arg0 = ctx is null ? global::System.IntPtr.Zero : ctx.__Instance;
            global::System.IntPtr __arg1 = iface is null ? global::System.IntPtr.Zero : iface.__Instance;
            return __Internal.VpxCodecDecInitVer(__arg0, __arg1, cfg, flags, ver);
        }

        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_dec_init_ver")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecDecInitVer(global::System.IntPtr ctx,
                global::System.IntPtr iface, global::System.IntPtr cfg, int flags, int ver);
        }
    }
}
