/*
 * Subclasses the runtime load context so that code outside the class can load a native library
 * from a full file path through a public method.
 */
using System.Runtime.Loader;

namespace MelveVo.Plugin.Misc.PDFInvoice.Infrastructure
{
    class AssemblyLoadContext : System.Runtime.Loader.AssemblyLoadContext
    {
        public nint LoadUnmanagedDllFromPathPublic(string path)
        {
            return LoadUnmanagedDll(path);
        }

        protected override nint LoadUnmanagedDll(string unmanagedDllPath)
        {
            return LoadUnmanagedDllFromPath(unmanagedDllPath);
        }
    }

}
