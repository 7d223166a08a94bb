/*
 * Mirrors the encoder's 384-byte configuration block field for field at fixed offsets. It uses the
 * same owned-or-borrowed lifetime scheme as VpxRational: an owning instance allocates the block,
 * registers it in NativeToManagedMap and frees it in Dispose. The block is handed by address to
 * vpx_encoder. VpxCodecEncConfigDefault fills it for an interface, and VpxCodecEncInitVer or
 * VpxCodecEncConfigSet then read it. A freshly allocated block therefore has to go through the
 * default call first.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Security;
    
    public unsafe class VpxCodecEncCfg : IDisposable
    {
        /// <summary>
        /// Offsets must match the native layout exactly; moving a field or changing Size shifts
        /// everything the library reads after it.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 384)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal uint g_usage;
            
            [FieldOffset(4)]
            internal uint g_threads;
            
            [FieldOffset(8)]
            internal uint g_profile;
            
            [FieldOffset(12)]
            internal uint g_w;
            
            [FieldOffset(16)]
            internal uint g_h;
            
            [FieldOffset(20)]
            internal global::vpxmd.VpxBitDepth g_bit_depth;
            
            [FieldOffset(24)]
            internal uint g_input_bit_depth;
            
            /// <summary>
            /// The nested rational takes 8 bytes, 28 to 35, which is why g_error_resilient starts
            /// at 36.
            /// </summary>
            [FieldOffset(28)]
            internal global::vpxmd.VpxRational.__Internal g_timebase;
            
            [FieldOffset(36)]
            internal uint g_error_resilient;
            
            [FieldOffset(40)]
            internal global::vpxmd.VpxEncPass g_pass;
            
            [FieldOffset(44)]
            internal uint g_lag_in_frames;
            
            [FieldOffset(48)]
            internal uint rc_dropframe_thresh;
            
            [FieldOffset(52)]
            internal uint rc_resize_allowed;
            
            [FieldOffset(56)]
            internal uint rc_scaled_width;
            
            [FieldOffset(60)]
            internal uint rc_scaled_height;
            
            [FieldOffset(64)]
            internal uint rc_resize_up_thresh;
            
            [FieldOffset(68)]
            internal uint rc_resize_down_thresh;
            
            [FieldOffset(72)]
            internal global::vpxmd.VpxRcMode rc_end_usage;
            
            /// <summary>
            /// Offsets 76 to 79 belong to no field. This fixed buffer begins at 80 and spans 16
            /// bytes, so the next one starts at 96 and rc_target_bitrate at 112.
            /// </summary>
            [FieldOffset(80)]
            internal global::vpxmd.VpxFixedBuf.__Internal rc_twopass_stats_in;
            
            [FieldOffset(96)]
            internal global::vpxmd.VpxFixedBuf.__Internal rc_firstpass_mb_stats_in;
            
            [FieldOffset(112)]
            internal uint rc_target_bitrate;
            
            [FieldOffset(116)]
            internal uint rc_min_quantizer;
            
            [FieldOffset(120)]
            internal uint rc_max_quantizer;
            
            [FieldOffset(124)]
            internal uint rc_undershoot_pct;
            
            [FieldOffset(128)]
            internal uint rc_overshoot_pct;
            
            [FieldOffset(132)]
            internal uint rc_buf_sz;
            
            [FieldOffset(136)]
            internal uint rc_buf_initial_sz;
            
            [FieldOffset(140)]
            internal uint rc_buf_optimal_sz;
            
            [FieldOffset(144)]
            internal uint rc_2pass_vbr_bias_pct;
            
            [FieldOffset(148)]
            internal uint rc_2pass_vbr_minsection_pct;
            
            [FieldOffset(152)]
            internal uint rc_2pass_vbr_maxsection_pct;
            
            [FieldOffset(156)]
            internal uint rc_2pass_vbr_corpus_complexity;
            
            [FieldOffset(160)]
            internal global::vpxmd.VpxKfMode kf_mode;
            
            [FieldOffset(164)]
            internal uint kf_min_dist;
            
            [FieldOffset(168)]
            internal uint kf_max_dist;
            
            [FieldOffset(172)]
            internal uint ss_number_layers;
            
            /// <summary>
            /// Each five-element array of 4-byte values spans 20 bytes. 176 plus 20 gives 196 for
            /// ss_target_bitrate, and 196 plus 20 gives 216 for ts_number_layers.
            /// </summary>
            [FieldOffset(176)]
            internal fixed int ss_enable_auto_alt_ref[5];
            
            [FieldOffset(196)]
            internal fixed uint ss_target_bitrate[5];
            
            [FieldOffset(216)]
            internal uint ts_number_layers;
            
            [FieldOffset(220)]
            internal fixed uint ts_target_bitrate[5];
            
            [FieldOffset(240)]
            internal fixed uint ts_rate_decimator[5];
            
            [FieldOffset(260)]
            internal uint ts_periodicity;
            
            /// <summary>
            /// Sixteen entries take 64 bytes, 264 to 327, so layer_target_bitrate begins at 328.
            /// </summary>
            [FieldOffset(264)]
            internal fixed uint ts_layer_id[16];
            
            /// <summary>
            /// Twelve entries take 48 bytes, 328 to 375. temporal_layering_mode then fills 376 to
            /// 379, and the last 4 bytes up to the declared 384 belong to no field.
            /// </summary>
            [FieldOffset(328)]
            internal fixed uint layer_target_bitrate[12];
            
            [FieldOffset(376)]
            internal int temporal_layering_mode;
            
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0vpx_codec_enc_cfg@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }
        
        public global::System.IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Maps a native address back to its wrapper; only the owning constructors fill it.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecEncCfg> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecEncCfg>();

        internal static VpxCodecEncCfg __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new VpxCodecEncCfg(native.ToPointer(), skipVTables);
        }

        internal static VpxCodecEncCfg __CreateInstance(VpxCodecEncCfg.__Internal native, bool skipVTables = false)
        {
            return new VpxCodecEncCfg(native, skipVTables);
        }
        
        /// <summary>
        /// Allocates exactly sizeof(__Internal), 384 bytes, and copies the whole struct into it.
        /// </summary>
        private static void* __CopyValue(VpxCodecEncCfg.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(VpxCodecEncCfg.__Internal));
            *(VpxCodecEncCfg.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        private VpxCodecEncCfg(VpxCodecEncCfg.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Wraps memory owned elsewhere without registering it. __ownsNativeInstance stays false,
        /// so Dispose never frees the block, and its owner must keep it alive while this wrapper is
        /// used.
        /// </summary>
        protected VpxCodecEncCfg(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
        
        public VpxCodecEncCfg()
        {
            // The new block is not zeroed, so its fields hold arbitrary bytes until
            // VpxCodecEncConfigDefault or a copy fills them.
            __Instance = Marshal.AllocHGlobal(sizeof(VpxCodecEncCfg.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Copies all 384 bytes from the source block into a new owned block. The source's
        /// __Instance is read directly, so the source must not have been disposed.
        /// </summary>
        public VpxCodecEncCfg(VpxCodecEncCfg _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(VpxCodecEncCfg.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((VpxCodecEncCfg.__Internal*) __Instance) = *((VpxCodecEncCfg.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        public virtual void Dispose(bool disposing)
        {
            // Repeated calls stop here once __Instance has been zeroed.
            if (__Instance == IntPtr.Zero)
                return;
            VpxCodecEncCfg __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            // Only blocks this wrapper allocated are freed; borrowed ones are left to their owner.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
