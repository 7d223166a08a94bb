/*
 * The layout half of VpxCodecPriv: libvpx 1.12's 216-byte common head of a codec's private data
 * (struct vpx_codec_priv), which VpxCodecCtx.priv points at, and Dispose.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.InteropServices;

    public unsafe partial class VpxCodecPriv : IDisposable
    {
        /// <summary>
        /// The decoder callbacks (two function/user pairs) fill 16 to 47; the encoder's output
        /// buffer, its padding and the packet it rewrites follow.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 216)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr err_detail;

            [FieldOffset(8)]
            internal long init_flags;

            [FieldOffset(16)]
            internal fixed long dec_callbacks[4];

            [FieldOffset(48)]
            internal global::vpxmd.VpxFixedBuf.__Internal cx_data_dst_buf;

            [FieldOffset(64)]
            internal uint cx_data_pad_before;

            [FieldOffset(68)]
            internal uint cx_data_pad_after;

            [FieldOffset(72)]
            internal global::vpxmd.VpxCodecCxPkt.__Internal cx_data_pkt;

            [FieldOffset(208)]
            internal uint total_encoders;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            VpxCodecPriv __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
