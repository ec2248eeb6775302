/*
 * Runs the repository API against an in-process `PackageServer` on a free loopback port, with two
 * tokens mapped to known users. xUnit makes a new instance for each test, so every test gets its
 * own server, server folder and `_files` folder, and `Dispose` stops the server afterwards. `Repo`
 * and `Pushed` build authenticated repositories and upload files. `Status` turns an expected
 * `ApiException` into its HTTP code, so tests can assert 401, 403, 404 and 409. The tests cover
 * push, search, version order, download, icons, ownership, yanking, login, and merging server
 * results with a local folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Yak.Stubs;

namespace Yak.Tests
{
    /// <summary>The library against the stand-in package server, one server per test.</summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// These strings are the keys of the server's user table; any other token, such as
        /// "unknown", is not recognised and gets 401.
        /// </summary>
        const string Ann = "ann-token", Bob = "bob-token";
        /// <summary>
        /// Package files built by a test are written here before upload; the server stores its
        /// copies in a separate folder.
        /// </summary>
        readonly string _files = PackageFiles.NewFolder();
        readonly PackageServer _server;

        public ServerTests()
        {
            // Port 0 makes the OS choose a free port; the listener is stopped again so the server
            // can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // `Start` returns the server, so the running instance is what gets stored.
            _server = new PackageServer(PackageFiles.NewFolder(), new Dictionary<string, User>
            {
                [Ann] = new User { Name = "Ann", Email = "ann@example.org" },
                [Bob] = new User { Name = "Bob", Email = "bob@example.org" },
            }).Start(port);
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Defaults to the `Ann` token; passing null leaves the repository without credentials, for
        /// anonymous calls.
        /// </summary>
        ApiPackageRepository Repo(string token = Ann)
        {
            var repo = (ApiPackageRepository)PackageRepositoryFactory.Create(_server.BaseAddress);
            repo.Credentials = token == null ? null : new Credentials(token);
            return repo;
        }

        /// <summary>
        /// Uploads the files one after another under the `Ann` token, so that user is the pusher
        /// and first owner of each new package.
        /// </summary>
        async Task<ApiPackageRepository> Pushed(params string[] files)
        {
            var repo = Repo();
            foreach (var file in files)
                await repo.Push(file);
            return repo;
        }

        /// <summary>
        /// Fails the test unless the call throws `ApiException`, and otherwise returns its status
        /// code.
        /// </summary>
        static async Task<int> Status(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).StatusCode;

        /// <summary>
        /// Keeps every progress value in the order it was reported.
        /// </summary>
        class Recorder : IProgress<float>
        {
            public readonly List<float> Values = new List<float>();
            public void Report(float value) => Values.Add(value);
        }

        [Fact]
        public async Task Push_WithAndWithoutProgress_MakesPackagesKnown()
        {
            var bricks = PackageFiles.Make(_files, "bricks", "1.0.0");
            var repo = await Pushed(bricks);
            var progress = new Recorder();
            // Pushing through `YakClient` hands the progress object on to the repository.
            await new YakClient(repo).Package.Push(PackageFiles.Make(_files, "walls", "1.0.0", "any-any"), progress);

            // An upload reports exactly two values: 0 at the start and 1 at the end.
            Assert.Equal(new[] { 0f, 1f }, progress.Values);
            Assert.Equal(new[] { "bricks", "walls" }, (await repo.GetAllPackages()).Select(p => p.Name));
            var package = await repo.GetPackage("Walls");
            // "Walls" resolves to "walls", so name lookup on the server ignores case too.
            Assert.Equal(("walls", "1.0.0", "A test package"), (package.Name, package.Version, package.Description));
            Assert.Equal(404, await Status(() => repo.GetPackage("nothing")));
            // Pushing the same file a second time is refused with 409.
            Assert.Equal(409, await Status(() => repo.Push(bricks)));
        }

        [Fact]
        public async Task Search_MatchesNameDescriptionAndKeyword_IgnoringCase()
        {
            var repo = await Pushed(PackageFiles.Make(_files, "bricks", "1.0.0"),
                PackageFiles.Make(_files, "walls", "1.0.0", keywords: "[Masonry]"));

            Assert.Equal(new[] { "bricks" }, (await repo.Search("BRICK")).Select(p => p.Name));
            Assert.Equal(new[] { "walls" }, (await repo.Search("masonry")).Select(p => p.Name));
            // "test PACKAGE" matches the shared description "A test package", so both packages
            // match by description as well as by name.
            Assert.Equal(2, (await repo.Search("test PACKAGE")).Length);
            Assert.Empty(await repo.Search("roof"));
        }

        [Fact]
        public async Task Versions_NewestFirst_WithDistributions()
        {
            // The last file adds an `rh9_0-any` distribution to the existing 1.2.0 rather than a
            // new version, so three versions are listed.
            var repo = await Pushed(PackageFiles.Make(_files, "stairs", "1.2.0"), PackageFiles.Make(_files, "stairs", "1.10.0"),
                PackageFiles.Make(_files, "stairs", "2.0.0-beta"), PackageFiles.Make(_files, "stairs", "1.2.0", "rh9_0-any"));

            Assert.Equal("1.10.0", (await repo.GetPackage("stairs")).Version);
            Assert.Equal(new[] { "2.0.0-beta", "1.10.0", "1.2.0" }, (await repo.GetAllVersions("stairs")).Select(v => v.Number));
            var version = await new YakClient(repo).Version.Get("stairs", "1.2.0");
            // The tagged distribution sorts ahead of the untagged "any-any" one.
            Assert.Equal(new[] { "rh9_0-any", "any-any" }, version.Distributions.Select(d => d.ToString()));
            Assert.Equal(404, await Status(() => repo.GetVersion("stairs", "9.9.9")));
        }

        [Fact]
        public async Task Download_PicksCompatibleDistribution_StrictAndLoose()
        {
            var roof = PackageFiles.Make(_files, "roof", "1.0.0", "any-any");
            var repo = await Pushed(roof, PackageFiles.Make(_files, "door", "1.0.0", "rh8_0-any"));

            // The downloaded file is byte-for-byte the file that was pushed.
            Assert.Equal(File.ReadAllBytes(roof), File.ReadAllBytes(await new YakClient(repo).Version.Download("roof", "1.0.0")));
            // Rhino 8 builds are not strictly compatible with the running 9.x, but are loosely.
            await Assert.ThrowsAsync<NoCompatibleDistributionException>(() => repo.Download("door", "1.0.0"));
            var progress = new Recorder();
            // The loose call with progress returns an existing local file, and its progress goes
            // from 0 to 1.
            Assert.True(File.Exists(await repo.Download("door", "1.0.0", false, progress, CancellationToken.None)));
            Assert.Equal(new[] { 0f, 1f }, progress.Values);
        }

        [Fact]
        public async Task Icon_ReadFromPushedPackage()
        {
            var repo = await Pushed(PackageFiles.Make(_files, "chimney", "1.0.0", icon: new byte[] { 1, 2, 3 }),
                PackageFiles.Make(_files, "gutter", "1.0.0"));

            using (var stream = await repo.GetIconAsStream("chimney", "1.0.0"))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                Assert.Equal(new byte[] { 1, 2, 3 }, memory.ToArray());
            }
            Assert.Null(await repo.GetIconAsStream("gutter", "1.0.0"));
        }

        [Fact]
        public async Task Owners_PusherFirst_AddAndRemove_OnlyOwnersWrite()
        {
            // `Ann` pushes "porch" and so becomes its only owner; "next" is the version `Bob`
            // tries to push.
            var repo = await Pushed(PackageFiles.Make(_files, "porch", "1.0.0"));
            var bob = Repo(Bob);
            var next = PackageFiles.Make(_files, "porch", "1.1.0");

            Assert.Equal(new[] { "ann@example.org" }, (await repo.GetOwners("porch")).Select(u => u.Email));
            // `Bob` is not an owner yet, so both the push and adding himself as owner are refused
            // with 403.
            Assert.Equal(403, await Status(() => bob.Push(next)));
            Assert.Equal(403, await Status(() => bob.AddOwner("porch", "bob@example.org")));

            // Once `Ann` adds `Bob` by email, `Bob` can push 1.1.0, and owners are listed in the
            // order they were added.
            await new YakClient(repo).Package.AddOwner("porch", "bob@example.org");
            await bob.Push(next);
            Assert.Equal(new[] { "Ann", "Bob" }, (await repo.GetOwners("porch")).Select(u => u.Name));
            // Adding an email that matches no known user gives 404.
            Assert.Equal(404, await Status(() => repo.AddOwner("porch", "eve@example.org")));

            // An owner can remove another owner; after `Bob` removes `Ann`, her yank is refused
            // with 403.
            await bob.RemoveOwner("porch", "ann@example.org");
            Assert.Equal(new[] { "Bob" }, (await bob.GetOwners("porch")).Select(u => u.Name));
            Assert.Equal(403, await Status(() => repo.Yank("porch", "1.0.0")));
        }

        [Fact]
        public async Task Yank_HidesVersion_UnyankRestoresIt()
        {
            var repo = await Pushed(PackageFiles.Make(_files, "floor", "1.0.0"), PackageFiles.Make(_files, "floor", "1.1.0"));
            var client = new YakClient(repo);

            // A yanked version drops out of the version list and the package's latest version, and
            // fetching it directly gives 404.
            await client.Version.Yank("floor", "1.1.0");
            Assert.Equal(new[] { "1.0.0" }, (await repo.GetAllVersions("floor")).Select(v => v.Number));
            Assert.Equal("1.0.0", (await repo.GetPackage("floor")).Version);
            Assert.Equal(404, await Status(() => repo.GetVersion("floor", "1.1.0")));

            // Unyanking brings the version back, both by direct lookup and at the top of the list.
            await client.Version.Unyank("floor", "1.1.0");
            Assert.Equal("1.1.0", (await repo.GetVersion("floor", "1.1.0")).Number);
            Assert.Equal(new[] { "1.1.0", "1.0.0" }, (await repo.GetAllVersions("floor")).Select(v => v.Number));
        }

        [Fact]
        public async Task LogIn_KnownTokenOnly_WritesNeedCredentials()
        {
            // The client builds its own repository from a product header and the server address;
            // `Sources[0]` is that repository, cast so a token can be set.
            var client = new YakClient(new ProductHeaderValue("Tests", "1.0"), new Uri(_server.BaseAddress));
            ((ApiPackageRepository)client.Sources[0]).Credentials = new Credentials(Bob);
            // `LogIn` returns the user the token maps to.
            Assert.Equal("bob@example.org", (await client.LogIn()).Email);

            // An unknown token fails login, and writes without credentials or with an unknown
            // token get 401.
            Assert.Equal(401, await Status(() => Repo("unknown").LogIn()));
            var file = PackageFiles.Make(_files, "gate", "1.0.0");
            Assert.Equal(401, await Status(() => Repo(null).Push(file)));
            // A valid push happens between the checks so that the later yank and owner calls
            // target an existing package.
            await Repo().Push(file);
            Assert.Equal(401, await Status(() => Repo(null).Yank("gate", "1.0.0")));
            Assert.Equal(401, await Status(() => Repo("unknown").AddOwner("gate", "bob@example.org")));
        }

        [Fact]
        public async Task YakClient_MergesLocalFolderAndServerSearch()
        {
            // The server gets "bricks" 2.0.0 and "barn"; the local folder gets "bricks" 1.0.0 and
            // "beams", so "bricks" is in both sources.
            await Pushed(PackageFiles.Make(_files, "bricks", "2.0.0"), PackageFiles.Make(_files, "barn", "1.0.0"));
            var local = PackageFiles.NewFolder();
            PackageFiles.Make(local, "bricks", "1.0.0");
            PackageFiles.Make(local, "beams", "1.0.0");

            var client = new YakClient(new[] { PackageRepositoryFactory.Create(local), PackageRepositoryFactory.Create(_server.BaseAddress) });
            var found = await client.Search("b");

            // The names are sorted before comparing, so the test does not depend on the merged
            // order; "bricks" appears only once.
            Assert.Equal(new[] { "barn", "beams", "bricks" }, found.Select(p => p.Name).OrderBy(n => n));
            // The merged "bricks" entry carries the local folder's 1.0.0, not the server's 2.0.0;
            // the local source is first in the array.
            Assert.Equal("1.0.0", found.Single(p => p.Name == "bricks").Version);
        }
    }
}
