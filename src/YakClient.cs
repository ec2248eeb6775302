/*
 * Combines one or more package repositories with a local package folder. Search queries every
 * source in turn and merges the results. Install unpacks a zip that holds a manifest.yml into
 * PackageFolder/Name/Version, then writes manifest.txt in the package folder, naming the active
 * version on its first line. List and CleanUp both depend on that marker file: List reports only
 * packages whose marker points at a version folder holding a manifest.yml, and CleanUp deletes
 * package folders that have no marker and, if asked, every version folder the marker does not
 * name. Remove deletes a whole package folder, all versions included.
 */
using System.Threading.Tasks;
using Yak.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using YamlDotNet.Core;

namespace Yak
{
    /// <summary>
    /// The main Yak client, which manages local package installation
    /// and communication with one or more package repositories.
    /// </summary>
    public class YakClient : ClientBase
  {
    /// <summary>
    /// Human-readable version string representing version of this library
    /// </summary>
    public const string _human_version = "0.20.0";

    /// <summary>
    /// Backing field for PackageFolder; it stays null until it is set or first read.
    /// </summary>
    private string _package_folder;

        /// <summary>
        /// Create a client with a default connection
        /// </summary>
        [Obsolete]
    public YakClient() : this(new Connection()) { }

        /// <summary>
        /// Create a client with a connection to the given address
        /// </summary>
        [Obsolete]
    public YakClient(Uri baseAddress) : this(new Connection(baseAddress)) { }

        /// <summary>
        /// Create a Client with a given product information and the default hosting API URL 
        /// </summary>
        /// <param name="productInformation" />
        public YakClient(ProductHeaderValue productInformation)
            : this(new ApiPackageRepository(productInformation, YakApiUrl, "default"))
        { }

        /// <summary>
        /// Create a Client with a given product information and a host URL 
        /// </summary>
        /// <param name="productInformation"></param>
        public YakClient(ProductHeaderValue productInformation, Uri baseAddress)
            : this(new ApiPackageRepository(productInformation, baseAddress, "default"))
        { }

        /// <summary>
        /// Create a client from an existing connection
        /// </summary>
        [Obsolete]
    public YakClient(Connection connection) : this(new IPackageRepository[] { new ApiPackageRepository(connection, connection.BaseAddress.Host) }) { }

        /// <summary>
        /// Create a client from a single source
        /// </summary>
        /// <param name="source"></param>
        public YakClient(IPackageRepository source) : this(new[] { source }) { }

        /// <summary>
        /// Client constructor
        /// </summary>
        public YakClient(IPackageRepository[] sources) : base(sources)
        {
            // Both wrappers receive the same Sources array that was passed to the base class.
            Package = new PackagesClient(Sources);
            Version = new VersionsClient(Sources);
        }
        /// <summary>
        /// Default hosting API URL for Yak
        /// </summary>
        public static readonly Uri YakApiUrl = new Uri("https://yak.rhino3d.com");
        /// <summary>
        /// Search all sources for packages. Useful when combining local folder with remote API source.
        /// </summary>
        /// <param name="search">A criterion to search by, eg. "brick" or "rhino", or search by a tag, eg "tags:ironpython"</param>
        /// <returns>An array of <see cref="Package"/> objects, representing the search results.</returns>
        public async Task<Package[]> Search(string search)
        {
            // A failing source does not stop the others from being queried, but any failure is
            // thrown after the loop and the collected results are dropped. For example, with three
            // sources and one failure, that one exception is thrown; with two failures, an
            // AggregateException is thrown.
            Ensure.ArgumentNotNullOrEmptyString(search);
            List<Package> items = new List<Package>();
            List<Exception> ex_list = new List<Exception>();
            foreach(IPackageRepository src in Sources)
            {
                try
                {
                    Package[] results = await src.Search(search).ConfigureAwait(false);
                    // Results are added directly while the list is still empty, which includes the
                    // case where earlier sources returned nothing; after that, UnionPackages
                    // merges each further result set.
                    if (items.Count == 0) {
                        items.AddRange(results);
                    } else {
                        items.UnionPackages(results);
                    }
                }
                catch (Exception lex)
                {
                    ex_list.Add(lex);
                }
            }
            if (ex_list.Count == 1) {
                    ExceptionDispatchInfo.Capture(ex_list[0]).Throw();
            }
            if (ex_list.Count > 1) {
                    throw(new AggregateException(ex_list));
            }
            return items.ToArray();
        }

        /// <summary>
        /// Report from connection object.
        /// </summary>
        public Action<LogLevel, string> Log { set
        {
#pragma warning disable CS0618 // Type or member is obsolete
            // The same callback is assigned to every source, and there is no getter.
            foreach (var source in Sources) source.Log = value; }
#pragma warning restore CS0618 // Type or member is obsolete
        }

        /// <summary>
        /// Gets the connection HttpClient
        /// </summary>
        [Obsolete]
    public Connection Connection { get { return (Sources[0] as ApiPackageRepository)?.Connection; } }

        /// <summary>
        /// Wrapper class for package calls.
        /// </summary>
        public PackagesClient Package { get; private set; }

        /// <summary>
        /// Wrapper class for version calls.
        /// </summary>
        public VersionsClient Version { get; private set; }

        /// <summary>
        /// Get or set current credentials for all requests
        /// </summary>
        [Obsolete]
        public Credentials Credentials {
        // Returns null when the first source is not an ApiPackageRepository.
        get { return (Sources[0] as ApiPackageRepository)?.Credentials; }
        set {
            // Setting credentials is allowed only when there is exactly one source and it is an
            // API repository.
            if (Sources.Length != 1 || Sources[0] as ApiPackageRepository == null) {
                throw new InvalidOperationException("Too many sources or invalid source");
            }
            (Sources[0] as ApiPackageRepository).Credentials = value;
        }
    }

    /// <summary>
    /// Path to where local packages are installed
    /// </summary>
    public string PackageFolder {get{
        // On the first read the default is stored in the field, so later reads return that same
        // value. Setting null makes the next read fall back to the default again.
        string f = _package_folder ?? Folders.DefaultPackageFolder;
        _package_folder = f;
        return f;
    }
    set {
        _package_folder = value;
    }}

    #region Install/Uninstall
    /// <summary>
    /// Local package install.
    /// </summary>
    public void Install(string path)
        {
            Manifest manifest;
            Install(path, out manifest);
        }

    /// <summary>
    /// Local package install.
    /// </summary>
    public void Install(string path, out Manifest manifest)
        {
            // The archive must have manifest.yml at its root, and the manifest must pass IsValid
            // before anything is written.
            using (var archive = ZipFile.OpenRead(path))
            {
                var manifest_entry = archive.GetEntry(Strings.ManifestFilename);
                if (manifest_entry == null)
                {
                    throw new FileNotFoundException("No manifest file found in package.");
                }
                using (var stream = manifest_entry.Open())
                {
                    manifest = Manifest.FromStream(stream);
                }

                if (!manifest.IsValid())
                    throw new InvalidOperationException("Invalid manifest file!");

                // For example, with PackageFolder C:\pkgs, Name "foo" and Version "1.2.0", the
                // files go to C:\pkgs\foo\1.2.0.
                var outer_install_path = Path.Combine(PackageFolder, manifest.Name);
                var install_path = Path.Combine(outer_install_path, manifest.Version);

                // Rejects names or versions that would resolve outside their parent, such as ones
                // containing "..". An empty Name is rejected too: the outer path resolves to
                // C:\pkgs, which does not start with "C:\pkgs\".
                if (!IsWithinFolder(PackageFolder, outer_install_path) || !IsWithinFolder(outer_install_path, install_path))
                    throw new InvalidOperationException("Invalid manifest file!");

                // This must be read before CreateDirectory, because after that call the folder
                // always exists.
                bool isUpdate = Directory.Exists(outer_install_path);

                Directory.CreateDirectory(install_path);
                // Extracting into an empty temporary folder and then copying lets an existing
                // install of the same version be overwritten; ZipFile's ExtractToDirectory throws
                // if a target file already exists. The finally block removes the temporary folder
                // even when the extraction or the copy fails.
                var tmp = DirectoryHelper.GetTempDirectory();

                //laboriously recursively copy to install path overwriting anything there already without fail
                try
                {
                    archive.ExtractToDirectory(tmp);
                    DirectoryHelper.DirectoryCopy(tmp, install_path, true, true, true);
                }
                finally
                {
                    Directory.Delete(tmp, true);
                }

                // The marker is written only after the copy succeeds, so a failed copy leaves the
                // previous active version in place. For a new package, a failed copy leaves a
                // folder with no marker, which CleanUp later removes.
                File.WriteAllText(
                    Path.Combine(outer_install_path, "manifest.txt"),
                    manifest.Version + "\n");

                // The event is raised only after the files and the marker are in place.
                PackageInstalledEventArgs ev = new PackageInstalledEventArgs
                {
                    Name = manifest.Name,
                    Version = manifest.Version,
                    Path = install_path,
                    IsUpdate = isUpdate,
                };
                OnPackageInstalled(ev);
              }
        }

        /// <summary>
        /// A separator is appended to the base, so C:\pkgs2\foo is not treated as inside C:\pkgs.
        /// The comparison ignores case.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// <para>Event triggered when a new package has been installed successfully.</para>
        /// </summary>
        public event EventHandler<PackageInstalledEventArgs> PackageInstalled;

        /// <summary>
        /// <para>Triggers the PackageInstalled event.</para>
        /// </summary>
        /// <param name="e">Install info.</param>
        protected virtual void OnPackageInstalled(PackageInstalledEventArgs e)
        {
            // Copying the delegate to a local first keeps an unsubscribe that happens between the
            // null check and the call from causing a null dereference.
            EventHandler<PackageInstalledEventArgs> handler = PackageInstalled;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        /// <summary>
        /// Remove a local package.
        /// </summary>
        public bool Remove(string name)
        {
            // Deletes every version along with manifest.txt. Returns false, without throwing, when
            // the folder does not exist.
            string current_package_path = Path.Combine(PackageFolder, name);
            if (!Directory.Exists(current_package_path))
                return false;

            try
            {
                // A recursive delete can fail partway through, leaving some files behind; every
                // failure is reported as UninstallException with this fixed message.
                Directory.Delete(current_package_path, true);
            } catch
            {
                throw new UninstallException("Access denied. If Rhino is running, close it and try again.");
            }

            return true;
        }
    #endregion

    /// <summary>
    /// Cleans up the local package registry.
    /// This should _only_ be necessary if something went wrong during installation/uninstallation.
    /// </summary>
        public void CleanUp(
            bool removeOldVersions = false,
            Action<string> log = null
        ) {
            // A missing package folder means there is nothing to clean.
            if (!Directory.Exists(PackageFolder))
                return;

            // Loop through each package subfolder
            foreach (string dir_name in Directory.GetDirectories(PackageFolder))
            {
              // The folder name is used as the package name when calling Remove.
              string package_name = Path.GetFileName(dir_name);
              string manifest_path = Path.Combine(dir_name, "manifest.txt");

              // Remove packages whose manifest.txt has been deleted
              // This means that the uninstall process died somewhere
              if (!File.Exists(manifest_path))
              {
                log?.Invoke($"Removing uninstalled package: {package_name}");
                try {
                  // Remove's UninstallException is caught and logged so the remaining packages are
                  // still processed.
                  Remove(package_name);
                } catch (Exception ex)
                {
                  log?.Invoke($"Something went wrong cleaning up {package_name}: {ex.Message}");
                }
              }
              // Potentially remove out-of-date package directories
              else if (removeOldVersions)
              {
                // Read which subdirectory is currently active
                string current_version_subfolder;
                try {
                  // Only the trimmed first line is used, as in List. An empty file gives null, so
                  // no version folders are deleted.
                  current_version_subfolder = File.ReadLines(manifest_path).FirstOrDefault()?.Trim();
                }
                catch (Exception ex)
                {
                  log?.Invoke($"Could not read manifest for {package_name}: {ex.Message}");
                  // A marker that cannot be read skips this package entirely rather than risking
                  // deletion of the active version.
                  continue;
                }

                // Without an active version name, nothing is deleted, because otherwise every
                // subfolder would be removed.
                if (!string.IsNullOrEmpty(current_version_subfolder))
                {
                  // Loop through each subfolder
                  foreach (string subdir in Directory.GetDirectories(dir_name)) {
                    string subdir_name = Path.GetFileName(subdir);

                    // Is it the currently active version?
                    if (!string.Equals(subdir_name, current_version_subfolder, StringComparison.OrdinalIgnoreCase))
                    {
                      string full_name = package_name + "/" + subdir_name;
                      log?.Invoke("Removing inactive version: " + full_name);

                      try {
                        Directory.Delete(subdir, true);
                      } catch (Exception ex)
                      {
                        log?.Invoke($"Something went wrong cleaning up {full_name}: {ex.Message}");
                      }
                    }
                  }
                }
              }
            }
        }

    /// <summary>
    /// Install a package
    /// </summary>
    /// <param name="name"></param>
    /// <param name="version"></param>
    /// <param name="progress"></param>
    /// <returns></returns>
    [Obsolete("Use Version.Download() and Install(string) separately")]
        public async Task Install(string name, string version, IProgress<string> progress)
    {
      // Fetch info on latest version
      if (String.IsNullOrEmpty(version))
      {
        // With no version given, the latest package information is fetched, and its Name replaces
        // the caller's name as well.
        var pkg = await Package.Get(name).ConfigureAwait(false);
        version = pkg.Version;
        name = pkg.Name;
      }

      // The progress reporter is called unconditionally, so it must not be null.
      progress.Report($"Downloading {name} ({version})...");

      // Download the file
      string path = await Version.Download(name, version).ConfigureAwait(false);

      progress.Report($"Downloaded {name} ({version})");

      // Install it
      progress.Report($"Installing {name} ({version})...");

      // The downloaded file is deleted only if this install returns normally.
      Install(path);

      progress.Report($"Successfully installed {name} ({version})");

      // Clean up
      File.Delete(path);
    }

        /// <summary>
        /// List all local packages.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Package> List()
        {
            // Because this is an iterator, the folder is read only when the sequence is
            // enumerated, and again each time it is enumerated.
            if (!Directory.Exists(PackageFolder))
                yield break;

            foreach (var candidate in Directory.GetDirectories(PackageFolder))
            {
                var candidate_manifest_path = Path.Combine(candidate, "manifest.txt");

                if (File.Exists(candidate_manifest_path))
                {
                    // Packages without a marker, with an empty marker, or without a manifest.yml
                    // in the active version folder are skipped silently.
                    var manifest_lines = File.ReadAllLines(candidate_manifest_path);

                    // Read the current version path from the manifest
                    if (manifest_lines != null && manifest_lines.Length >= 1)
                    {
                        var local_version_name = manifest_lines[0].Trim();
                        var local_manifest_path = Path.Combine(candidate, local_version_name, Strings.ManifestFilename);

                        if (File.Exists(local_manifest_path))
                        {
                            // Return the relevant package from the current version path
                            Manifest manifest = Manifest.FromFile(local_manifest_path);
                            var package = manifest.ToPackage();
                            try {
                              // If the version cannot be built, the package is still returned, but
                              // without a latest version.
                              var version = manifest.ToVersion();
                              version.InstallPath = Path.Combine(candidate, local_version_name);
                              package._latest_version = version;
                            }
                            catch {} // just don't show the install path (special version)
                            yield return package;
                        }
                    }
                }
            }
    }

    /// <summary>
    /// Authenticate with Github to obtain Yak auth tokens.
    /// Opens the user's browser to the login page at yak.rhino3d.com.
    /// After completing the login flow, the auth token is saved in ~/.yak
    /// Note that on success, this will invalidate any other active auth tokens.
    /// </summary>
    public Task<User> LogIn()
    {
      // Login goes through the repository that GetSingleApiPackageRepository returns.
      return GetSingleApiPackageRepository().LogIn();
    }
  }
}
