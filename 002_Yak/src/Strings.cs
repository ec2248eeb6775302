namespace Yak
{
	public static class Strings
	{
		public const string ManifestFilename = "manifest.yml";
	}
}
