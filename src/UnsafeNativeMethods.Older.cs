/*
 * Kernel32 imports for loading a native library, looking up exported functions by name and
 * releasing the module.
 */
using System;
using System.Runtime.InteropServices;

namespace Yak
{
	internal static class UnsafeNativeMethods
	{
		[DllImport("kernel32", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode)]
		public static extern IntPtr LoadLibraryEx(string filename, IntPtr hFile, UInt32 flags);
		[DllImport("kernel32", EntryPoint = "GetProcAddress")]
		public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
		[DllImport("kernel32", EntryPoint = "FreeLibrary")]
		public static extern bool FreeLibrary(IntPtr hModule);
		/// <summary>
		/// Makes LoadLibraryEx map the module without loading its dependencies or calling its entry
		/// point.
		/// </summary>
		public const UInt32 DONT_RESOLVE_DLL_REFERENCES = 0x00000001;

		public delegate IntPtr GetStringInvoke();
	}
}
