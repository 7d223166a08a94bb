/*
 * Wraps the 56-byte native codec context (vpx_codec_ctx_t) that the init calls fill and every
 * later encoder, decoder and control call takes by address. Same owned-or-borrowed scheme as the
 * other wrappers: the public constructor allocates and registers a block, Dispose frees it. The
 * codec behind an initialised context is not released by Dispose (vpx_codec_destroy is not bound).
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// <para>vpx_codec_ctx</para>
    /// </summary>
    public unsafe class VpxCodecCtx : IDisposable
    {
        /// <summary>
        /// Native layout on LP64: init_flags is a 64-bit long, config the union of the decoder and
        /// encoder configuration pointers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 56)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr name;

            [FieldOffset(8)]
            internal global::System.IntPtr iface;

            [FieldOffset(16)]
            internal global::vpxmd.VpxCodecErrT err;

            [FieldOffset(24)]
            internal global::System.IntPtr err_detail;

            [FieldOffset(32)]
            internal long init_flags;

            [FieldOffset(40)]
            internal global::System.IntPtr config;

            [FieldOffset(48)]
            internal global::System.IntPtr priv;
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecCtx> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecCtx>();

        /// <summary>Borrows an existing address without owning or registering it.</summary>
        internal static VpxCodecCtx __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new VpxCodecCtx(native.ToPointer(), skipVTables);
        }

        protected VpxCodecCtx(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates an owned, registered block; its bytes are unspecified until an init call
        /// fills them.
        /// </summary>
        public VpxCodecCtx()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(VpxCodecCtx.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>Unregisters, frees an owned block and zeroes __Instance; later calls do nothing.</summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            VpxCodecCtx __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
