/*
 * Creates throwaway folders and writes small `.yak` zip archives into them. Each archive holds a
 * `manifest.yml`, an optional `icon.png` and a `plugin.txt` entry. A version and tag in the file
 * name let one folder hold several versions and distributions of one package.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Yak.Tests
{
    /// <summary>Temp folders and .yak files built in the test itself.</summary>
    public static class PackageFiles
    {
        public static string NewFolder()
        {
            // The GUID in "N" form gives a new, empty folder under a shared `yak-tests` directory
            // on each call; nothing here deletes it.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "yak-tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string Make(string folder, string name, string version, string tag = null,
            string keywords = "[]", byte[] icon = null, string manifest = null)
        {
            // For example, "door", "1.0.0" and tag "rh8_0-any" give `door-1.0.0-rh8_0-any.yak`,
            // and with no tag `door-1.0.0.yak`.
            var file = Path.Combine(folder, name + "-" + version + (tag == null ? "" : "-" + tag) + ".yak");
            // `ZipArchiveMode.Create` writes a new file, so repeating the same name, version and
            // tag in one folder fails.
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                var entry = zip.CreateEntry("manifest.yml");
                using (var writer = new StreamWriter(entry.Open()))
                    writer.Write(manifest ?? $"name: {name}\nversion: {version}\nauthors:\n- Ann\ndescription: A test package\n"
                        + $"keywords: {keywords}\n" + (icon != null ? "icon: icon.png\n" : ""));
                if (icon != null)
                    using (var s = zip.CreateEntry("icon.png").Open())
                        s.Write(icon, 0, icon.Length);
                // The archive holds the package name as a payload entry next to the manifest.
                using (var w = new StreamWriter(zip.CreateEntry("plugin.txt").Open()))
                    w.Write(name);
            }
            return file;
        }
    }
}
