using System;
using System.IO;
using System.Runtime.InteropServices;

namespace HSUtils
{
    /// <summary>
    /// This class loads a native library by path, finds its exports and frees it again, through
    /// NativeLibrary, so that the same calls load a .dll on Windows and a .so on Linux.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// The path is made absolute first, so that the very file the caller checked is loaded
        /// rather than one found in the system's library folders. IntPtr.Zero means it could not
        /// be loaded.
        /// </summary>
        public static IntPtr loadLibrary(string path)
        {
            // On failure the handle is left as IntPtr.Zero.
            NativeLibrary.TryLoad(Path.GetFullPath(path), out IntPtr retValue);
            return retValue;
        }

        /// <summary>
        /// IntPtr.Zero means the module has no export of that name.
        /// </summary>
        public static IntPtr getProcedureAddress(IntPtr module, string name)
        {
            // On failure the address is left as IntPtr.Zero.
            NativeLibrary.TryGetExport(module, name, out IntPtr retValue);
            return retValue;
        }

        public static void freeLibrary(IntPtr module)
        {
            NativeLibrary.Free(module);
        }
    }
}
