// Stand-in for ObjCRuntime.Dlfcn (the dlopen binding): the daemon loads its optional native helper
// library with it at start-up. Loads the library if it exists; never throws.
using System;
using System.Runtime.InteropServices;

namespace ObjCRuntime
{
    public static class Dlfcn
    {
        /// <summary> A handle, or IntPtr.Zero when the library is absent or cannot be loaded. </summary>
        public static IntPtr dlopen(string path, int mode)
        {
            if (path != null && NativeLibrary.TryLoad(path, out IntPtr handle))
                return handle;
            return IntPtr.Zero;
        }
    }
}
