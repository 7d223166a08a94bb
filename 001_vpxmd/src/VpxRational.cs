/*
 * Wraps an 8-byte native rational in a managed object. The rational is two 32-bit ints: num at
 * offset 0 and den at offset 4. The object either owns a block from Marshal.AllocHGlobal or only
 * points at memory held elsewhere. Owned blocks are registered in NativeToManagedMap under their
 * address, so pointer-returning calls can find the same wrapper again. Dispose removes that entry
 * and frees the block.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Security;
    
    public unsafe class VpxRational : IDisposable
    {
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal int num;
            
            [FieldOffset(4)]
            internal int den;
            
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0vpx_rational@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }
        
        public global::System.IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Keyed by native address. Only the owning constructors add entries, so a wrapper built by
        /// __CreateInstance(IntPtr) is never found here.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxRational> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxRational>();

        internal static VpxRational __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new VpxRational(native.ToPointer(), skipVTables);
        }

        internal static VpxRational __CreateInstance(VpxRational.__Internal native, bool skipVTables = false)
        {
            return new VpxRational(native, skipVTables);
        }
        
        /// <summary>
        /// Copies the struct by value into a fresh unmanaged block whose freeing falls to the
        /// caller; the private constructor below takes that on by setting __ownsNativeInstance.
        /// </summary>
        private static void* __CopyValue(VpxRational.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(VpxRational.__Internal));
            *(VpxRational.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        private VpxRational(VpxRational.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero, so Dispose returns at once and encoder
        /// calls receive a null address.
        /// </summary>
        protected VpxRational(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
        
        public VpxRational()
        {
            // AllocHGlobal does not zero the block, so num and den hold arbitrary values until
            // written.
            __Instance = Marshal.AllocHGlobal(sizeof(VpxRational.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        public VpxRational(VpxRational _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(VpxRational.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((VpxRational.__Internal*) __Instance) = *((VpxRational.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        public virtual void Dispose(bool disposing)
        {
            // A second call stops here because the first one zeroed __Instance.
            if (__Instance == IntPtr.Zero)
                return;
            VpxRational __dummy;
            // The entry is removed before the block is freed. A new wrapper registered at the
            // reused address therefore cannot lose its entry to this removal.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
