/*
 * Builds the client identification string sent by the package manager, in the form "product
 * (platform) Yak/version" plus an optional host application segment. The platform segment is
 * worked out once per process and kept in a static field. On Windows it comes from the registry,
 * and on macOS from the sw_vers tool. Lookups that fail give empty text instead of throwing.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Yak.Helpers
{
  internal static class UserAgent
  {
    /// <summary>
    /// Holds the platform segment once it is first computed. An empty value means it has not been
    /// filled yet.
    /// </summary>
    private static string _platform_info;

    internal static string FormatUserAgent(ProductHeaderValue productInformation)
    {
      // For example, a product of "Tool/1.0" on Windows 10 gives "Tool/1.0 (Windows NT 10.0;
      // Win64; x64) Yak/0.19.1", followed by the host segment when one exists.
      return $"{productInformation} ({GetPlatformInformation()}) Yak/{GetVersionInformation()}{GetBuildInformation()}";
    }

    private static string GetPlatformInformation()
    {
      if (string.IsNullOrEmpty(_platform_info))
      {
        switch (Platform.GetOS())
        {
          case Platform.OS.Windows:
            _platform_info = $"Windows NT {GetWindowsVersion()}; Win64; x64";
            break;
          case Platform.OS.Mac:
            // The dots become underscores, so 13.4.1 becomes 13_4_1. If sw_vers failed, the
            // version part is empty.
            _platform_info = $"Macintosh; Intel Mac OS X {GetMacOSXVersion().Replace(".", "_")}";
            break;
          default:
            _platform_info = "Unknown platform";
            break;
        }
      }

      return _platform_info;
    }

    private static string GetVersionInformation()
    {
      return "0.19.1";
    }

    private static string GetBuildInformation()
    {
      var rhino_version = Distribution.GetRhinoVersion();
      // The leading space lets the caller append the result directly. A null host version adds
      // nothing at all.
      if (rhino_version != null)
        return $" Rhino/{rhino_version}";

      return "";
    }

    private static string GetWindowsVersion()
    {
      // Try to get "modern" version numbers
      if (TryGetRegistryKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "CurrentMajorVersionNumber",
            out var major)
          &&
          TryGetRegistryKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "CurrentMinorVersionNumber",
            out var minor))
      {
        // For example, major 10 and minor 0 give "10.0". Both values must exist, or the code falls
        // through to the older key.
        return $"{major}.{minor}";
      }

      // Ok no modern numbers, return classic "build" version
      // https://en.wikipedia.org/wiki/List_of_Microsoft_Windows_versions#Server_versions_since_1993
      if (TryGetRegistryKey(
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
        "CurrentVersion",
        out var build))
      {
        return build;
      }

      return "";
    }

    private static bool TryGetRegistryKey(string path, string key, out string value)
    {
      // The result is true only when the key opens and the value exists. Any exception, such as
      // denied access, is reported as false.
      value = null;
      try
      {
        using var rk = Registry.LocalMachine.OpenSubKey(path);
        if (rk == null) return false;
        var regobj = rk.GetValue(key);
        if (regobj != null)
        {
          value = regobj.ToString();
        }

        return value != null;
      }
      catch
      {
        return false;
      }
    }

    private static string GetMacOSXVersion()
    {
      string result = "";
      using var p = new Process
      {
        StartInfo = new ProcessStartInfo
        {
          FileName = "/usr/bin/sw_vers",
          Arguments = "-productVersion",
          RedirectStandardOutput = true,
          UseShellExecute = false,
          CreateNoWindow = true
        }
      };

      try
      {
        p.Start();
        // All output is read before WaitForExit, so a full output pipe cannot stall the child
        // process. Trim removes the trailing newline.
        result = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        result = result.Trim();
      }
      catch
      {
        // Do nothing
      }

      return result;
    }
  }
}
