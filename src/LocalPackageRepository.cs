/*
 * Presents a folder tree of .yak package archives as a package repository, reading each archive's
 * manifest and grouping the results into packages, versions and distributions. The first read of
 * Packages calls BuildCache. That either unpacks a persistent cache zip made earlier by
 * BuildPersistentCache or scans every .yak file under Location. Both routes apply the same
 * duplicate check and grouping rules, then sort versions and pick a current version per package.
 * The result stays in _packages for the life of the instance, and lookups, searches, icon reads
 * and downloads all query that array. Icon bytes are shared through the process-wide
 * MemoryCache.Default, keyed by name and version.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Caching;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Yak.Helpers;

namespace Yak
{
    public class LocalPackageRepository : IPackageRepository
    {
        /// <summary>
        /// Filled once by BuildCache and then reused, so archives added to or removed from disk
        /// afterwards are not seen by this instance.
        /// </summary>
        Package[] _packages;

        /// <summary>
        /// Initializes a LocalPackageRepository.
        /// </summary>
        /// <param name="path">Path to the folder of .yak files on disk.</param>
        public LocalPackageRepository(string path)
            : this(path, null, true) { }

        /// <summary>
        /// Initializes a LocalPackageRepository and sets the optional name.
        /// </summary>
        /// <param name="path">Path to the folder of .yak files on disk.</param>
        /// <param name="name">Friendly name of the repository.</param>
        public LocalPackageRepository(string path, string name)
            : this(path, name, true) { }

        /// <summary>
        /// Cleared by BuildCache when loading an icon fails because the caching assembly can't be
        /// loaded; once false, the remaining packages in the build skip icon loading.
        /// </summary>
        bool _icon_cache_enabled = true;

        /// <summary>
        /// Stores settings only; no disk access happens until Packages is first read. The two
        /// shorter constructors pass enable as true.
        /// </summary>
        public LocalPackageRepository(string path, string name, bool enable)
        {
            Location = path;
            Name = name;
            IsEnabled = enable;
        }

        internal Package[] Packages
        {
            get
            {
                // The first getter call pays for the whole scan or cache extraction; later calls
                // return the same array.
                if (_packages == null)
                    BuildCache();
                return _packages;
            }
        }

        /// <inheritdoc />
        public string Location { get; private set; }

        /// <inheritdoc />
        public string Name { get; private set; }

        /// <inheritdoc />
        public bool IsEnabled { get; set; }

        /// <inheritdoc />
        public Action<LogLevel, string> Log { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return base.ToString() + "(" + Location + ")";
        }

        /// <inheritdoc />
        public async Task<Package[]> Search(string search)
        {
            // Matches a case-insensitive substring of the package name, or any version for which
            // HasKeyword accepts the search text; e.g. "mesh" matches a package named "MeshTools".
            return (await GetAllPackages())
                .Where(p => p.Name.ToLowerInvariant().Contains(search.ToLowerInvariant())
                                || (p.Versions.Any(v => v.HasKeyword(search))))
                .ToArray();
        }

        /// <inheritdoc />
        public async Task<Package> GetPackage(string name)
        {
            try
            {
                // First throws InvalidOperationException when no name matches (ignoring case);
                // that becomes FileNotFoundException so callers see one not-found error type.
                return (await GetAllPackages())
                    .First(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            }
            catch (InvalidOperationException)
            {
                throw new FileNotFoundException("No package found by the name of '" + name + "'.");
            }
        }

        /// <inheritdoc />
        public Task<Package[]> GetAllPackages()
        {
            // Task.Run moves the possibly slow first build off the caller's thread.
            return Task.Run(() => Packages);
        }

        /// <inheritdoc />
        public async Task<Version> GetVersion(string name, string number)
        {
            var package = (await GetPackage(name).ConfigureAwait(false));
            try
            {
                // The number must equal the stored string exactly, so "1.0" does not find a
                // version stored as "1.0.0".
                return package.Versions.First(v => v.Number == number);
            }
            catch (InvalidOperationException)
            {
                throw new FileNotFoundException(
                    "No package found by the name of '" + name + "' with version number '" + number + "'.");
            }
        }

        /// <inheritdoc />
        public async Task<Version[]> GetAllVersions(string name)
        {
            var package = (await GetPackage(name).ConfigureAwait(false));
            // ToArray returns a new array, so callers can't change the package's own Versions list
            // through it.
            return package.Versions.ToArray();
        }

        /// <summary>
        /// Returns null when the version declares no icon. Otherwise the bytes come from the shared
        /// memory cache under the key name-number, the same key format TryCacheIcon uses during
        /// BuildCache, or are read from the archive and then cached. Each call wraps the bytes in a
        /// new MemoryStream, so callers may dispose it without affecting the cached array.
        /// </summary>
        public async Task<Stream> GetIconAsStream(string name, string number)
        {
            var cache = MemoryCache.Default;
            string key = $"{name}-{number}";
            byte[] bytes = cache.Get(key) as byte[];

            if (bytes == null)
            {
                var version = await GetVersion(name, number).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(version.Icon))
                    return null;

                // A distribution's Url is the full path of a .yak file on disk, so ZipFile can
                // open it directly.
                using (var archive = ZipFile.OpenRead(version.Distributions[0].Url))
                {
                    var icon_file = archive.GetEntry(version.Icon);
                    if (icon_file == null) throw new FileNotFoundException("Icon file not found in package: " + version.Icon);
                    using (var stream = icon_file.Open())
                    using (var memory_stream = new MemoryStream())
                    {
                        stream.CopyTo(memory_stream);
                        bytes = memory_stream.ToArray();
                    }
                }

                // A default CacheItemPolicy sets no expiration.
                var policy = new CacheItemPolicy();
                cache.Set(key, bytes, policy);
            }

            return new MemoryStream(bytes);
        }

        /// <inheritdoc />
        public Task<string> Download(string name, string number)
        {
            return Download(name, number, null, default(CancellationToken));
        }

        /// <inheritdoc />
        public Task<string> Download(string name, string number, IProgress<float> progress, CancellationToken ct)
        {
            // Defaults to strict compatibility checking.
            return Download(name, number, true, progress, ct);
        }

        /// <inheritdoc />
        public async Task<string> Download(string name, string number, bool strict, IProgress<float> progress, CancellationToken ct)
        {
            var version = (await GetVersion(name, number).ConfigureAwait(false));
            // Takes the first distribution that IsCompatible accepts at the given strictness;
            // because BuildCache sorted each version's distributions, earlier entries win.
            var dist = version.Distributions.FirstOrDefault(d => d.IsCompatible(strict));
            if (dist == null) throw new NoCompatibleDistributionException(version);

            // GetTempFileName already creates an empty file at this path, which is why the copy
            // must overwrite it. The caller gets a copy, not the repository's own file, and
            // nothing here deletes it.
            string path = System.IO.Path.GetTempFileName();
            File.Copy(dist.Url, path, overwrite: true);

            return path;
        }

        /// <summary>
        /// Builds _packages from one of two sources. Each distribution gets a version key of the
        /// lowercased package name plus the lowercased normalised number, e.g. "foo-1.0.0" for
        /// package Foo when the normalised number is 1.0.0, and a hash key that appends the
        /// lowercased distribution string. A repeated hash key is logged and dropped, a repeated
        /// version key adds the distribution to the existing version, and a new package name gets
        /// an empty Versions list. Versions are attached to packages only after every source is
        /// read.
        /// </summary>
        void BuildCache()
        {
            // Package names compare ignoring case, so Foo and foo merge into one package.
            var packages = new Dictionary<string, Package>(StringComparer.OrdinalIgnoreCase);
            var versions = new Dictionary<string, Version>();

            // One entry per package, version and distribution combination seen so far; a second
            // archive with the same combination elsewhere in the tree is ignored.
            var dist_hash = new HashSet<string>();

            // 1. Unzip .cache.v1.zip to directory

            var cache_zip_path = Path.Combine(Location, Strings.LocalPackageRepoCacheFilename);
            // The cache zip written by BuildPersistentCache is used when present, unless the
            // environment variable checked here is set to 1, which forces a full scan of the .yak
            // files.
            if (File.Exists(cache_zip_path) && Environment.GetEnvironmentVariable("RHINO_YAK_NO_CACHE") != "1")
            {
                Log?.Invoke(LogLevel.Debug, "Using persistent cache: " + Path.GetFullPath(cache_zip_path));
                // Extracts into the directory from DirectoryHelper.GetTempDirectory, which is
                // deleted once every entry is read.
                var temp_dir = DirectoryHelper.GetTempDirectory();

                using (var archive = System.IO.Compression.ZipFile.OpenRead(cache_zip_path))
                    archive.ExtractToDirectory(temp_dir);

                // 2. Loop over each sub directory
                var dirs = Directory.GetDirectories(temp_dir);
                // Each subdirectory holds one archive's manifest, its meta.json and, if extracted,
                // its icon; the directory name is the archive file name without .yak.
                foreach (var dir in dirs.OrderBy(x => x)) // Sort for consistency
                {
                    // Read the manifest and build the package
                    Manifest manifest;
                    var manifest_path = Path.Combine(dir, Strings.ManifestFilename);
                    manifest = Manifest.FromFile(manifest_path);

                    // Try to get the last write time, could be in a meta.json?
                    var last_write_time = DateTime.MinValue;
                    string cache_path = null;
                    var meta_json = "meta.json";
                    var meta_path = Path.Combine(dir, meta_json);
                    // Without a readable meta.json, the time stays DateTime.MinValue and the
                    // archive path falls back to the directory name; a parse failure is only
                    // logged.
                    if (File.Exists(meta_path))
                    {
                        try
                        {
                            var meta = JObject.Parse(File.ReadAllText(meta_path));
                            last_write_time = (DateTime)meta["CreatedAt"];
                            cache_path = (string)meta["Path"];
                        }
                        catch
                        {
                            Log?.Invoke(LogLevel.Warn, "Failed to read meta file: " + meta_path);
                        }
                    }

                    // Try getting the original path?

                    string path;
                    if (!String.IsNullOrEmpty(cache_path))
                    {
                        // Meta paths are stored with forward slashes; both separator kinds are
                        // mapped to the local one before joining with Location, e.g. "sub/a.yak"
                        // becomes sub\a.yak on Windows.
                        var file_name = cache_path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                        path = Path.Combine(Location, file_name);
                    }
                    else
                    {
                        // The fallback assumes the archive sits directly in Location and is named
                        // after the cache directory.
                        path = Path.Combine(Location, Path.GetFileName(dir) + ".yak");
                    }

                    if (_icon_cache_enabled && !string.IsNullOrWhiteSpace(manifest.Icon))
                    {
                        try
                        {
                            // Loads the extracted icon into the memory cache under name-version so
                            // GetIconAsStream can serve it without opening the archive. The
                            // exception filter below limits disabling to a failure to load the
                            // System.Runtime.Caching assembly; other icon errors are caught and
                            // logged inside TryCacheIcon.
                            TryCacheIcon(dir, manifest.Icon, $"{manifest.Name}-{manifest.Version}");
                        }
                        catch (FileNotFoundException ex) when (ex.FileName.StartsWith("System.Runtime.Caching, Version=4.0.0.0"))
                        {
                            // Disable icons after caching fails with a binding redirect exception.
                            Log?.Invoke(LogLevel.Debug, "Disabling icon caching because System.Runtime.Caching is missing");
                            _icon_cache_enabled = false;
                        }
                    }

                    // Uses the path and time taken from meta.json instead of reading the archive
                    // itself.
                    Populate(manifest, path, last_write_time, ref packages, ref versions, ref dist_hash);
                }

                try
                {
                    Directory.Delete(temp_dir, recursive: true);
                }
                catch
                {
                    // It's just temporary so don't worry about failure
                }
            }
            else
            {
                // Sorting the paths means the duplicate that is kept depends only on path order,
                // not on directory enumeration order.
                foreach (var filename in TraverseTree(Location, "*.yak").OrderBy(x => x))
                {
                    // Open package and read manifest
                    Manifest manifest;
                    try
                    {
                        using (var zip = System.IO.Compression.ZipFile.OpenRead(filename))
                        {
                            var manifest_entry = zip.GetEntry(Strings.ManifestFilename);
                            // Archives without a manifest, or that aren't valid zip files, are
                            // skipped without logging.
                            if (manifest_entry == null)
                                continue;
                            using (var stream = manifest_entry.Open())
                                manifest = Manifest.FromStream(stream);
                        }
                    }
                    catch (InvalidDataException)
                    {
                        continue;
                    }

                    var package = manifest.ToPackage();

                    Version version;
                    try
                    {
                        version = manifest.ToVersion();
                    }
                    catch (InvalidOperationException)
                    {
                        // Manifests that ToVersion rejects with InvalidOperationException are
                        // skipped as well.
                        continue;
                    }

                    version.LocalPath = Path.GetFullPath(filename);
                    // The file's modification time is used as the creation time of both the
                    // version and the distribution.
                    version.CreatedAt = File.GetLastWriteTime(filename);

                    VersionNumber vn;
                    VersionNumber.TryParse(version.Number, out vn);

                    var pname = package.Name;
                    // FromFilename derives the distribution from the archive's file name; its Url
                    // is then set to the full path, which Download and GetIconAsStream open.
                    var dist = Distribution.FromFilename(Path.GetFileName(filename));
                    dist.Url = Path.GetFullPath(filename);
                    dist.CreatedAt = File.GetLastWriteTime(filename);

                    var version_name = pname.ToLower() + "-" + vn.ToNormalisedString().ToLower();
                    var hash_key = version_name + "-" + dist.ToString().ToLower();

                    if (!dist_hash.Add(hash_key))
                    {
                        Log?.Invoke(LogLevel.Warn, string.Format("Ignoring duplicate package '{0}' ({1}, {2}) at {3}",
                            package.Name, version.Number, dist, Path.GetFullPath(filename)));
                        continue;
                    }

                    if (!packages.ContainsKey(pname))
                    {
                        package.Versions = new List<Version>();
                        packages.Add(pname, package);
                    }

                    // A further archive for an already seen version only adds its distribution;
                    // the version object from the first archive is kept.
                    if (versions.ContainsKey(version_name))
                    {
                        versions[version_name].Distributions.Add(dist);
                        continue;
                    }

                    version.Distributions = new List<Distribution>() { dist };
                    versions.Add(version_name, version);
                }
            }

            foreach (var version in versions.Values)
            {
                version.Distributions.Sort(); // highest platform support first

                // CreatedAt becomes the earliest distribution time and UpdatedAt the latest.
                var ordered = version.Distributions.OrderBy(x => x.CreatedAt);
                version.CreatedAt = ordered.First().CreatedAt;
                version.UpdatedAt = ordered.Last().CreatedAt;

                // packages is keyed ignoring case, so this finds the package even if the version's
                // Name differs in case from the first manifest seen.
                packages[version.Name].Versions.Add(version);
            }

            var pkgs = packages.Values;
            foreach (var p in pkgs)
            {
                // Versions are ordered newest first by parsed version number.
                var vs = p.Versions.OrderByDescending(v => v.NumberAsVersionNumber).ToList();
                p.Versions = vs;
                // The current version is the highest stable one, or the highest prerelease when
                // none is stable; e.g. with 2.0 as a prerelease and 1.5 stable, Version is 1.5.
                p.Version = vs.FirstOrDefault(v => !v.Prerelease)?.Number ?? vs.First().Number;
            }

            // The final array is ordered by package name.
            _packages = pkgs.OrderBy(p => p.Name).ToArray();
        }

        /// <summary>
        /// Reads an extracted icon file into the shared memory cache under key. Any read error is
        /// logged at debug level and reported as false, which BuildCache does not check.
        /// </summary>
        bool TryCacheIcon(string path, string filename, string key)
        {
            try
            {
                var cache = MemoryCache.Default;
                using (var f = File.OpenRead(Path.Combine(path, filename)))
                using (var stream = new MemoryStream())
                {
                    f.CopyTo(stream);
                    byte[] bytes = stream.ToArray();
                    var policy = new CacheItemPolicy();

                    cache.Set(key, bytes, policy);
                }
            }
            catch
            {
                Log?.Invoke(LogLevel.Debug, "Failed to cache icon: " + filename);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the persistent cache zip into root. For each .yak archive with a manifest, a
        /// folder named after the archive file holds the manifest, the icon if present, and
        /// meta.json with the modification time and the path relative to root. The folders are
        /// staged in root/.cache-tmp, zipped, and the staging folder removed. BuildCache later
        /// reads this zip instead of opening each archive. Returns the zip's path.
        /// </summary>
        public static string BuildPersistentCache(string root, Action<LogLevel, string> log = null)
        {
            if (log != null) log(LogLevel.Info, "Building cache for local package repository in " + root);

            var tempPath = Path.Combine(root, ".cache-tmp");
            Directory.CreateDirectory(tempPath);

            // Keyed by file name without extension, ignoring case, because that name becomes the
            // cache folder; of two archives with the same file name in different subfolders, the
            // first in sorted path order is kept.
            var dist_hash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var filename in TraverseTree(root, "*.yak").OrderBy(x => x))
            {
                var pkgname = Path.GetFileNameWithoutExtension(filename);

                try
                {
                    JObject meta;
                    string meta_path;
                    using (var zip = ZipFile.OpenRead(filename))
                    {
                        var manifest_entry = zip.GetEntry(Strings.ManifestFilename);
                        if (manifest_entry == null)
                            continue;

                        if (!dist_hash.Add(pkgname))
                        {
                            if (log != null)
                                log(LogLevel.Warn, "Ignoring duplicate package '" + pkgname + "' at " + filename);
                            continue;
                        }

                        var pkg_dir = Path.Combine(tempPath, pkgname);
                        Directory.CreateDirectory(pkg_dir);

                        var manifest_path = Path.Combine(pkg_dir, Strings.ManifestFilename);
                        // The manifest is extracted as a file for the cache and also parsed from
                        // the entry to learn the icon name.
                        manifest_entry.ExtractToFile(manifest_path, overwrite: true);
                        if (log != null) log(LogLevel.Info, manifest_path);

                        Manifest manifest;
                        using (var stream = manifest_entry.Open())
                            manifest = Manifest.FromStream(stream);

                        // Extract icon file if it's there
                        if (!String.IsNullOrWhiteSpace(manifest.Icon))
                        {
                            var icon_file = zip.GetEntry(manifest.Icon);
                            var icon_path = Path.Combine(pkg_dir, manifest.Icon);
                            // The icon is extracted only when its resolved path stays inside the
                            // package folder, so an icon name with ".." parts or an absolute path
                            // can't write outside it. The trailing separator stops a sibling
                            // folder such as pkgX from passing the prefix check for pkg.
                            var pkg_root = Path.GetFullPath(pkg_dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            if (icon_file != null
                                && Path.GetFullPath(icon_path).StartsWith(pkg_root, StringComparison.OrdinalIgnoreCase))
                            {
                                icon_file.ExtractToFile(icon_path, overwrite: true);
                                if (log != null) log(LogLevel.Info, icon_path);
                            }
                        }
                    }

                    // Write some meta information to be written into the JSON file for the cache
                    meta = new JObject()
                    {
                        { "CreatedAt", File.GetLastWriteTime(filename) },
                        { "Path", GetRelativePath(root, filename) },
                    };

                    // meta.json is written after the archive is closed; CreatedAt and Path are
                    // what BuildCache reads back to restore the time and locate the archive.
                    meta_path = Path.Combine(tempPath, pkgname, "meta.json");
                    File.WriteAllText(meta_path, meta.ToString());
                    if (log != null) log(LogLevel.Info, meta_path);

                }
                catch (System.IO.InvalidDataException)
                {
                    // A file that isn't a valid zip is logged and left out of the cache; other
                    // exceptions end the whole build.
                    if (log != null) log(LogLevel.Error, "Error reading " + filename);
                    continue;
                }
            }

            var zippath = Path.Combine(root, Strings.LocalPackageRepoCacheFilename);
            ZipHelper.CreateFromDirectory(tempPath, zippath, CompressionLevel.Optimal, false, System.Text.Encoding.UTF8, _ => true);
            if (log != null) log(LogLevel.Info, zippath);

            try
            {
                Directory.Delete(tempPath, recursive: true);
            }
            catch
            {
                // It's just for caching, don't worry if it's not deleted
            }

            return zippath;
        }

        /// <summary>
        /// Returns path relative to root with forward slashes, e.g. root C:\repo and path
        /// C:\repo\sub\a.yak give "sub/a.yak". A path outside root comes back as its full path with
        /// forward slashes. The prefix check is ordinal, so it is case-sensitive.
        /// </summary>
        private static string GetRelativePath(string root, string path)
        {
            var folder = Path.GetFullPath(root);
            // Appending the separator keeps C:\repo2\x from counting as inside C:\repo.
            if (folder[folder.Length - 1] != Path.DirectorySeparatorChar)
                folder += Path.DirectorySeparatorChar;

            var fullPath = Path.GetFullPath(path);
            if (fullPath.StartsWith(folder, StringComparison.Ordinal))
            {
                var relativePath = fullPath.Substring(folder.Length);
                return relativePath.Replace('\\', '/');
            }

            return fullPath.Replace('\\', '/');
        }

        /// <summary>
        /// Traverses tree from root and returns FileSystemInfo as IEnumerable along the way.
        /// </summary>
        /// <param name="root">Path of root directory.</param>
        /// <returns>FileSystemInfo as IEnumerable.</returns>
        /// <seealso cref="http://stackoverflow.com/a/929265"/>
        public static IEnumerable<string> TraverseTree(string root, string searchPattern)
        {
            // Iterative depth-first walk with an explicit stack. Because this is an iterator, the
            // missing-root exception and all directory reads happen only when enumeration starts,
            // not when the method is called.
            var dirs = new Stack<string>(20);

            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException("Could not find a part of the path '" + root + "'.");

            dirs.Push(root);
            while (dirs.Count > 0)
            {
                string dir;
                string[] subDirs;

                dir = dirs.Pop();
                try
                {
                    // A directory whose subdirectories or files can't be listed is skipped
                    // entirely, along with its files and everything below it.
                    subDirs = Directory.GetDirectories(dir);
                }
                // Thrown if we do not have discovery permission on the directory.
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                // Thrown if another process has deleted the directory after we retrieved its name.
                catch (DirectoryNotFoundException)
                {
                    continue;
                }

                string[] files = null;
                try
                {
                    files = Directory.GetFiles(dir, searchPattern);
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    continue;
                }

                // A directory's files are yielded before its subdirectories are pushed; popping
                // visits the last listed subdirectory first, so callers sort the results when
                // order matters.
                foreach (var file in files)
                {
                    yield return file;
                }

                // Push the subdirectories onto the stack for traversal.
                // This could also be done before handing the files.
                foreach (string subDir in subDirs)
                    dirs.Push(subDir);
            }
        }

        /// <summary>
        /// Adds one manifest read from the persistent cache to the caller's packages, versions and
        /// dist_hash collections, following the same rules as the scan branch of BuildCache. path
        /// is the archive's location under Location and lastWriteTime comes from meta.json.
        /// Versions rejected by ToVersion, and duplicates, are skipped.
        /// </summary>
        private void Populate(Manifest manifest, string path, DateTime lastWriteTime, ref Dictionary<string, Package> packages,
            ref Dictionary<string, Version> versions, ref HashSet<string> dist_hash)
        {
            var package = manifest.ToPackage();

            Version version;
            try
            {
                version = manifest.ToVersion();
            }
            catch (InvalidOperationException)
            {
                return;
            }

            version.LocalPath = Path.GetFullPath(path);
            // Unlike the scan branch, the time comes from meta.json, or is DateTime.MinValue when
            // that was missing.
            version.CreatedAt = lastWriteTime;

            VersionNumber vn;
            VersionNumber.TryParse(version.Number, out vn);

            var pname = package.Name;
            var dist = Distribution.FromFilename(Path.GetFileName(path));
            dist.Url = Path.GetFullPath(path);
            dist.CreatedAt = lastWriteTime;

            var version_name = pname.ToLower() + "-" + vn.ToNormalisedString().ToLower();
            var hash_key = version_name + "-" + dist.ToString().ToLower();

            if (!dist_hash.Add(hash_key))
            {
                Log?.Invoke(LogLevel.Warn, string.Format("Ignoring duplicate package '{0}' ({1}, {2}) at {3}",
                    package.Name, version.Number, dist, Path.GetFullPath(path)));
                return;
            }

            if (!packages.ContainsKey(pname))
            {
                package.Versions = new List<Version>();
                packages.Add(pname, package);
            }

            if (versions.ContainsKey(version_name))
            {
                versions[version_name].Distributions.Add(dist);
                return;
            }

            version.Distributions = new List<Distribution>() { dist };
            versions.Add(version_name, version);
        }
    }
}
