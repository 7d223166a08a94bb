/*
 * Exposes the native encoder entry points as static methods. Each one unwraps managed wrappers
 * into raw addresses and forwards them to the P/Invoke declarations in the nested __Internal
 * struct. A typical session fills a VpxCodecEncCfg with VpxCodecEncConfigDefault and opens a
 * VpxCodecCtx with VpxCodecEncInitVer. It then alternates VpxCodecEncode with draining packets
 * through VpxCodecGetCxData. Error codes come back unchanged as VpxCodecErrT, and nothing here
 * throws on failure.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;
    
    public unsafe class vpx_encoder
    {
        /// <summary>
        /// ver is forwarded unchanged; the library compares it with the interface version it was
        /// built with and rejects the call on a mismatch.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecEncInitVer(global::vpxmd.VpxCodecCtx ctx,
            global::vpxmd.VpxCodecIface iface, global::vpxmd.VpxCodecEncCfg cfg, int flags, int ver)
        {
            // A null wrapper becomes IntPtr.Zero rather than throwing, so the native side decides
            // how to report a missing context, interface or configuration.
            global::System.IntPtr __arg0 = ctx is null ? global::System.IntPtr.Zero : ctx.__Instance;
            global::System.IntPtr __arg1 = iface is null ? global::System.IntPtr.Zero : iface.__Instance;
            global::System.IntPtr __arg2 = cfg is null ? global::System.IntPtr.Zero : cfg.__Instance;
            var __ret = __Internal.VpxCodecEncInitVer(__arg0, __arg1, __arg2, flags, ver);
            return __ret;
        }
        
        public static global::vpxmd.VpxCodecErrT VpxCodecEncInitMultiVer(global::vpxmd.VpxCodecCtx ctx,
            global::vpxmd.VpxCodecIface iface, global::vpxmd.VpxCodecEncCfg cfg, int num_enc, int flags,
            global::vpxmd.VpxRational dsf, int ver)
        {
            global::System.IntPtr __arg0 = ctx is null ? global::System.IntPtr.Zero : ctx.__Instance;
            global::System.IntPtr __arg1 = iface is null ? global::System.IntPtr.Zero : iface.__Instance;
            global::System.IntPtr __arg2 = cfg is null ? global::System.IntPtr.Zero : cfg.__Instance;
            // The rational is passed as the address of its 8-byte block, so it must not be
            // disposed before the call returns.
            global::System.IntPtr __arg5 = dsf is null ? global::System.IntPtr.Zero : dsf.__Instance;
            var __ret = __Internal.VpxCodecEncInitMultiVer(__arg0, __arg1, __arg2, num_enc, flags, __arg5, ver);
            return __ret;
        }
        
        /// <summary>
        /// Writes the defaults for the given usage into cfg's block, which must be a full 384-byte
        /// block. Run it before the configuration is changed or passed to an init call.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecEncConfigDefault(global::vpxmd.VpxCodecIface iface,
            global::vpxmd.VpxCodecEncCfg cfg, uint usage)
        {
            global::System.IntPtr __arg0 = iface is null ? global::System.IntPtr.Zero : iface.__Instance;
            global::System.IntPtr __arg1 = cfg is null ? global::System.IntPtr.Zero : cfg.__Instance;
            var __ret = __Internal.VpxCodecEncConfigDefault(__arg0, __arg1, usage);
            return __ret;
        }
        
        /// <summary>
        /// Applies a changed configuration to an encoder already opened through one of the init
        /// calls.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecEncConfigSet(global::vpxmd.VpxCodecCtx ctx,
            global::vpxmd.VpxCodecEncCfg cfg)
        {
            global::System.IntPtr __arg0 = ctx is null ? global::System.IntPtr.Zero : ctx.__Instance;
            global::System.IntPtr __arg1 = cfg is null ? global::System.IntPtr.Zero : cfg.__Instance;
            var __ret = __Internal.VpxCodecEncConfigSet(__arg0, __arg1);
            return __ret;
        }
        
        public static global::vpxmd.VpxFixedBuf VpxCodecGetGlobalHeaders(global::vpxmd.VpxCodecCtx ctx)
        {
            global::System.IntPtr __arg0 = ctx is null ? global::System.IntPtr.Zero : ctx.__Instance;
            var __ret = __Internal.VpxCodecGetGlobalHeaders(__arg0);
            global::vpxmd.VpxFixedBuf __result0;
            // A null address gives null, and a registered address returns the wrapper already
            // mapped to it. Any other address gets a new wrapper, so repeated calls can return
            // distinct objects for one unregistered address.
            if (__ret == IntPtr.Zero) __result0 = null;
            else if (global::vpxmd.VpxFixedBuf.NativeToManagedMap.ContainsKey(__ret))
                __result0 = (global::vpxmd.VpxFixedBuf) global::vpxmd.VpxFixedBuf.NativeToManagedMap[__ret];
            else __result0 = global::vpxmd.VpxFixedBuf.__CreateInstance(__ret);
            return __result0;
        }
        
        /// <summary>
        /// pts and duration count units of the configuration's g_timebase; with a timebase of 1/30,
        /// frame 90 has pts 90 and duration 1. A null img sends no frame, which the library treats
        /// as a request to flush frames still held back.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecEncode(global::vpxmd.VpxCodecCtx ctx,
            global::vpxmd.VpxImage img, long pts, uint duration, int flags, uint deadline)
        {
            global::System.IntPtr __arg0 = ctx is null ? global::System.IntPtr.Zero : ctx.__Instance;
            global::System.IntPtr __arg1 = img is null ? global::System.IntPtr.Zero : img.__Instance;
            var __ret = __Internal.VpxCodecEncode(__arg0, __arg1, pts, duration, flags, deadline);
            return __ret;
        }
        
        /// <summary>
        /// Hands the library a caller-supplied output buffer, with pad_before and pad_after bytes
        /// reserved around each packet. The buffer must stay allocated while the encoder writes
        /// into it.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecSetCxDataBuf(global::vpxmd.VpxCodecCtx ctx,
            global::vpxmd.VpxFixedBuf buf, uint pad_before, uint pad_after)
        {
            global::System.IntPtr __arg0 = ctx is null ? global::System.IntPtr.Zero : ctx.__Instance;
            global::System.IntPtr __arg1 = buf is null ? global::System.IntPtr.Zero : buf.__Instance;
            var __ret = __Internal.VpxCodecSetCxDataBuf(__arg0, __arg1, pad_before, pad_after);
            return __ret;
        }
        
        /// <summary>
        /// iter is the library's cursor. Start with a null void* and pass its address on each call;
        /// every call returns the next packet from the last encode, and null when none are left.
        /// </summary>
        public static global::vpxmd.VpxCodecCxPkt VpxCodecGetCxData(global::vpxmd.VpxCodecCtx ctx, void** iter)
        {
            global::System.IntPtr __arg0 = ctx is null ? global::System.IntPtr.Zero : ctx.__Instance;
            var __ret = __Internal.VpxCodecGetCxData(__arg0, iter);
            global::vpxmd.VpxCodecCxPkt __result0;
            if (__ret == IntPtr.Zero) __result0 = null;
            else if (global::vpxmd.VpxCodecCxPkt.NativeToManagedMap.ContainsKey(__ret))
                __result0 = (global::vpxmd.VpxCodecCxPkt) global::vpxmd.VpxCodecCxPkt.NativeToManagedMap[__ret];
            else __result0 = global::vpxmd.VpxCodecCxPkt.__CreateInstance(__ret);
            return __result0;
        }
        
        /// <summary>
        /// Returns null when the library has no preview frame to give.
        /// </summary>
        public static global::vpxmd.VpxImage VpxCodecGetPreviewFrame(global::vpxmd.VpxCodecCtx ctx)
        {
            global::System.IntPtr __arg0 = ctx is null ? global::System.IntPtr.Zero : ctx.__Instance;
            var __ret = __Internal.VpxCodecGetPreviewFrame(__arg0);
            global::vpxmd.VpxImage __result0;
            if (__ret == IntPtr.Zero) __result0 = null;
            else if (global::vpxmd.VpxImage.NativeToManagedMap.ContainsKey(__ret))
                __result0 = (global::vpxmd.VpxImage) global::vpxmd.VpxImage.NativeToManagedMap[__ret];
            else __result0 = global::vpxmd.VpxImage.__CreateInstance(__ret);
            return __result0;
        }
        
        /// <summary>
        /// Raw P/Invoke declarations against the vpxmd library using the C calling convention;
        /// SuppressUnmanagedCodeSecurity skips the per-call security stack walk. EntryPoint names
        /// bind the native functions, so renaming a managed method does not change which export it
        /// calls.
        /// </summary>
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_enc_init_ver")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecEncInitVer(global::System.IntPtr ctx,
                global::System.IntPtr iface, global::System.IntPtr cfg, int flags, int ver);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_enc_init_multi_ver")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecEncInitMultiVer(global::System.IntPtr ctx,
                global::System.IntPtr iface, global::System.IntPtr cfg, int num_enc, int flags,
                global::System.IntPtr dsf, int ver);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_enc_config_default")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecEncConfigDefault(global::System.IntPtr iface,
                global::System.IntPtr cfg, uint usage);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_enc_config_set")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecEncConfigSet(global::System.IntPtr ctx,
                global::System.IntPtr cfg);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_get_global_headers")]
            internal static extern global::System.IntPtr VpxCodecGetGlobalHeaders(global::System.IntPtr ctx);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_encode")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecEncode(global::System.IntPtr ctx,
                global::System.IntPtr img, long pts, uint duration, int flags, uint deadline);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_set_cx_data_buf")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecSetCxDataBuf(global::System.IntPtr ctx,
                global::System.IntPtr buf, uint pad_before, uint pad_after);

            /// <summary>
            /// iter goes through as a raw pointer to the caller's cursor, which the native side
            /// reads and advances.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_get_cx_data")]
            internal static extern global::System.IntPtr VpxCodecGetCxData(global::System.IntPtr ctx, void** iter);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_get_preview_frame")]
            internal static extern global::System.IntPtr VpxCodecGetPreviewFrame(global::System.IntPtr ctx);
        }
    }
}
