using System.IO;
using System.Xml;

namespace Yak.Helpers
{
  internal static class MacBundle
  {
    // Finds the binary of a plug-in bundle folder, either next to the bundle's name or
    // under Contents/MacOS.
    public static bool TryGetExecutable(string bundlePath, out string executable)
    {
      executable = null;
      if (!Directory.Exists(bundlePath))
        return false;

      string name = Path.GetFileName(bundlePath);
      string flat = Path.Combine(bundlePath, name);
      if (File.Exists(flat))
      {
        executable = flat;
        return true;
      }

      string innerPath = Path.Combine(bundlePath, "Contents", "MacOS");
      if (!Directory.Exists(innerPath))
        return false;

      // CFBundleExecutable is the bundle's own statement of which binary is the bundle -
      // it isn't necessarily named after the bundle, and a bundle can ship other Mach-O
      // files (plug-in-owned dylibs) in the same folder.
      string plist = Path.Combine(bundlePath, "Contents", "Info.plist");
      string inner = Path.Combine(innerPath, ReadBundleExecutableName(plist) ?? Path.GetFileNameWithoutExtension(name));
      if (File.Exists(inner))
      {
        executable = inner;
        return true;
      }

      try
      {
        string[] candidates = Directory.GetFiles(innerPath);
        if (candidates.Length == 1)
        {
          executable = candidates[0];
          return true;
        }
      }
      catch (System.UnauthorizedAccessException)
      {
      }
      catch (IOException)
      {
      }

      return false;
    }

    private static string ReadBundleExecutableName(string plistPath)
    {
      try
      {
        if (!File.Exists(plistPath))
          return null;

        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        var doc = new XmlDocument { XmlResolver = null };
        using (var reader = XmlReader.Create(plistPath, settings))
          doc.Load(reader);

        var keys = doc.SelectNodes("/plist/dict/key");
        if (keys == null)
          return null;

        foreach (XmlNode key in keys)
        {
          if (key.InnerText != "CFBundleExecutable")
            continue;

          XmlNode value = key.NextSibling;
          while (value != null && value.NodeType != XmlNodeType.Element)
            value = value.NextSibling;
          return value?.Name == "string" ? value.InnerText : null;
        }
      }
      catch (XmlException)
      {
      }
      catch (IOException)
      {
      }
      catch (System.UnauthorizedAccessException)
      {
      }
      return null;
    }
  }
}
