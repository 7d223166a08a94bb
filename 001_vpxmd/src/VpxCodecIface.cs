/*
 * Wraps the address of a native codec interface so it can be passed to the encoder calls in
 * vpx_encoder. A wrapper either refers to an address obtained elsewhere or owns a copied block
 * registered in NativeToManagedMap.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    
    public unsafe partial class VpxCodecIface
    {
        public global::System.IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecIface> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecIface>();

        /// <summary>
        /// Only stores the address, with no ownership and no map entry, so two calls with one
        /// pointer give two wrappers.
        /// </summary>
        internal static VpxCodecIface __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new VpxCodecIface(native.ToPointer(), skipVTables);
        }

        internal static VpxCodecIface __CreateInstance(VpxCodecIface.__Internal native, bool skipVTables = false)
        {
            return new VpxCodecIface(native, skipVTables);
        }
        
        private static void* __CopyValue(VpxCodecIface.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(VpxCodecIface.__Internal));
            *(VpxCodecIface.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Takes ownership of the block that __CopyValue just allocated and registers it under its
        /// address.
        /// </summary>
        private VpxCodecIface(VpxCodecIface.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected VpxCodecIface(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
    }
}
