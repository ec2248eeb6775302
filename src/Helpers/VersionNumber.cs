using System;
using SemanticVersioning;
using System.Text.RegularExpressions;

namespace Yak.Helpers
{
	public class VersionNumber
	{
		internal VersionNumber() { /* static only*/}

		public static bool IsValid(string version_string)
		{
			try
			{
				new SemanticVersioning.Version(version_string);
			}
			catch (ArgumentException)
			{
				return false;
			}
			return true;
		}

		public static string TryParse(string version_string)
		{
			if (IsValid(version_string))
			{
				return version_string;
			}
			return null;
		}

		/// <summary>
		/// Four-component version number (e.g. produced by .NET project templates) to Semantic Version
		/// </summary>
		public static string FromMsftVersionNumber(string version_string)
		{
			if (Regex.IsMatch(version_string, @"\d+\.\d+\.\d+\.\d+"/*NO_LOC*/))
			{
				System.Version version = System.Version.Parse(version_string);
				// FYI: MSFT 'Convert File Version to a Semantic Version' would have you put $MAJOR.$MINOR.$PATCH-$BUILD which is not a valid x.y.z version string
				// FYI: MSBUILD https://msdn.microsoft.com/en-us/library/vstudio/7f639bf4(v=vs.120).aspx would simply have the metadata as $MAJOR.$MINOR.$BUILD-$REVISION
				return string.Format("{0}.{1}.{2}+{3}"/*NO_LOC*/, version.Major, version.Minor, version.Build, version.Revision);
			}

			return null;
		}
	}
}
