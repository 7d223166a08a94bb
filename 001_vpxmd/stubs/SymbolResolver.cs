/*
 * Stand-in for CppSharp.SymbolResolver from CppSharp's runtime package, which is not served here.
 * Only ResolveSymbol, the member the binding calls, is provided.
 */
namespace CppSharp
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Finds exported symbols of native libraries.
    /// </summary>
    public static class SymbolResolver
    {
        /// <summary>
        /// Loads the library by the name a DllImport uses (probing the same places) and returns the
        /// address of its export symbol, or IntPtr.Zero when either is not found.
        /// </summary>
        public static IntPtr ResolveSymbol(string name, string symbol)
        {
            return NativeLibrary.TryLoad(name, typeof(SymbolResolver).Assembly, null, out var handle)
                && NativeLibrary.TryGetExport(handle, symbol, out var address) ? address : IntPtr.Zero;
        }
    }
}
