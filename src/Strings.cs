/*
 * Shared file names for package manifests and the local repository cache.
 */
namespace Yak
{
  public static class Strings
  {
    public const string ManifestFilename = "manifest.yml";
    public const string LocalPackageRepoCacheFilename = ".cache.v1.zip";
  }
}
