/*
 * Win32 interop for loading a native library, looking up its exports by name and freeing it. It
 * includes delegate shapes for exports that return an integer or a pointer to a string.
 */
using System.Runtime.InteropServices;

namespace Yak
{
  internal static class UnsafeNativeMethods
  {
    /// <summary>
    /// This LoadLibraryEx flag maps the module without running its entry point or loading its
    /// dependencies.
    /// </summary>
    public const uint DONT_RESOLVE_DLL_REFERENCES = 1;

    public delegate int GetIntegerInvoke();

    public delegate nint GetStringInvoke();

    [DllImport("kernel32", CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryEx")]
    public static extern nint LoadLibraryEx(string filename, nint hFile, uint flags);

    [DllImport("kernel32", EntryPoint = "GetProcAddress")]
    public static extern nint GetProcAddress(nint hModule, string procName);

    [DllImport("kernel32", EntryPoint = "FreeLibrary")]
    public static extern bool FreeLibrary(nint hModule);
  }
}
