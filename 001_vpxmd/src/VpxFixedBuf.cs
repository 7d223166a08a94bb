/*
 * Wraps the 16-byte native buffer descriptor (vpx_fixed_buf_t): an address and a size. An owned
 * block from the public constructor is what vpx_encoder.VpxCodecSetCxDataBuf takes; the one
 * VpxCodecGetGlobalHeaders returns is borrowed from the library.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// <para>vpx_fixed_buf</para>
    /// </summary>
    public unsafe class VpxFixedBuf : IDisposable
    {
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr buf;

            [FieldOffset(8)]
            internal ulong sz;
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxFixedBuf> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxFixedBuf>();

        internal static VpxFixedBuf __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new VpxFixedBuf(native.ToPointer(), skipVTables);
        }

        protected VpxFixedBuf(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>Allocates an owned, registered block; set Buf and Sz before use.</summary>
        public VpxFixedBuf()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(VpxFixedBuf.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>Start of the buffer.</summary>
        public global::System.IntPtr Buf
        {
            get => ((__Internal*)__Instance)->buf;
            set => ((__Internal*)__Instance)->buf = value;
        }

        /// <summary>Length of the buffer in bytes.</summary>
        public ulong Sz
        {
            get => ((__Internal*)__Instance)->sz;
            set => ((__Internal*)__Instance)->sz = value;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            VpxFixedBuf __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
