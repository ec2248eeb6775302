/*
 * A package server as a source. Reads, downloads and writes are requests through Connection; the
 * paths are listed in the README. Writes (push, owners, yank) need Credentials.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Yak
{
    public class ApiPackageRepository : IPackageRepository
    {
        public ApiPackageRepository(ProductHeaderValue productInformation, Uri baseAddress, string name)
            : this(new Connection(productInformation, baseAddress, new HttpClient()), name) { }

        public ApiPackageRepository(Connection connection, string name)
        {
            Connection = connection;
            Name = name;
            IsEnabled = true;
        }

        public Connection Connection { get; private set; }

        public string Name { get; private set; }

        public Credentials Credentials
        {
            get { return Connection.Credentials; }
            set { Connection.Credentials = value; }
        }

        /// <inheritdoc />
        public bool IsEnabled { get; set; }

        /// <inheritdoc />
        public Action<LogLevel, string> Log { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return base.ToString() + "(" + Connection.BaseAddress + ")";
        }

        /// <inheritdoc />
        public Task<Package[]> Search(string search)
        {
            return Connection.Get<Package[]>("package/?search={0}".FormatUri(Uri.EscapeDataString(search)));
        }

        /// <inheritdoc />
        public Task<Package> GetPackage(string name)
        {
            return Connection.Get<Package>("package/{0}".FormatUri(Uri.EscapeDataString(name)));
        }

        /// <inheritdoc />
        public Task<Package[]> GetAllPackages()
        {
            return Connection.Get<Package[]>("package/".FormatUri());
        }

        /// <inheritdoc />
        public Task<Version> GetVersion(string name, string number)
        {
            return Connection.Get<Version>("package/{0}/version/{1}".FormatUri(Uri.EscapeDataString(name), Uri.EscapeDataString(number)));
        }

        /// <inheritdoc />
        public Task<Version[]> GetAllVersions(string name)
        {
            return Connection.Get<Version[]>("package/{0}/version/".FormatUri(Uri.EscapeDataString(name)));
        }

        /// <inheritdoc />
        public Task<Stream> GetIconAsStream(string name, string number)
        {
            var endpoint = "package/{0}/version/{1}/icon".FormatUri(Uri.EscapeDataString(name), Uri.EscapeDataString(number));
            return MultipleServers.GetAsStream(new[] { Connection }, endpoint);
        }

        /// <inheritdoc />
        public Task<string> Download(string name, string number)
        {
            return Download(name, number, null, default(CancellationToken));
        }

        /// <inheritdoc />
        public Task<string> Download(string name, string number, IProgress<float> progress, CancellationToken ct)
        {
            return Download(name, number, true, progress, ct);
        }

        /// <inheritdoc />
        public async Task<string> Download(string name, string number, bool strict, IProgress<float> progress, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var version = await GetVersion(name, number).ConfigureAwait(false);
            var dist = version.Distributions?.Find(d => d.IsCompatible(strict));
            if (dist == null) throw new NoCompatibleDistributionException(version);

            Log?.Invoke(LogLevel.Debug, "Downloading " + dist.Url);
            progress?.Report(0f);
            var path = await MultipleServers.GetAsset(new[] { Connection }, new Uri(dist.Url, UriKind.RelativeOrAbsolute)).ConfigureAwait(false);
            progress?.Report(1f);
            return path;
        }

        public Task Push(string filename)
        {
            return Push(filename, null);
        }

        public async Task Push(string filename, IProgress<float> progress)
        {
            progress?.Report(0f);
            await Connection.Post("package/".FormatUri(), filename).ConfigureAwait(false);
            progress?.Report(1f);
        }

        public Task<User[]> GetOwners(string name)
        {
            return Connection.Get<User[]>("package/{0}/owner/".FormatUri(Uri.EscapeDataString(name)));
        }

        public Task AddOwner(string name, string email)
        {
            return Connection.Put("package/{0}/owner/{1}".FormatUri(Uri.EscapeDataString(name), Uri.EscapeDataString(email)));
        }

        public Task RemoveOwner(string name, string email)
        {
            return Connection.Delete("package/{0}/owner/{1}".FormatUri(Uri.EscapeDataString(name), Uri.EscapeDataString(email)));
        }

        public Task Yank(string name, string number)
        {
            return Connection.Delete("package/{0}/version/{1}".FormatUri(Uri.EscapeDataString(name), Uri.EscapeDataString(number)));
        }

        public Task Unyank(string name, string number)
        {
            return Connection.Put("package/{0}/version/{1}".FormatUri(Uri.EscapeDataString(name), Uri.EscapeDataString(number)));
        }

        /// <summary>
        /// Asks the server who the current Credentials' token belongs to.
        /// </summary>
        public Task<User> LogIn()
        {
            return Connection.Get<User>("user/".FormatUri());
        }
    }
}
