/*
 * The layout half of VpxCodecIface: libvpx 1.12's 152-byte interface descriptor
 * (struct vpx_codec_iface), the identification fields callers read, and Dispose. An interface
 * from vp8cx/vp8dx is borrowed; the copy vp8dx.VpxCodecVp8DxAlgo returns is owned.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.InteropServices;

    public unsafe partial class VpxCodecIface : IDisposable
    {
        /// <summary>
        /// name, ABI version and capabilities, then the function table: init, destroy and the
        /// control map, the decoder's five functions at 48 and the encoder's part at 88.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 152)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr name;

            [FieldOffset(8)]
            internal int abi_version;

            [FieldOffset(16)]
            internal long caps;

            [FieldOffset(24)]
            internal global::System.IntPtr init;

            [FieldOffset(32)]
            internal global::System.IntPtr destroy;

            [FieldOffset(40)]
            internal global::System.IntPtr ctrl_maps;

            [FieldOffset(48)]
            internal fixed long dec[5];

            [FieldOffset(88)]
            internal int enc_cfg_count;

            [FieldOffset(96)]
            internal fixed long enc[7];
        }

        /// <summary>The interface's identification string, e.g. "WebM Project VP8 Decoder v1.12.0".</summary>
        public string Name => Marshal.PtrToStringAnsi(((__Internal*)__Instance)->name);

        /// <summary>The internal ABI version the interface implements.</summary>
        public int AbiVersion => ((__Internal*)__Instance)->abi_version;

        /// <summary>VPX_CODEC_CAP_* bits (0x1 decoder, 0x2 encoder).</summary>
        public long Caps => ((__Internal*)__Instance)->caps;

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>Unregisters and frees an owned copy; a borrowed interface only drops its address.</summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            VpxCodecIface __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
