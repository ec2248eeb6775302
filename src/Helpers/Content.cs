/*
 * Finds plug-in inspectors for a path: a single .rhp or .gha file, or a folder whose own plug-ins
 * come first, followed by those in target-framework subfolders such as net48 or net7.0. The
 * results come from lazy iterators, so folders are listed and plug-ins inspected only as the
 * caller enumerates. GetInspector stops at the first result. GetInspectors and GetMessages go
 * through all of them, and GetMessages turns an inspection that throws into an error message
 * instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Yak.Inspectors;

namespace Yak.Helpers
{
  using Version = System.Version;

  public static class Content
  {
    /// <summary>
    /// Accepts "net" plus either 4 and one or two more digits (net48, net472), or major.minor with
    /// an optional dash suffix and dotted version (net7.0, net7.0-windows10.0). "netstandard2.0"
    /// fails because a digit must follow "net".
    /// </summary>
    private static readonly Regex TargetFrameworkFolderRegex = new Regex(@"^net((4\d\d?)|(\d+\.\d+(-\w+((\d+\.)*\d+)?)?))$");

    static internal bool IsTargetFrameworkFolder(string name)
    {
      return TargetFrameworkFolderRegex.IsMatch(name);
    }

    public static IInspector GetInspector(string path)
    {
      return GetInspectorsInternal(path, false).FirstOrDefault();
    }

    public static IEnumerable<IInspector> GetInspectors(string path)
    {
      return GetInspectorsInternal(path, true);
    }

    private static IEnumerable<IInspector> GetInspectorsInternal(string path, bool returnAll)
    {
      // Any path that is not an existing file is treated as a directory. The Directory calls throw
      // if it isn't one, but only when enumeration reaches them.
      if (File.Exists(path))
      {
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
          case ".rhp":
            yield return new RhinoPlugInInspector(path);
            break;
          case ".gha":
            yield return new GrasshopperAssemblyInspector(path);
            break;
          default:
            Console.WriteLine("WARNING: Input file must be an .rhp or .gha");
            break;
        }
      }
      else
      {
        foreach (var inspector in GetDirectoryInspectors(path))
        {
          if (inspector != null)
            yield return inspector;
        }

        // Only immediate subfolders are considered, sorted by name, so net48 is scanned before
        // net7.0.
        var directories = Directory.GetDirectories(path, "net*", SearchOption.TopDirectoryOnly)
            .Select(d => (path: d, name: System.IO.Path.GetFileName(d)))
            .Where(d => IsTargetFrameworkFolder(d.name))
            .OrderBy(d => d.name)
            .ToList();

        var inspectors = ScanDirectories(directories, returnAll);
        foreach (var i in inspectors)
          yield return i;
      }
    }

    /// <summary>
    /// With returnAll set, every inspector from every folder is yielded in order. Otherwise each
    /// one is inspected, and only the one with the highest RhinoSdkReferenceVersion is yielded,
    /// after all folders are scanned. On a tie the earlier folder wins because the comparison is
    /// strict. Example: net48 holding a plug-in that references 7.0 and net7.0 holding one that
    /// references 8.0 yields the net7.0 one.
    /// </summary>
    static IEnumerable<IInspector> ScanDirectories(List<(string path, string name)> directories, bool returnAll)
    {
      Version lastVersion = null;
      IInspector inspector = null;
      foreach (var dir in directories)
      {
        foreach (var i in GetDirectoryInspectors(dir.path))
        {
          if (returnAll)
          {
            yield return i;
            continue;
          }

          var info = i.Inspect();
          if (info == null)
            continue;
          if (lastVersion == null || info.RhinoSdkReferenceVersion > lastVersion)
          {
            inspector = i;
            lastVersion = info.RhinoSdkReferenceVersion;
          }
        }
      }
      if (inspector != null)
        yield return inspector;
    }

    /// <summary>
    /// Yields .rhp files, then .rhp folders (bundles), then .gha files, from this folder only and
    /// never its subfolders.
    /// </summary>
    static IEnumerable<IInspector> GetDirectoryInspectors(string path)
    {
      var rhps = Directory.GetFiles(path, "*.rhp", SearchOption.TopDirectoryOnly);
      if (rhps.Length > 0)
      {
        foreach (var file in rhps)
          yield return new RhinoPlugInInspector(file);
      }

      rhps = Directory.GetDirectories(path, "*.rhp", SearchOption.TopDirectoryOnly);
      if (rhps.Length > 0)
      {
        foreach (var dir in rhps)
          yield return new RhinoPlugInInspector(dir);
      }

      rhps = Directory.GetFiles(path, "*.gha", SearchOption.TopDirectoryOnly);
      if (rhps.Length > 0)
      {
        foreach (var file in rhps)
          yield return new GrasshopperAssemblyInspector(file);
      }
    }

    public static IEnumerable<InspectionMessage> GetMessages(string path)
    {
      foreach (var inspector in GetInspectors(path))
      {
        InspectionInfo info = null;
        InspectionMessage message = null;
        try
        {
          info = inspector.Inspect();
        }
        catch (Exception e)
        {
          // The exception becomes an error message, and the loop moves on to the next inspector.
          message = new InspectionMessage(LogLevel.Error, e.Message);
        }
        if (message != null)
          yield return message;
        if (info?.Messages != null)
        {
          foreach (var m in info.Messages)
            yield return m;
          info = null;
        }
      }
    }
  }
}
