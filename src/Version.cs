/*
 * One version of a package, with the distributions (files per Rhino version and platform) that
 * carry it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Yak
{
    public class Version
    {
        public string Name { get; set; }

        public string Number { get; set; }

        public string Description { get; set; }

        public List<string> Authors { get; set; }

        public string Url { get; set; }

        public List<string> Keywords { get; set; }

        public string Icon { get; set; }

        public List<Distribution> Distributions { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// These paths are local only and are left out of JSON.
        /// </summary>
        [JsonIgnore]
        public string LocalPath { get; set; }

        [JsonIgnore]
        public string InstallPath { get; set; }

        /// <summary>
        /// Number is parsed again on each read; a null or unparsable Number gives null rather than
        /// throwing.
        /// </summary>
        [JsonIgnore]
        public VersionNumber NumberAsVersionNumber => (VersionNumber)Number;

        /// <summary>
        /// A Number that does not parse counts as a release, not a prerelease.
        /// </summary>
        [JsonIgnore]
        public bool Prerelease => NumberAsVersionNumber?.IsPrerelease ?? false;

        public bool HasKeyword(string keyword)
        {
            // Null Keywords gives false, and matching ignores case.
            return Keywords != null && Keywords.Any(k => string.Equals(k, keyword, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return Name + " " + Number;
        }
    }

    /// <summary>
    /// Two versions are equal when their package names match, ignoring case, and their numbers
    /// stand for the same version.
    /// </summary>
    public class VersionComparer : IEqualityComparer<Version>
    {
        public bool Equals(Version x, Version y)
        {
            // Two nulls are equal, and a null is never equal to a non-null version.
            if (x == null || y == null)
                return x == y;
            if (!string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase))
                return false;
            var a = x.NumberAsVersionNumber;
            var b = y.NumberAsVersionNumber;
            return a != null && b != null ? a.Equals(b) : x.Number == y.Number;
        }

        public int GetHashCode(Version obj)
        {
            var number = obj.NumberAsVersionNumber?.ToNormalisedString() ?? obj.Number ?? "";
            return ((obj.Name ?? "").ToLowerInvariant() + "-" + number).GetHashCode();
        }
    }
}
