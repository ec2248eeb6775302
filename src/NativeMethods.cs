/*
 * Native platform checks.
 */
using System.Runtime.InteropServices;

namespace Yak
{
    internal static class NativeMethods
    {
        public static bool IsRunningOnMac()
        {
            // True only when the runtime reports macOS as the operating system.
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }
    }
}
