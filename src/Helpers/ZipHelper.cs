/*
 * Zips a folder like ZipFile.CreateFromDirectory, but only the files that the filter accepts, and
 * replaces an archive that is already there.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Yak.Helpers
{
    internal static class ZipHelper
    {
        public static void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName,
            CompressionLevel compressionLevel, bool includeBaseDirectory, Encoding entryNameEncoding, Func<string, bool> filter)
        {
            var source = Path.GetFullPath(sourceDirectoryName).TrimEnd(Path.DirectorySeparatorChar);
            var root = includeBaseDirectory ? Path.GetDirectoryName(source) : source;

            using (var stream = new FileStream(destinationArchiveFileName, FileMode.Create))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, false, entryNameEncoding))
            {
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    if (!filter(file))
                        continue;
                    var entry_name = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
                    archive.CreateEntryFromFile(file, entry_name, compressionLevel);
                }
            }
        }
    }
}
