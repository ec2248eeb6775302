using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Yak.Helpers;

namespace Yak
{
    public class YakClient : ClientBase
    {
        public const string _human_version = "0.19.1";

        public static readonly Uri YakApiUrl = new Uri("https://packages.example");

        string _package_folder;

        public event EventHandler<PackageInstalledEventArgs> PackageInstalled;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the YakClient class.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// If product headers have not been set this call fails with an exception.</exception>
        [Obsolete]
        public YakClient()
            : this(new Connection())
        { }

        /// <summary>
        /// Initializes a new instance of the YakClient class and sets the base address.
        /// </summary>
        /// <param name="baseAddress">The address to connect to.</param>
        /// <exception cref="InvalidOperationException">
        /// If product headers have not been set this call fails with an exception.</exception>
        [Obsolete]
        public YakClient(Uri baseAddress)
            : this(new Connection(baseAddress)) { }

        /// <summary>
        /// Initializes a new instance of the YakClient class and sets
        /// the product information used when communicating with the server api.
        /// </summary>
        /// <param name="productInformation">
        /// Information about the product utilizing the Yak API.</param>
        /// <exception cref="InvalidOperationException">
        /// If productInformation is invalid.</exception>
        public YakClient(ProductHeaderValue productInformation)
            : this(new ApiPackageRepository(productInformation, YakApiUrl, "default")) { }

        /// <summary>
        /// Initializes a new instance of the YakClient class and sets the base address
        /// and the product information used when communicating with the server api.
        /// </summary>
        /// <param name="productInformation">
        /// Information about the product utilizing the Yak API.</param>
        /// <param name="baseAddress">The address of the server to communicate with.</param>
        /// <exception cref="InvalidOperationException">
        /// If productInformation is invalid.</exception>
        public YakClient(ProductHeaderValue productInformation, Uri baseAddress)
            : this(new ApiPackageRepository(productInformation, baseAddress, "default")) { }

        /// <summary>
        /// Initializes a new instance of the YakClient class and sets the base address.
        /// </summary>
        /// <param name="connection">The connection parameters.</param>
        /// <exception cref="InvalidOperationException">
        /// If product headers have not been set on the connection this call fails with an exception.</exception>
        [Obsolete]
        public YakClient(Connection connection)
            : this(new[] { new ApiPackageRepository(connection, connection.BaseAddress.Host) })
        { }

        /// <summary>
        /// Initializes a new instance of the YakClient class with the specified source.
        /// </summary>
        /// <param name="source">Yak package repository to use as a source</param>
        public YakClient(IPackageRepository source)
            : this(new IPackageRepository[] { source }) { }

        /// <summary>
        /// Initializes a new instance of the YakClient class with the specified sources.
        /// </summary>
        /// <param name="sources">Yak package repositories to use as sources</param>
        public YakClient(IPackageRepository[] sources)
            : base(sources)
        {
            Package = new PackagesClient(Sources);
            Version = new VersionsClient(Sources);
        }

        #endregion

        /// <summary>
        /// Gets a list of matching packages from the repository.
        /// </summary>
        public async Task<Package[]> Search(string search)
        {
            Ensure.ArgumentNotNullOrEmptyString(search);

            var items = new List<Package>();
            var ex_list = new List<Exception>();
            foreach (var source in Sources)
            {
                try
                {
                    var results = await source.Search(search).ConfigureAwait(false);
                    if (items.Count == 0)
                        items.AddRange(results);
                    else
                        items.UnionPackages(results);
                }
                catch (Exception ex)
                {
                    ex_list.Add(ex);
                }
            }

            if (ex_list.Count == 1)
                throw ex_list[0];
            if (ex_list.Count > 1)
                throw new AggregateException(ex_list);

            return items.ToArray();
        }

        /// <summary>
        /// Gets or sets a delegate to call when logging information.
        /// </summary>
        public Action<LogLevel, string> Log
        {
            set
            {
                foreach (var source in Sources)
                {
                    source.Log = value;
                }
            }
        }

        /// <summary>
        /// HTTP connection utilized when interacting with Yak.
        /// </summary>
        [Obsolete]
        public Connection Connection
        {
            get { return (Sources[0] as ApiPackageRepository)?.Connection; }
        }

        /// <summary>
        /// Gets a client for package operations.
        /// </summary>
        public PackagesClient Package { get; private set; }

        /// <summary>
        /// Gets a client for version operations.
        /// </summary>
        public VersionsClient Version { get; private set; }

        /// <summary>
        /// Credentials utilized against the Yak API.
        /// </summary>
        [Obsolete]
        public Credentials Credentials
        {
            get
            {
                return (Sources[0] as ApiPackageRepository)?.Credentials;
            }
            set
            {
                if (Sources.Length != 1 || !(Sources[0] is ApiPackageRepository as_api))
                    throw new InvalidOperationException("Too many sources or invalid source");

                as_api.Credentials = value;
            }
        }

        /// <summary>
        /// Path to the install directory.
        /// </summary>
        public string PackageFolder
        {
            get { return _package_folder = _package_folder ?? Folders.DefaultPackageFolder; }
            set { _package_folder = value; }
        }

        /// <summary>
        /// Installs a package to Yak's user package folder.
        /// </summary>
        /// <param name="path">File system path to the package .yak file.</param>
        public void Install(string path)
        {
            Manifest manifest;
            Install(path, out manifest);
        }

        /// <summary>
        /// Installs a package to Yak's user package folder.
        /// </summary>
        /// <param name="path">File system path to the package .yak file.</param>
        /// <param name="manifest">The manifest of the installed package</param>
        public void Install(string path, out Manifest manifest)
        {
            using (var archive = ZipFile.OpenRead(path))
            {
                var manifest_entry = archive.GetEntry("manifest.yml");
                if (manifest_entry == null)
                    throw new FileNotFoundException("No manifest file found in package.");

                using (var stream = manifest_entry.Open())
                    manifest = Yak.Manifest.FromStream(stream);

                if (!manifest.IsValid())
                    throw new InvalidOperationException("Invalid manifest file!");

                if (!IsPlainFolderName(manifest.Name) || !IsPlainFolderName(manifest.Version))
                    throw new InvalidOperationException("Invalid manifest file!");

                var package_folder = System.IO.Path.Combine(PackageFolder, manifest.Name);
                var target_folder = System.IO.Path.Combine(package_folder, manifest.Version);

                var is_update = System.IO.Directory.Exists(package_folder);
                System.IO.Directory.CreateDirectory(target_folder);

                var temp_dir = DirectoryHelper.GetTempDirectory();
                archive.ExtractToDirectory(temp_dir);

                try
                {
                    DirectoryHelper.DirectoryCopy(temp_dir, target_folder, copySubDirs: true, overwrite: true, useMove: true);
                }
                finally
                {
                    Directory.Delete(temp_dir, recursive: true);
                }

                // Write the newly created version to the local user manifest file so it's used when loading plugins.
                System.IO.File.WriteAllText(System.IO.Path.Combine(package_folder, "manifest.txt"), manifest.Version + "\n");

                var package_installed_event_args = new PackageInstalledEventArgs
                {
                    Name = manifest.Name,
                    Version = manifest.Version,
                    Path = target_folder,
                    IsUpdate = is_update
                };
                OnPackageInstalled(package_installed_event_args);
            }
        }

        private static bool IsPlainFolderName(string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && name != "." && name != ".."
                && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Uninstalls a package by removing it from Yak's user package folder.
        /// </summary>
        /// <param name="name">Name of the package.</param>
        public bool Remove(string name)
        {
            string package_folder;

            package_folder = System.IO.Path.Combine(PackageFolder, name);
            if (!Directory.Exists(package_folder))
                return false;

            try
            {
                Directory.Delete(package_folder, recursive: true);
            }
            catch
            {
                throw new UninstallException("Access denied. If Rhino is running, close it and try again.");
            }

            return true;
        }

        public void CleanUp(bool removeOldVersions = false, Action<string> log = null)
        {
            if (!Directory.Exists(PackageFolder)) {
                        return;
                    }

                

            foreach (var dir in Directory.GetDirectories(PackageFolder))
            {
                var name = Path.GetFileName(dir);
                var manifest_path = Path.Combine(dir, "manifest.txt");

                // Delete the entire package if missing the manifest.txt
                if (!File.Exists(manifest_path))
                {
                    if (log != null) log("Removing uninstalled package: " + name);
                    try
                    {
                        Remove(name);
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log($"Something went wrong cleaning up {name}: {ex.Message}");
                    }
                    continue;
                }

                // Else, remove inactive versions
                if (!removeOldVersions) continue;

                string active_version;
                try
                {
                    active_version = File.ReadLines(manifest_path).FirstOrDefault()?.Trim();
                }
                catch (Exception ex)
                {
                    if (log != null) log($"Could not read manifest for {name}: {ex.Message}");
                    continue;
                }

                if (string.IsNullOrEmpty(active_version))
                {
                    continue;
                }

                foreach (string vdir in Directory.GetDirectories(dir))
                {
                    string vname = Path.GetFileName(vdir);
                    if (!string.Equals(vname, active_version, StringComparison.OrdinalIgnoreCase))
                    {
                        var reference_name = name + "/" + vname;
                        if (log != null) log("Removing inactive version: " + reference_name);
                        try
                        {
                            Directory.Delete(vdir, true);
                        }
                        catch (Exception ex)
                        {
                            if (log != null) log($"Something went wrong cleaning up {reference_name}: {ex.Message}");
                        }
                    }
                }
            }
        }

        [Obsolete("Use Version.Download() and Install(string) separately")]
        public async Task Install(string name, string version, IProgress<string> progress)
        {
            if (string.IsNullOrEmpty(version))
            {
                var package = await this.Package.Get(name).ConfigureAwait(false);
                version = package.Version;
                name = package.Name;
            }

            progress.Report(string.Format("Downloading {0} ({1})...", name, version));
            var temp_path = await this.Version.Download(name, version).ConfigureAwait(false);
            progress.Report(string.Format("Downloaded {0} ({1})", name, version));

            progress.Report(string.Format("Installing {0} ({1})...", name, version));
            Install(temp_path);
            progress.Report(string.Format("Successfully installed {0} ({1})", name, version));

            // Cleanup
            System.IO.File.Delete(temp_path);
        }

        public IEnumerable<Package> List()
        {
            if (!System.IO.Directory.Exists(PackageFolder))
                yield break;

            var packages = System.IO.Directory.GetDirectories(PackageFolder);
            foreach (var path in packages)
            {
                var manifest_path = System.IO.Path.Combine(path, "manifest.txt");
                if (System.IO.File.Exists(manifest_path))
                {
                    // Read "active" version from the manifest.txt
                    var lines = System.IO.File.ReadAllLines(manifest_path);
                    if (lines != null && lines.Length >= 1)
                    {
                        var version = lines[0].Trim();
                        var active_path = System.IO.Path.Combine(path, version);

                        var manifest_file = System.IO.Path.Combine(active_path, "manifest.yml");
                        if (System.IO.File.Exists(manifest_file))
                        {
                            var manifest = Manifest.FromFile(manifest_file);
                            var package = manifest.ToPackage();

                            try
                            {
                                var v = manifest.ToVersion();
                                v.InstallPath = System.IO.Path.Combine(path, version);
                                package._latest_version = v;
                            }
                            catch
                            {
                            }

                            yield return package;
                        }
                    }
                }
            }
        }

        public Task<User> LogIn()
        {
            return GetSingleApiPackageRepository().LogIn();
        }

        #region Event Invocation

        protected virtual void OnPackageInstalled(PackageInstalledEventArgs e)
        {
            PackageInstalled?.Invoke(this, e);
        }

        #endregion
    }

    public class PackageInstalledEventArgs : EventArgs
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string Path { get; set; }

        public bool IsUpdate { get; set; }
    }

    [Serializable]
    public class PackageTypeNotSupportedException : Exception
    {
        public PackageTypeNotSupportedException(string type)
            : base(
                String.Format(
                    "Yak doesn't currently support installing packages of type \"{0}\".",
                    type))
        {
            Type = type;
        }

        public string Type { get; private set; }
    }

    [Serializable]
    public class UninstallException : Exception
    {
        /// <summary>
        /// Create a new UninstallException with the specified message.
        /// </summary>
        public UninstallException(string message)
            : base(message)
        {
        }
    }
}
