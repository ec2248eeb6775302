/*
 * One file of a package version, built for a Rhino version and a platform. Its tag takes the form
 * that DistributionTag writes ("rh8_0-win", "any-any"), and a package file is named
 * "name-version-tag.yak"; a file without a tag is for any Rhino on any platform.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Yak
{
    public class Distribution : IComparable<Distribution>
    {
        private static readonly Regex _tag = new Regex(@"-(rh\d+_\d+|any)-(win|mac|any)\.yak$", RegexOptions.IgnoreCase);
        private static readonly Regex _rhino = new Regex(@"^rh(\d+)_(\d+)$", RegexOptions.IgnoreCase);

        /// <summary>"rhMAJOR_MINOR" or "any".</summary>
        public string RhinoVersion { get; set; } = "any";

        /// <summary>"win", "mac" or "any".</summary>
        public string Platform { get; set; } = "any";

        public string Url { get; set; }

        public DateTime CreatedAt { get; set; }

        public static Distribution FromFilename(string filename)
        {
            var dist = new Distribution();
            var match = _tag.Match(filename);
            if (match.Success)
            {
                dist.RhinoVersion = match.Groups[1].Value.ToLowerInvariant();
                dist.Platform = match.Groups[2].Value.ToLowerInvariant();
            }
            return dist;
        }

        /// <summary>
        /// The Rhino version this process runs in: the loaded RhinoCommon's, or the build constants'
        /// when no host application is loaded.
        /// </summary>
        public static System.Version GetRhinoVersion()
        {
            var host = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "RhinoCommon", StringComparison.OrdinalIgnoreCase));
            return host?.GetName().Version ?? System.Version.Parse(RhinoBuildConstants.VERSION_STRING);
        }

        [JsonIgnore]
        public System.Version Rhino
        {
            get
            {
                var match = _rhino.Match(RhinoVersion ?? "");
                return match.Success ? new System.Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value)) : null;
            }
        }

        /// <summary>
        /// Strict: the same Rhino major version, at most the running minor version. Loose: any Rhino
        /// major version up to the running one. Either way the platform must be "any" or this one.
        /// </summary>
        public bool IsCompatible(bool strict)
        {
            var os = Yak.Platform.GetOS();
            var platform = Yak.Platform.Parse(Platform);
            if (platform != Yak.Platform.OS.Other && platform != os)
                return false;

            var rhino = Rhino;
            if (rhino == null)
                return true;
            var running = GetRhinoVersion();
            return strict
                ? rhino.Major == running.Major && rhino.Minor <= running.Minor
                : rhino.Major <= running.Major;
        }

        /// <summary>
        /// Highest Rhino version first, "any" Rhino last; for the same Rhino version a platform
        /// build comes before an "any" one.
        /// </summary>
        public int CompareTo(Distribution other)
        {
            var a = Rhino;
            var b = other.Rhino;
            if (a != b)
            {
                if (a == null) return 1;
                if (b == null) return -1;
                var diff = b.CompareTo(a);
                if (diff != 0) return diff;
            }
            return (Platform == "any").CompareTo(other.Platform == "any");
        }

        public override string ToString()
        {
            return RhinoVersion + "-" + Platform;
        }
    }
}
