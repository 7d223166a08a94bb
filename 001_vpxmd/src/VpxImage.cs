/*
 * Wraps the 136-byte native image descriptor (vpx_image_t). Its __Internal is embedded by value
 * in VpxRefFrame and Vp9RefFrame. An owned block from the public constructor is what
 * vpx_image.VpxImgWrap fills to describe a caller's pixels; images the library returns (the
 * preview frame) are borrowed. The class vpx_image binds vpx_img_wrap.
 */
namespace vpxmd
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// <para>vpx_image</para>
    /// </summary>
    public unsafe class VpxImage : IDisposable
    {
        /// <summary>
        /// planes (four pointers) start at 48 and the four strides at 80; the owner flags at 120
        /// and 124 tell libvpx whether it allocated the image or its data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 136)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::vpxmd.VpxImgFmt fmt;

            [FieldOffset(4)]
            internal int cs;

            [FieldOffset(8)]
            internal int range;

            [FieldOffset(12)]
            internal uint w;

            [FieldOffset(16)]
            internal uint h;

            [FieldOffset(20)]
            internal uint bit_depth;

            [FieldOffset(24)]
            internal uint d_w;

            [FieldOffset(28)]
            internal uint d_h;

            [FieldOffset(32)]
            internal uint r_w;

            [FieldOffset(36)]
            internal uint r_h;

            [FieldOffset(40)]
            internal uint x_chroma_shift;

            [FieldOffset(44)]
            internal uint y_chroma_shift;

            [FieldOffset(48)]
            internal fixed long planes[4];

            [FieldOffset(80)]
            internal fixed int stride[4];

            [FieldOffset(96)]
            internal int bps;

            [FieldOffset(104)]
            internal global::System.IntPtr user_priv;

            [FieldOffset(112)]
            internal global::System.IntPtr img_data;

            [FieldOffset(120)]
            internal int img_data_owner;

            [FieldOffset(124)]
            internal int self_allocd;

            [FieldOffset(128)]
            internal global::System.IntPtr fb_priv;
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxImage> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxImage>();

        /// <summary>Borrows an image the library owns; Dispose on it never frees the memory.</summary>
        internal static VpxImage __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new VpxImage(native.ToPointer(), skipVTables);
        }

        protected VpxImage(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>Allocates an owned, registered block with unspecified contents, for VpxImgWrap to fill.</summary>
        public VpxImage()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(VpxImage.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>Displayed width in pixels (d_w).</summary>
        public uint DW => ((__Internal*)__Instance)->d_w;

        /// <summary>Displayed height in pixels (d_h).</summary>
        public uint DH => ((__Internal*)__Instance)->d_h;

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            VpxImage __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Static entry to the image functions of vpx_image.h.
    /// </summary>
    public unsafe class vpx_image
    {
        /// <summary>
        /// Describes the caller's pixels at img_data (for I420: the Y plane, then U, then V, each
        /// row stride_align-aligned) in img without copying them; the pixels must stay in place
        /// while the image is used. Returns img, or null when the format or sizes are refused.
        /// </summary>
        public static global::vpxmd.VpxImage VpxImgWrap(global::vpxmd.VpxImage img, global::vpxmd.VpxImgFmt fmt,
            uint d_w, uint d_h, uint stride_align, byte* img_data)
        {
            global::System.IntPtr __arg0 = img is null ? global::System.IntPtr.Zero : img.__Instance;
            var __ret = __Internal.VpxImgWrap(__arg0, fmt, d_w, d_h, stride_align, img_data);
            global::vpxmd.VpxImage __result0;
            if (__ret == IntPtr.Zero) __result0 = null;
            else if (global::vpxmd.VpxImage.NativeToManagedMap.ContainsKey(__ret))
                __result0 = (global::vpxmd.VpxImage) global::vpxmd.VpxImage.NativeToManagedMap[__ret];
            else __result0 = global::vpxmd.VpxImage.__CreateInstance(__ret);
            return __result0;
        }

        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_img_wrap")]
            internal static extern global::System.IntPtr VpxImgWrap(global::System.IntPtr img, global::vpxmd.VpxImgFmt fmt,
                uint d_w, uint d_h, uint stride_align, byte* img_data);
        }
    }
}
