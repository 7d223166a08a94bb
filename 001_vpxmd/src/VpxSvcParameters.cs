/*
 * Mirrors a 244-byte native block of per-layer settings: five twelve-entry int arrays followed by
 * one int. It uses the same owned-or-borrowed scheme as the other wrappers. Owning instances
 * allocate, register and later free the block, while __CreateInstance(IntPtr) only wraps an
 * existing address.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Security;
    
    public unsafe class VpxSvcParameters : IDisposable
    {
        /// <summary>
        /// Five arrays of 12 four-byte ints take 48 bytes each, placing them at 0, 48, 96, 144 and
        /// 192. The trailing int at 240 ends the block at 244.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 244)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal fixed int max_quantizers[12];
            
            [FieldOffset(48)]
            internal fixed int min_quantizers[12];
            
            [FieldOffset(96)]
            internal fixed int scaling_factor_num[12];
            
            [FieldOffset(144)]
            internal fixed int scaling_factor_den[12];
            
            [FieldOffset(192)]
            internal fixed int speed_per_layer[12];
            
            [FieldOffset(240)]
            internal int temporal_layering_mode;
            
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0vpx_svc_parameters@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }
        
        public global::System.IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Maps a native address back to its wrapper; entries come only from the owning
        /// constructors.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxSvcParameters> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxSvcParameters>();

        internal static VpxSvcParameters __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new VpxSvcParameters(native.ToPointer(), skipVTables);
        }

        internal static VpxSvcParameters __CreateInstance(VpxSvcParameters.__Internal native, bool skipVTables = false)
        {
            return new VpxSvcParameters(native, skipVTables);
        }
        
        private static void* __CopyValue(VpxSvcParameters.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(VpxSvcParameters.__Internal));
            *(VpxSvcParameters.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Makes the copy first, then claims ownership and registers it. A wrapper from
        /// __CreateInstance(__Internal) therefore never shares memory with the caller's struct.
        /// </summary>
        private VpxSvcParameters(VpxSvcParameters.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected VpxSvcParameters(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
        
        public VpxSvcParameters()
        {
            // The block is not zeroed, so every array holds arbitrary values until written.
            __Instance = Marshal.AllocHGlobal(sizeof(VpxSvcParameters.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Copies all 244 bytes from the source's block; the source must still hold a valid
        /// __Instance.
        /// </summary>
        public VpxSvcParameters(VpxSvcParameters _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(VpxSvcParameters.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((VpxSvcParameters.__Internal*) __Instance) = *((VpxSvcParameters.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        public virtual void Dispose(bool disposing)
        {
            // Removing the map entry, freeing an owned block and zeroing __Instance happen in that
            // order. Repeated calls stop at this check, and no freed address stays mapped.
            if (__Instance == IntPtr.Zero)
                return;
            VpxSvcParameters __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
