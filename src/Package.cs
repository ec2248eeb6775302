/*
 * A package and its versions. Version holds the number of the newest release; _latest_version is
 * the installed version that YakClient.List fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Yak
{
    public class Package
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public List<string> Authors { get; set; }

        public string Url { get; set; }

        public string Version { get; set; }

        public List<Version> Versions { get; set; }

        [JsonIgnore]
        internal Version _latest_version;

        public override string ToString()
        {
            return Name + " (" + Version + ")";
        }
    }

    public static class PackageExtensions
    {
        /// <summary>
        /// Adds the packages whose names the list does not hold yet; on a repeated name the package
        /// already in the list wins.
        /// </summary>
        public static void UnionPackages(this List<Package> packages, IEnumerable<Package> others)
        {
            foreach (var package in others)
            {
                if (!packages.Any(p => string.Equals(p.Name, package.Name, StringComparison.OrdinalIgnoreCase)))
                    packages.Add(package);
            }
        }
    }
}
