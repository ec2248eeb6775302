/*
 * Detects the running operating system and maps user-supplied platform names to the OS enum.
 * Detection checks the path separator first, then a native Mac test, then the runtime's Linux
 * check. ValidPlatformStrings lists the accepted spellings, including "any", which Parse maps to
 * Other.
 */
using System;
using System.Runtime.InteropServices;

namespace Yak
{
  public class Platform
  {
    public static Platform.OS GetOS()
    {
      // A backslash separator means Windows. Checking it first means the native Mac test is never
      // called there.
      if (System.IO.Path.DirectorySeparatorChar == '\\')
        return Platform.OS.Windows;
      if (NativeMethods.IsRunningOnMac())
        return Platform.OS.Mac;
      return RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? Platform.OS.Linux : Platform.OS.Other;
    }

    public static Platform.OS Parse(string str)
    {
      // ToLowerInvariant makes the match case-insensitive in any culture. A null input gives
      // Other.
      switch (str?.ToLowerInvariant())
      {
        case "win":
        case "windows":
          return Platform.OS.Windows;
        case "mac":
        case "macos":
        case "osx":
          return Platform.OS.Mac;
        case "linux":
          return Platform.OS.Linux;
        default:
          return Platform.OS.Other;
      }
    }

    public static string[] ValidPlatformStrings
    {
      get
      {
        return new string[7]
        {
          "win",
          "windows",
          "mac",
          "macos",
          "osx",
          "linux",
          "any"
        };
      }
    }

    public enum OS
    {
      Windows,
      Mac,
      Linux,
      Other,
    }
  }

  /// <summary>
  /// This shares its name with System.PlatformNotSupportedException. Inside namespace Yak this type
  /// is the one picked, so callers catching the System type will not catch it.
  /// </summary>
  [Serializable]
  public class PlatformNotSupportedException : Exception
  {
    public PlatformNotSupportedException()
    {
    }
  }

}
