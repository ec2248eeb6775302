using System;
using System.IO;

namespace Yak.Helpers
{
  internal class DirectoryHelper
  {
    public static string GetTempDirectory()
    {
      return Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName())).FullName;
    }

    /// <summary>
    /// Copies a directory with all its files.
    /// </summary>
    /// <param name="sourceDirName">Source directory.</param>
    /// <param name="destDirName">Destination directory.</param>
    /// <param name="recursive">True if copies sub directories too</param>
    /// <param name="overwrite">True if this method overwrites the existing file.</param>
    /// <param name="continueOnError">True to skip files that the copy system fails to copy, 
    /// such as files that are in use. False to raise an Exception when that happens.</param>
    public static void DirectoryCopy(
        string sourceDirName, string destDirName, bool recursive = true, bool overwrite = false, bool continueOnError = false)
    {
      DirectoryInfo dir = new DirectoryInfo(sourceDirName);
      if (!dir.Exists)
        throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);

      DirectoryInfo[] dirs = dir.GetDirectories();
      // If the destination directory doesn't exist, create it.
      System.IO.Directory.CreateDirectory(destDirName);

      // Get the files in the directory and copy them to the new location.
      FileInfo[] files = dir.GetFiles();
      foreach (FileInfo file in files)
      {
        string temppath = System.IO.Path.Combine(destDirName, file.Name);
        try
        {
          file.CopyTo(temppath, overwrite);
        }
        catch (System.IO.IOException)
        {
          if (!continueOnError)
            throw;
          continue; // skip copying this file
        }
      }

      // If copying subdirectories, copy them and their contents to new location.
      if (recursive)
      {
        foreach (DirectoryInfo subdir in dirs)
        {
          string temppath = System.IO.Path.Combine(destDirName, subdir.Name);
          DirectoryCopy(subdir.FullName, temppath, recursive, overwrite, continueOnError);
        }
      }
    }
  }
}
