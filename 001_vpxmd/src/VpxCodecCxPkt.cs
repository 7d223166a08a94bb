/*
 * Wraps a 136-byte encoder output packet (vpx_codec_cx_pkt_t) that vpx_encoder.VpxCodecGetCxData
 * returns. The packet belongs to the encoder and stays valid only until the next encode call, so
 * the wrapper is always borrowed. The union after kind is laid out here as its frame member, the
 * one a VPX_CODEC_CX_FRAME_PKT uses.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// <para>vpx_codec_cx_pkt</para>
    /// </summary>
    public unsafe class VpxCodecCxPkt : IDisposable
    {
        /// <summary>
        /// data.frame at 8; duration is a 64-bit unsigned long here, which puts flags at 40.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 136)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::vpxmd.VpxCodecCxPktKind kind;

            [FieldOffset(8)]
            internal global::System.IntPtr buf;

            [FieldOffset(16)]
            internal ulong sz;

            [FieldOffset(24)]
            internal long pts;

            [FieldOffset(32)]
            internal ulong duration;

            [FieldOffset(40)]
            internal uint flags;

            [FieldOffset(44)]
            internal int partition_id;

            [FieldOffset(48)]
            internal fixed uint width[5];

            [FieldOffset(68)]
            internal fixed uint height[5];

            [FieldOffset(88)]
            internal fixed byte spatial_layer_encoded[5];
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecCxPkt> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxCodecCxPkt>();

        internal static VpxCodecCxPkt __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new VpxCodecCxPkt(native.ToPointer(), skipVTables);
        }

        protected VpxCodecCxPkt(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>What the packet holds; the members below apply to VPX_CODEC_CX_FRAME_PKT.</summary>
        public global::vpxmd.VpxCodecCxPktKind Kind => ((__Internal*)__Instance)->kind;

        /// <summary>A copy of the compressed frame's Sz bytes.</summary>
        public byte[] Bytes
        {
            get
            {
                var p = (__Internal*)__Instance;
                var bytes = new byte[checked((int)p->sz)];
                Marshal.Copy(p->buf, bytes, 0, bytes.Length);
                return bytes;
            }
        }

        /// <summary>Size of the compressed frame in bytes.</summary>
        public ulong Sz => ((__Internal*)__Instance)->sz;

        /// <summary>Presentation time in timebase units.</summary>
        public long Pts => ((__Internal*)__Instance)->pts;

        /// <summary>VPX_FRAME_IS_* bits; 0x1 marks a keyframe.</summary>
        public uint Flags => ((__Internal*)__Instance)->flags;

        /// <summary>Drops the address; the packet itself belongs to the encoder.</summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            VpxCodecCxPkt __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
