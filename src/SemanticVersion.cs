/*
 * A semantic version (major.minor.patch[-prerelease][+build]); parsing and ordering are handed on
 * to the SemanticVersioning package. The normalised text leaves out the build metadata, which
 * plays no part in ordering.
 */
namespace Yak
{
    public class SemanticVersion : System.IComparable<SemanticVersion>
    {
        /// <summary>
        /// Every property, comparison and text form reads from this parsed value.
        /// </summary>
        private readonly SemanticVersioning.Version _version;

        private SemanticVersion(SemanticVersioning.Version version)
        {
            _version = version;
        }

        /// <summary>
        /// Empty prerelease or build text is stored as null, the same as having none.
        /// </summary>
        public SemanticVersion(int major, int minor, int patch, string prerelease, string build)
            : this(new SemanticVersioning.Version(major, minor, patch,
                string.IsNullOrEmpty(prerelease) ? null : prerelease,
                string.IsNullOrEmpty(build) ? null : build))
        {
        }

        public int Major => _version.Major;
        public int Minor => _version.Minor;
        public int Patch => _version.Patch;
        public string Prerelease => _version.PreRelease;
        public string Build => _version.Build;

        public static bool TryParse(string str, out SemanticVersion version)
        {
            version = null;
            // On failure, version stays null and false is returned.
            if (!SemanticVersioning.Version.TryParse(str, out var parsed))
                return false;
            version = new SemanticVersion(parsed);
            return true;
        }

        /// <summary>
        /// The text comes from the library's own formatting, unlike ToNormalisedString, which is
        /// built here.
        /// </summary>
        public override string ToString() => _version.ToString();

        public string ToNormalisedString()
        {
            var text = $"{Major}.{Minor}.{Patch}";
            // Example: 1.2.3-beta+7 gives 1.2.3-beta, and 1.2.3+7 gives 1.2.3.
            return string.IsNullOrEmpty(Prerelease) ? text : text + "-" + Prerelease;
        }

        /// <summary>
        /// other must not be null, because its inner version is read directly and ordering follows
        /// the library's rules.
        /// </summary>
        public int CompareTo(SemanticVersion other) => _version.CompareTo(other._version);
    }
}
