/*
 * Wraps a native codec private-data address with the same scheme as VpxCodecIface.
 * __CreateInstance(IntPtr) borrows an existing address. __CreateInstance(__Internal) copies the
 * struct into a new unmanaged block that the wrapper owns and registers in NativeToManagedMap.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    
    public unsafe partial class VpxCodecPriv
    {
        public global::System.IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecPriv> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecPriv>();

        internal static VpxCodecPriv __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new VpxCodecPriv(native.ToPointer(), skipVTables);
        }

        internal static VpxCodecPriv __CreateInstance(VpxCodecPriv.__Internal native, bool skipVTables = false)
        {
            return new VpxCodecPriv(native, skipVTables);
        }
        
        /// <summary>
        /// The block size comes from sizeof(__Internal), so allocation and copy stay in step if the
        /// layout changes.
        /// </summary>
        private static void* __CopyValue(VpxCodecPriv.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(VpxCodecPriv.__Internal));
            *(VpxCodecPriv.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        private VpxCodecPriv(VpxCodecPriv.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero, which calls taking this wrapper would
        /// receive as a null address.
        /// </summary>
        protected VpxCodecPriv(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
    }
}
