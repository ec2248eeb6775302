/*
 * Resolves file-system locations per operating system. These are the per-user and machine-wide
 * package folders, which are created on read if missing, and the configuration folder. It also
 * finds the folders holding the application and plug-in assemblies by probing fixed lists of
 * candidate install folders. Every property calls Platform.GetOS on each read and rebuilds its
 * path; only the executing assembly folder is computed once.
 */
using System;
using System.IO;

namespace Yak
{
  public sealed class Folders
  {
    /// <summary>
    /// AppContext.BaseDirectory is the running program's base folder. It leads the probe lists, so
    /// a copy beside the running program wins over standard install locations.
    /// </summary>
    private static readonly string ExecutingAssemblyFolder = AppContext.BaseDirectory;
    private static string win_9_wip_root = "C:\\Program Files\\Rhino 9 WIP";
    private static string win_8_root = "C:\\Program Files\\Rhino 8";
    private static string win_7_root = "C:\\Program Files\\Rhino 7";
    private static string win_6_root = "C:\\Program Files\\Rhino 6";
    private static string mac_wip_root = "/Applications/RhinoWIP.app/Contents/Frameworks/RhCore.framework/Versions/A/Resources";
    private static string mac_8_root = "/Applications/Rhino 8.app/Contents/Frameworks/RhCore.framework/Versions/A/Resources";
    private static string mac_7_root = "/Applications/Rhino 7.app/Contents/Frameworks/RhCore.framework/Versions/A/Resources";
    private static string mac_6_root = "/Applications/Rhinoceros.app/Contents/Resources";
    private static string linux_9_wip_root = "/usr/lib/rhino3d";
    private const string _rhino_version = "9.0";
    /// <summary>
    /// The constructor is private because only static members are used.
    /// </summary>
    private Folders()
    {
    }

    /// <summary>
    /// The Rhino major version that the last inspected assembly referenced.
    /// </summary>
    public static int? PreferredRhinoMajor { get; set; }

    public static string DefaultPackageFolder
    {

      get {
          string folder;
          Platform.OS os = Platform.GetOS();
          // && binds tighter than ||, so this branch is taken on Windows, or on Mac when
          // Environment.Version is 8.0 or later. Environment.Version is the runtime's version, not
          // the OS's. Older runtimes on Mac fall through to the Library/Application Support
          // branch.
          if (os == Yak.Platform.OS.Windows || os == Platform.OS.Mac && Environment.Version >= new System.Version(8, 0))
          {
              string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
              folder = System.IO.Path.Combine(path, "TelteRa", "Rhinoceros", "packages", _rhino_version);
          }
          else if (os == Platform.OS.Mac)
          {
            folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library/Application Support/TelteRa/Rhinoceros/packages/" + _rhino_version);
          }
          else if (os == Platform.OS.Linux)
          {
              string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
              // If Personal resolves to nothing, HOME is used instead. If HOME is unset too, path
              // is null and Path.Combine throws ArgumentNullException.
              if (string.IsNullOrEmpty(path)) path = Environment.GetEnvironmentVariable("HOME");
              folder = System.IO.Path.Combine(path, ".local", "share", "teltera", "rhinoceros", "packages", _rhino_version);
          }
          else
          {
            // On any other OS this is a relative path, resolved against the current working
            // directory.
            folder = "test-plugins";
          }

        // Creation failures are swallowed, so the returned folder may not exist and callers must
        // tolerate that.
        try
        {
          if (!Directory.Exists(folder))
            System.IO.Directory.CreateDirectory(folder);
        }
        catch
        {
        }
        return folder;
      }
    }

    public static string DefaultMachinePackageFolder
    {
      get
      {
        string path;
        // The exception thrown on non-Windows resolves to Yak.PlatformNotSupportedException, not
        // System's, because types in namespace Yak take precedence inside it.
        if (Platform.GetOS() == Yak.Platform.OS.Windows)
          path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        else
          throw new PlatformNotSupportedException();
        string folder = System.IO.Path.Combine(path, "TelteRa", "Rhinoceros", "packages", _rhino_version);
        try
        {
          if (!Directory.Exists(folder))
            System.IO.Directory.CreateDirectory(folder);
        }
        catch
        {
        }
        return folder;
      }
    }

    internal static string RhinoFolder
    {

      get
      {
        string[] path_list;
        // Probe order decides the result: the first candidate containing RhinoCommon.dll wins. On
        // Windows, the version 8 install is checked before the version 9 WIP install.
        switch (Platform.GetOS())
        {
          case Platform.OS.Windows:
            path_list = new string[5]
            {
              Folders.ExecutingAssemblyFolder,
              Folders.win_8_root + "\\System",
              Folders.win_9_wip_root + "\\System",
              Folders.win_7_root + "\\System",
              Folders.win_6_root + "\\System"
            };
            break;
          case Platform.OS.Mac:
            path_list = new string[5]
            {
              Folders.ExecutingAssemblyFolder,
              Folders.mac_wip_root,
              Folders.mac_8_root,
              Folders.mac_7_root,
              Folders.mac_6_root
            };
            break;
          case Platform.OS.Linux:
            path_list = new string[2]
            {
              Folders.ExecutingAssemblyFolder,
              Folders.linux_9_wip_root
            };
            break;
          default:
            throw new PlatformNotSupportedException();
        }
        foreach (string candidate in path_list)
        {
          if (System.IO.File.Exists(System.IO.Path.Combine(candidate, "RhinoCommon.dll")))
            return candidate;
        }
        // When no candidate matches, the result is an empty string rather than an exception.
        return "";
      }
    }

    internal static string GrasshopperFolder
    {

      get
      {
        string[] path_list;
        switch (Platform.GetOS())
        {
          case Platform.OS.Windows:
            // The second candidate appends "..\\" with no separator. This works because
            // BaseDirectory normally ends in one: with base "C:\\App\\" the candidate is
            // "C:\\App\\..\\Plug-ins\\Grasshopper", which is the parent folder's Plug-ins.
            path_list = new string[7]
            {
              Folders.ExecutingAssemblyFolder + "\\Plug-ins\\Grasshopper",
              Folders.ExecutingAssemblyFolder + "..\\Plug-ins\\Grasshopper",
              Folders.ExecutingAssemblyFolder,
              Folders.win_9_wip_root + "\\Plug-ins\\Grasshopper",
              Folders.win_8_root + "\\Plug-ins\\Grasshopper",
              Folders.win_7_root + "\\Plug-ins\\Grasshopper",
              Folders.win_6_root + "\\Plug-ins\\Grasshopper"
            };
            break;
          case Platform.OS.Mac:
            // On Mac each .rhp path is treated as a folder, and Grasshopper.dll is looked for
            // inside it.
            path_list = new string[5]
            {
              Folders.ExecutingAssemblyFolder + "/ManagedPlugIns/GrasshopperPlugin.rhp",
              Folders.mac_wip_root + "/ManagedPlugIns/GrasshopperPlugin.rhp",
              Folders.mac_8_root + "/ManagedPlugIns/GrasshopperPlugin.rhp",
              Folders.mac_7_root + "/ManagedPlugIns/GrasshopperPlugin.rhp",
              Folders.mac_6_root + "/ManagedPlugIns/GrasshopperPlugin.rhp"
            };
            break;
          case Platform.OS.Linux:
            path_list = new string[2]
            {
              Folders.ExecutingAssemblyFolder + "/Plug-ins/Grasshopper",
              Folders.linux_9_wip_root + "/Plug-ins/Grasshopper"
            };
            break;
          default:
            throw new PlatformNotSupportedException();
        }
        foreach (string candidate in path_list)
        {
          if (System.IO.File.Exists(System.IO.Path.Combine(candidate, "Grasshopper.dll")))
            return candidate;
        }
        return "";
      }
    }

    public static string ConfigFolder
    {

      get
      {
        // Unlike the package folders, the config folder is never created here. Mac and Linux share
        // the same hidden folder under the home directory.
        switch (Platform.GetOS())
        {
          case Platform.OS.Windows:
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelteRa");
          case Platform.OS.Mac:
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".teltera");
          case Platform.OS.Linux:
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".teltera");
          default:
            return "test-config";
        }
      }
    }
  }

  /// <summary>
  /// This derives from DirectoryNotFoundException, so handlers for that type also catch it. It
  /// carries no custom message.
  /// </summary>
  [Serializable]
  public class RhinoNotFoundException : DirectoryNotFoundException
  {
    public RhinoNotFoundException()
    {
    }
  }

}
