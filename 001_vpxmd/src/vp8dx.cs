/*
 * Wraps native decoder data blocks and control calls so managed code can use them. Vp8PostprocCfg,
 * VpxRefFrame, Vp9RefFrame and VpxDecryptInit each keep, in __Instance, the address of a
 * fixed-size block laid out by their __Internal struct. A wrapper that allocated its block with
 * Marshal.AllocHGlobal owns it, registers it in a static address-to-wrapper map, and frees it on
 * Dispose. The static vp8 and vp8dx classes turn these wrappers and a VpxCodecCtx into raw
 * addresses (IntPtr.Zero for null) and forward them to the native control functions, returning
 * their VpxCodecErrT unchanged. vp8dx also fetches the decoder interfaces, reusing registered
 * VpxCodecIface wrappers, and reads or overwrites the exported interface descriptors by symbol
 * name.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;



namespace vpxmd
{
    /// <summary>
    /// <para>vp8_postproc_cfg</para>
    /// </summary>
    public unsafe class Vp8PostprocCfg : global::System.IDisposable
    {
        /// <summary>
        /// Explicit 12-byte layout that native code receives through __Instance. The fixed offsets
        /// are what matter, not the field order in source.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 12)]
        public struct __Internal
        {
            /// <summary>
            /// Each field is a 4-byte int, so offsets 0, 4 and 8 fill the 12 bytes exactly and
            /// leave no padding.
            /// </summary>
            [FieldOffset(0)]
            internal int post_proc_flag;

            [FieldOffset(4)]
            internal int deblocking_level;

            [FieldOffset(8)]
            internal int noise_level;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0vp8_postproc_cfg@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }
        
        /// <summary>
        /// Address of the native block; it is IntPtr.Zero after Dispose or when the wrapper was
        /// built from a null pointer. The vp8 methods pass this value straight to native code.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }
        
        /// <summary>
        /// Static registry from block address to its owning wrapper. Only the constructors that
        /// allocate add entries, and Dispose removes them, so a freed address that the allocator
        /// later reuses maps to its new owner.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Vp8PostprocCfg> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Vp8PostprocCfg>();
        
        /// <summary>
        /// True only when this wrapper allocated the block itself; Dispose uses it to decide
        /// whether to free the block.
        /// </summary>
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Wraps an existing address without copying, owning or registering it, so the memory must
        /// stay alive while the wrapper is used elsewhere. A zero address leaves __Instance at
        /// IntPtr.Zero.
        /// </summary>
        internal static global::vpxmd.Vp8PostprocCfg __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::vpxmd.Vp8PostprocCfg(native.ToPointer(), skipVTables);
        }
        
        /// <summary>
        /// Copies a struct value into a fresh block that this wrapper owns and registers, so the
        /// result no longer depends on where the value came from.
        /// </summary>
        internal static global::vpxmd.Vp8PostprocCfg __CreateInstance(global::vpxmd.Vp8PostprocCfg.__Internal native, bool skipVTables = false)
        {
            return new global::vpxmd.Vp8PostprocCfg(native, skipVTables);
        }
        
        /// <summary>
        /// Allocates exactly the struct size, 12 bytes, on the unmanaged heap and stores the value
        /// there. Freeing it becomes the job of the wrapper that receives the pointer.
        /// </summary>
        private static void* __CopyValue(global::vpxmd.Vp8PostprocCfg.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(12);
            *(global::vpxmd.Vp8PostprocCfg.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Chains to the pointer constructor first, because __Instance is only set there. Marking
        /// ownership and registering must come after that, or the map key would still be
        /// IntPtr.Zero.
        /// </summary>
        private Vp8PostprocCfg(global::vpxmd.Vp8PostprocCfg.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Shared by __CreateInstance(IntPtr) and the copying constructor. On a null pointer it
        /// returns early, and Dispose then treats the wrapper as already released.
        /// </summary>
        protected Vp8PostprocCfg(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
        
        /// <summary>
        /// Allocates an owned, registered 12-byte block. Marshal.AllocHGlobal does not clear
        /// memory, so all three ints hold unspecified values until they are written.
        /// </summary>
        public Vp8PostprocCfg()
        {
            __Instance = Marshal.AllocHGlobal(12);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Builds an independent owned copy by copying all 12 bytes from _0's block, so later
        /// writes to either block do not affect the other. _0 must be non-null and not yet
        /// disposed, because its __Instance is dereferenced.
        /// </summary>
        public Vp8PostprocCfg(global::vpxmd.Vp8PostprocCfg _0)
        {
            __Instance = Marshal.AllocHGlobal(12);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(global::vpxmd.Vp8PostprocCfg.__Internal*) __Instance = *(global::vpxmd.Vp8PostprocCfg.__Internal*) _0.__Instance;
        }
        
        /// <summary>
        /// Releases the block if this wrapper owns it; calling it again does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        /// <summary>
        /// Removes the map entry, frees the block only when owned, then zeroes __Instance. The zero
        /// check at the top makes any later call return at once. A non-owning wrapper only drops
        /// its address and leaves the memory to whoever owns it.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::vpxmd.Vp8PostprocCfg __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Zeroing last ends the wrapper's link to the block. A vp8 call that is later given
            // this wrapper passes IntPtr.Zero.
            __Instance = IntPtr.Zero;
        }
    }
    

    /// <summary>
    /// <para>vpx_ref_frame</para>
    /// </summary>
    public unsafe class VpxRefFrame : global::System.IDisposable
    {
        /// <summary>
        /// Explicit 144-byte block holding frame_type at offset 0 and a whole VpxImage.__Internal
        /// embedded by value at offset 8, not referenced through a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 144)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::vpxmd.VpxRefFrameType frame_type;

            [FieldOffset(8)]
            internal global::vpxmd.VpxImage.__Internal img;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0vpx_ref_frame@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }
        
        /// <summary>
        /// Same role as in Vp8PostprocCfg: the raw block address, zero once disposed or when built
        /// from a null pointer.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }
        
        /// <summary>
        /// Registry of owned 144-byte blocks by address. It is separate from the other wrapper
        /// types' maps and follows the same add-on-allocate, remove-on-Dispose rule.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxRefFrame> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxRefFrame>();
        
        /// <summary>
        /// Set only by the allocating constructors, and it decides whether Dispose frees the block.
        /// </summary>
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Non-owning view of an existing block. Nothing is copied or registered, and the caller
        /// keeps responsibility for the memory.
        /// </summary>
        internal static global::vpxmd.VpxRefFrame __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::vpxmd.VpxRefFrame(native.ToPointer(), skipVTables);
        }
        
        internal static global::vpxmd.VpxRefFrame __CreateInstance(global::vpxmd.VpxRefFrame.__Internal native, bool skipVTables = false)
        {
            return new global::vpxmd.VpxRefFrame(native, skipVTables);
        }
        
        /// <summary>
        /// Copies all 144 bytes, the embedded image struct included. Nothing reached through
        /// pointers inside that struct is duplicated.
        /// </summary>
        private static void* __CopyValue(global::vpxmd.VpxRefFrame.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(144);
            *(global::vpxmd.VpxRefFrame.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Same chaining order as Vp8PostprocCfg: the pointer constructor sets __Instance before
        /// ownership and registration are recorded.
        /// </summary>
        private VpxRefFrame(global::vpxmd.VpxRefFrame.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// A null pointer leaves __Instance zero, and Dispose later returns without doing anything.
        /// </summary>
        protected VpxRefFrame(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
        
        /// <summary>
        /// Owned, registered 144-byte block with unspecified contents, since AllocHGlobal does not
        /// clear it. Both frame_type and the embedded image need to be written before native code
        /// reads them.
        /// </summary>
        public VpxRefFrame()
        {
            __Instance = Marshal.AllocHGlobal(144);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Bytewise copy of _0's 144 bytes into a new owned block. _0 must be live, and any
        /// addresses stored in the embedded image are copied as plain values.
        /// </summary>
        public VpxRefFrame(global::vpxmd.VpxRefFrame _0)
        {
            __Instance = Marshal.AllocHGlobal(144);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(global::vpxmd.VpxRefFrame.__Internal*) __Instance = *(global::vpxmd.VpxRefFrame.__Internal*) _0.__Instance;
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        /// <summary>
        /// Unregisters, frees the block if owned, and zeroes the address. A second call returns at
        /// the zero check.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::vpxmd.VpxRefFrame __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
    

    /// <summary>
    /// <para>vp9_ref_frame</para>
    /// </summary>
    public unsafe class Vp9RefFrame : global::System.IDisposable
    {
        /// <summary>
        /// Explicit 144-byte block with the int idx at offset 0 and the embedded image at offset 8.
        /// Bytes 4 to 7 are not covered by any field.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 144)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal int idx;

            [FieldOffset(8)]
            internal global::vpxmd.VpxImage.__Internal img;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0vp9_ref_frame@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }
        
        /// <summary>
        /// Raw block address, passed unchanged to native code by
        /// vp8.VpxCodecControlVP9GET_REFERENCE.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }
        
        /// <summary>
        /// Address-to-owner registry for this type only. Entries exist just for blocks this class
        /// allocated.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Vp9RefFrame> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Vp9RefFrame>();
        
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Wraps a foreign address as a non-owning view. Dispose on the result never frees the
        /// memory.
        /// </summary>
        internal static global::vpxmd.Vp9RefFrame __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::vpxmd.Vp9RefFrame(native.ToPointer(), skipVTables);
        }
        
        internal static global::vpxmd.Vp9RefFrame __CreateInstance(global::vpxmd.Vp9RefFrame.__Internal native, bool skipVTables = false)
        {
            return new global::vpxmd.Vp9RefFrame(native, skipVTables);
        }
        
        /// <summary>
        /// Allocates 144 bytes and writes the whole struct into it, idx and image together.
        /// </summary>
        private static void* __CopyValue(global::vpxmd.Vp9RefFrame.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(144);
            *(global::vpxmd.Vp9RefFrame.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Copies the value out first, then marks the block owned and registers it once __Instance
        /// is set.
        /// </summary>
        private Vp9RefFrame(global::vpxmd.Vp9RefFrame.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected Vp9RefFrame(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
        
        /// <summary>
        /// Allocates an owned 144-byte block whose idx and image fields are unspecified until
        /// written.
        /// </summary>
        public Vp9RefFrame()
        {
            __Instance = Marshal.AllocHGlobal(144);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Independent owned copy of _0's bytes. _0 must not be null or disposed, because its block
        /// is read directly.
        /// </summary>
        public Vp9RefFrame(global::vpxmd.Vp9RefFrame _0)
        {
            __Instance = Marshal.AllocHGlobal(144);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(global::vpxmd.Vp9RefFrame.__Internal*) __Instance = *(global::vpxmd.Vp9RefFrame.__Internal*) _0.__Instance;
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        /// <summary>
        /// Same release sequence as the other wrappers, ending with __Instance at zero so repeated
        /// calls do nothing.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::vpxmd.Vp9RefFrame __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
    
    /// <summary>
    /// Static forwarders that turn managed wrappers into raw addresses for the reference-frame and
    /// post-processing control functions. Each returns the native VpxCodecErrT unchanged.
    /// </summary>
    public unsafe class vp8
    {
        /// <summary>
        /// Raw entry points. Each takes the context address, an int passed through untouched, and
        /// the address of a data block.
        /// </summary>
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP8_SET_REFERENCE@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAUvpx_ref_frame@@@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP8SET_REFERENCE(global::System.IntPtr _0, int _1, global::System.IntPtr _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP8_COPY_REFERENCE@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAUvpx_ref_frame@@@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP8COPY_REFERENCE(global::System.IntPtr _0, int _1, global::System.IntPtr _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP8_SET_POSTPROC@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAUvp8_postproc_cfg@@@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP8SET_POSTPROC(global::System.IntPtr _0, int _1, global::System.IntPtr _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP9_GET_REFERENCE@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAUvp9_ref_frame@@@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP9GET_REFERENCE(global::System.IntPtr _0, int _1, global::System.IntPtr _2);
        }

        /// <summary>
        /// A null context or frame becomes IntPtr.Zero rather than throwing, so how a zero address
        /// is handled is decided on the native side. The int _1 is forwarded unchanged.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP8SET_REFERENCE(global::vpxmd.VpxCodecCtx _0, int _1, global::vpxmd.VpxRefFrame _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            var __arg2 = ReferenceEquals(_2, null) ? global::System.IntPtr.Zero : _2.__Instance;
            return __Internal.VpxCodecControlVP8SET_REFERENCE(__arg0, _1, __arg2);
        }

        /// <summary>
        /// Passes the VpxRefFrame block by address, not by value. Anything written into that block
        /// during the call is visible through the same wrapper afterwards.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP8COPY_REFERENCE(global::vpxmd.VpxCodecCtx _0, int _1, global::vpxmd.VpxRefFrame _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            var __arg2 = ReferenceEquals(_2, null) ? global::System.IntPtr.Zero : _2.__Instance;
            return __Internal.VpxCodecControlVP8COPY_REFERENCE(__arg0, _1, __arg2);
        }

        /// <summary>
        /// Sends the Vp8PostprocCfg block by address. Its three ints should be set first, because a
        /// default-constructed instance holds unspecified bytes.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP8SET_POSTPROC(global::vpxmd.VpxCodecCtx _0, int _1, global::vpxmd.Vp8PostprocCfg _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            var __arg2 = ReferenceEquals(_2, null) ? global::System.IntPtr.Zero : _2.__Instance;
            return __Internal.VpxCodecControlVP8SET_POSTPROC(__arg0, _1, __arg2);
        }

        /// <summary>
        /// Takes a Vp9RefFrame whose idx and embedded image share one 144-byte block. That whole
        /// block is reached through the single address passed here.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP9GET_REFERENCE(global::vpxmd.VpxCodecCtx _0, int _1, global::vpxmd.Vp9RefFrame _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            var __arg2 = ReferenceEquals(_2, null) ? global::System.IntPtr.Zero : _2.__Instance;
            return __Internal.VpxCodecControlVP9GET_REFERENCE(__arg0, _1, __arg2);
        }
    }

    /// <summary>
    /// <para>vpx_decrypt_init</para>
    /// </summary>
    public unsafe class VpxDecryptInit : global::System.IDisposable
    {
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr decrypt_cb;

            [FieldOffset(8)]
            internal global::System.IntPtr decrypt_state;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0vpx_decrypt_init@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }
        
        public global::System.IntPtr __Instance { get; protected set; }
        
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxDecryptInit> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, VpxDecryptInit>();
        
        protected bool __ownsNativeInstance;
        
        internal static global::vpxmd.VpxDecryptInit __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::vpxmd.VpxDecryptInit(native.ToPointer(), skipVTables);
        }
        
        internal static global::vpxmd.VpxDecryptInit __CreateInstance(global::vpxmd.VpxDecryptInit.__Internal native, bool skipVTables = false)
        {
            return new global::vpxmd.VpxDecryptInit(native, skipVTables);
        }
        
        private static void* __CopyValue(global::vpxmd.VpxDecryptInit.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(16);
            *(global::vpxmd.VpxDecryptInit.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        private VpxDecryptInit(global::vpxmd.VpxDecryptInit.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected VpxDecryptInit(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
        
        public VpxDecryptInit()
        {
            __Instance = Marshal.AllocHGlobal(16);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        public VpxDecryptInit(global::vpxmd.VpxDecryptInit _0)
        {
            __Instance = Marshal.AllocHGlobal(16);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(global::vpxmd.VpxDecryptInit.__Internal*) __Instance = *(global::vpxmd.VpxDecryptInit.__Internal*) _0.__Instance;
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::vpxmd.VpxDecryptInit __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Static entry to the decoder interfaces, the decoder-specific control functions, and the
    /// exported interface descriptors.
    /// </summary>
    public unsafe class vp8dx
    {
        /// <summary>
        /// Raw decoder entry points. The two parameterless ones return interface addresses, and the
        /// others follow the context, int, argument pattern.
        /// </summary>
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_vp8_dx")]
            internal static extern global::System.IntPtr VpxCodecVp8Dx();

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="vpx_codec_vp9_dx")]
            internal static extern global::System.IntPtr VpxCodecVp9Dx();

            /// <summary>
            /// The int* declarations have no output other than the error code, so any value they
            /// produce comes back through caller-provided storage. Callers in this assembly must
            /// pass a fixed or stack-allocated int.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP8D_GET_LAST_REF_UPDATES@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAH@Z")]
            internal static extern unsafe global::vpxmd.VpxCodecErrT VpxCodecControlVP8D_GET_LAST_REF_UPDATES(global::System.IntPtr _0, int _1, int* _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP8D_GET_FRAME_CORRUPTED@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAH@Z")]
            internal static extern unsafe global::vpxmd.VpxCodecErrT VpxCodecControlVP8D_GET_FRAME_CORRUPTED(global::System.IntPtr _0, int _1, int* _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP8D_GET_LAST_REF_USED@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAH@Z")]
            internal static extern unsafe global::vpxmd.VpxCodecErrT VpxCodecControlVP8D_GET_LAST_REF_USED(global::System.IntPtr _0, int _1, int* _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VPXD_GET_LAST_QUANTIZER@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAH@Z")]
            internal static extern unsafe global::vpxmd.VpxCodecErrT VpxCodecControlVPXD_GET_LAST_QUANTIZER(global::System.IntPtr _0, int _1, int* _2);

            /// <summary>
            /// Takes the address of a 16-byte VpxDecryptInit block rather than a copy of it.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VPXD_SET_DECRYPTOR@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAUvpx_decrypt_init@@@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVPXD_SET_DECRYPTOR(global::System.IntPtr _0, int _1, global::System.IntPtr _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP8D_SET_DECRYPTOR@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAUvpx_decrypt_init@@@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP8D_SET_DECRYPTOR(global::System.IntPtr _0, int _1, global::System.IntPtr _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP9D_GET_DISPLAY_SIZE@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAH@Z")]
            internal static extern unsafe global::vpxmd.VpxCodecErrT VpxCodecControlVP9D_GET_DISPLAY_SIZE(global::System.IntPtr _0, int _1, int* _2);

            /// <summary>
            /// Uses uint* rather than int*, so the storage passed must be an unsigned 32-bit value.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP9D_GET_BIT_DEPTH@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAI@Z")]
            internal static extern unsafe global::vpxmd.VpxCodecErrT VpxCodecControlVP9D_GET_BIT_DEPTH(global::System.IntPtr _0, int _1, uint* _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP9D_GET_FRAME_SIZE@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HPEAH@Z")]
            internal static extern unsafe global::vpxmd.VpxCodecErrT VpxCodecControlVP9D_GET_FRAME_SIZE(global::System.IntPtr _0, int _1, int* _2);

            /// <summary>
            /// This and the declarations after it take their setting as a plain int passed by
            /// value, with no pointer involved.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP9_INVERT_TILE_DECODE_ORDER@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HH@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP9INVERT_TILE_DECODE_ORDER(global::System.IntPtr _0, int _1, int _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP9_DECODE_SVC_SPATIAL_LAYER@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HH@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP9DECODE_SVC_SPATIAL_LAYER(global::System.IntPtr _0, int _1, int _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP9_SET_SKIP_LOOP_FILTER@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HH@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP9SET_SKIP_LOOP_FILTER(global::System.IntPtr _0, int _1, int _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP9D_SET_ROW_MT@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HH@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP9D_SET_ROW_MT(global::System.IntPtr _0, int _1, int _2);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("vpxmd", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?vpx_codec_control_VP9D_SET_LOOP_FILTER_OPT@@YA?AW4vpx_codec_err_t@@PEAUvpx_codec_ctx@@HH@Z")]
            internal static extern global::vpxmd.VpxCodecErrT VpxCodecControlVP9D_SET_LOOP_FILTER_OPT(global::System.IntPtr _0, int _1, int _2);
        }

        /// <summary>
        /// Fetches the interface address. Zero yields null, a registered address returns the
        /// existing VpxCodecIface wrapper, and any other address gets a new wrapper from
        /// VpxCodecIface.__CreateInstance. Repeated calls therefore return the same object only
        /// when that address was registered.
        /// </summary>
        public static global::vpxmd.VpxCodecIface VpxCodecVp8Dx()
        {
            var __ret = __Internal.VpxCodecVp8Dx();
            global::vpxmd.VpxCodecIface __result0;
            if (__ret == IntPtr.Zero) __result0 = null;
            else if (global::vpxmd.VpxCodecIface.NativeToManagedMap.ContainsKey(__ret))
                __result0 = (global::vpxmd.VpxCodecIface) global::vpxmd.VpxCodecIface.NativeToManagedMap[__ret];
            else __result0 = global::vpxmd.VpxCodecIface.__CreateInstance(__ret);
            return __result0;
        }

        /// <summary>
        /// Same lookup sequence as VpxCodecVp8Dx, applied to the address returned by the VP9 entry
        /// point.
        /// </summary>
        public static global::vpxmd.VpxCodecIface VpxCodecVp9Dx()
        {
            var __ret = __Internal.VpxCodecVp9Dx();
            global::vpxmd.VpxCodecIface __result0;
            if (__ret == IntPtr.Zero) __result0 = null;
            else if (global::vpxmd.VpxCodecIface.NativeToManagedMap.ContainsKey(__ret))
                __result0 = (global::vpxmd.VpxCodecIface) global::vpxmd.VpxCodecIface.NativeToManagedMap[__ret];
            else __result0 = global::vpxmd.VpxCodecIface.__CreateInstance(__ret);
            return __result0;
        }

        /// <summary>
        /// Passes the VpxDecryptInit block by address, so decrypt_cb and decrypt_state are read
        /// from the wrapper's memory during the call. A null wrapper becomes IntPtr.Zero.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVPXD_SET_DECRYPTOR(global::vpxmd.VpxCodecCtx _0, int _1, global::vpxmd.VpxDecryptInit _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            var __arg2 = ReferenceEquals(_2, null) ? global::System.IntPtr.Zero : _2.__Instance;
            return __Internal.VpxCodecControlVPXD_SET_DECRYPTOR(__arg0, _1, __arg2);
        }

        /// <summary>
        /// Identical marshalling to VpxCodecControlVPXD_SET_DECRYPTOR; only the native entry point
        /// differs.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP8D_SET_DECRYPTOR(global::vpxmd.VpxCodecCtx _0, int _1, global::vpxmd.VpxDecryptInit _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            var __arg2 = ReferenceEquals(_2, null) ? global::System.IntPtr.Zero : _2.__Instance;
            return __Internal.VpxCodecControlVP8D_SET_DECRYPTOR(__arg0, _1, __arg2);
        }

        /// <summary>
        /// The int _2 is forwarded by value with no managed range check, so out-of-range values
        /// reach native code as they are.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP9INVERT_TILE_DECODE_ORDER(global::vpxmd.VpxCodecCtx _0, int _1, int _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            return __Internal.VpxCodecControlVP9INVERT_TILE_DECODE_ORDER(__arg0, _1, _2);
        }

        /// <summary>
        /// Only the context is converted. A null context becomes IntPtr.Zero, and both ints pass
        /// through untouched.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP9DECODE_SVC_SPATIAL_LAYER(global::vpxmd.VpxCodecCtx _0, int _1, int _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            return __Internal.VpxCodecControlVP9DECODE_SVC_SPATIAL_LAYER(__arg0, _1, _2);
        }

        /// <summary>
        /// Same pattern: context address plus two ints forwarded as given, with the native error
        /// code returned directly.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP9SET_SKIP_LOOP_FILTER(global::vpxmd.VpxCodecCtx _0, int _1, int _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            return __Internal.VpxCodecControlVP9SET_SKIP_LOOP_FILTER(__arg0, _1, _2);
        }

        /// <summary>
        /// Forwards _2 by value. Any validation happens on the native side and shows up only in the
        /// returned VpxCodecErrT.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP9D_SET_ROW_MT(global::vpxmd.VpxCodecCtx _0, int _1, int _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            return __Internal.VpxCodecControlVP9D_SET_ROW_MT(__arg0, _1, _2);
        }

        /// <summary>
        /// Same context-to-address conversion as the other int setters. Nothing is allocated,
        /// copied or freed.
        /// </summary>
        public static global::vpxmd.VpxCodecErrT VpxCodecControlVP9D_SET_LOOP_FILTER_OPT(global::vpxmd.VpxCodecCtx _0, int _1, int _2)
        {
            var __arg0 = ReferenceEquals(_0, null) ? global::System.IntPtr.Zero : _0.__Instance;
            return __Internal.VpxCodecControlVP9D_SET_LOOP_FILTER_OPT(__arg0, _1, _2);
        }

        /// <summary>
        /// Reads or replaces the library's exported VP8 interface descriptor by looking up its
        /// symbol name on every access. No address is cached between calls.
        /// </summary>
        public static unsafe global::vpxmd.VpxCodecIface VpxCodecVp8DxAlgo
        {
            get
            {
                // ResolveSymbol finds the exported data symbol by name in the vpxmd library, and
                // the result is treated as a pointer to the descriptor struct.
                var __ptr = (global::vpxmd.VpxCodecIface.__Internal*)CppSharp.SymbolResolver.ResolveSymbol("vpxmd", "vpx_codec_vp8_dx_algo");
                // Dereferencing copies the whole struct, so the returned wrapper holds a snapshot
                // taken now. It has no pointer back to the library global and cannot change it.
                return global::vpxmd.VpxCodecIface.__CreateInstance(*__ptr);
            }

            set
            {
                // Resolves the symbol again rather than reusing any earlier address.
                var __ptr = (global::vpxmd.VpxCodecIface.__Internal*)CppSharp.SymbolResolver.ResolveSymbol("vpxmd", "vpx_codec_vp8_dx_algo");
                // The null check runs before any write, so a rejected call leaves the global
                // descriptor untouched.
                if (ReferenceEquals(value, null))
                    throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                *__ptr = *(global::vpxmd.VpxCodecIface.__Internal*) value.__Instance;
            }
        }

        /// <summary>
        /// Same get and set behaviour as VpxCodecVp8DxAlgo, bound to the VP9 descriptor symbol.
        /// </summary>
        public static unsafe global::vpxmd.VpxCodecIface VpxCodecVp9DxAlgo
        {
            get
            {
                var __ptr = (global::vpxmd.VpxCodecIface.__Internal*)CppSharp.SymbolResolver.ResolveSymbol("vpxmd", "vpx_codec_vp9_dx_algo");
                // Copies the descriptor value at this moment. Later changes to the global are not
                // seen by the returned wrapper.
                return global::vpxmd.VpxCodecIface.__CreateInstance(*__ptr);
            }

            set
            {
                var __ptr = (global::vpxmd.VpxCodecIface.__Internal*)CppSharp.SymbolResolver.ResolveSymbol("vpxmd", "vpx_codec_vp9_dx_algo");
                // Rejects null before overwriting. A non-null value's whole struct replaces the
                // global descriptor for every later reader.
                if (ReferenceEquals(value, null))
                    throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                *__ptr = *(global::vpxmd.VpxCodecIface.__Internal*) value.__Instance;
            }
        }
    }
}
