/*
 * Tests the client and local-folder repositories against `.yak` files written into fresh temp
 * folders. The covered paths are searching, version and distribution ordering, downloads with
 * strict and loose matching, icon reads, the persistent cache and the factory's choice of
 * repository type. Each test builds its own folder through `PackageFiles`, wraps one or more
 * folders in a `YakClient` and asserts on what the client or repository returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Yak.Tests
{
    public class LocalRepositoryTests
    {
        /// <summary>
        /// Builds one repository per folder through the factory, in the order given, and hands them
        /// all to one client that queries every source.
        /// </summary>
        static YakClient ClientOver(params string[] folders)
        {
            return new YakClient(folders.Select(f => PackageRepositoryFactory.Create(f)).ToArray());
        }

        [Fact]
        public async Task Search_FindsByNameAndKeyword_AndMergesSources()
        {
            // Two separate folders let the test check that a package present in both sources comes
            // back only once.
            var a = PackageFiles.NewFolder();
            var b = PackageFiles.NewFolder();
            PackageFiles.Make(a, "bricks", "1.0.0");
            PackageFiles.Make(b, "bricks", "1.0.0");
            PackageFiles.Make(b, "walls", "1.0.0", keywords: "[masonry]");

            var client = ClientOver(a, b);

            // "BRICK" finds "bricks", so the name match ignores case and matches part of a name;
            // the single result shows the copy in each folder is merged into one entry.
            Assert.Equal(new[] { "bricks" }, (await client.Search("BRICK")).Select(p => p.Name));
            // "walls" is found only through its manifest keyword list, because "masonry" is not in
            // its name.
            Assert.Equal(new[] { "walls" }, (await client.Search("masonry")).Select(p => p.Name));
            // The listing holds each package name once, even though "bricks" exists in both
            // folders.
            Assert.Equal(new[] { "bricks", "walls" }, (await client.Package.GetAll()).Select(p => p.Name));
        }

        [Fact]
        public async Task Versions_NewestFirst_AndPackageVersionIsNewestRelease()
        {
            var folder = PackageFiles.NewFolder();
            PackageFiles.Make(folder, "stairs", "1.2.0");
            PackageFiles.Make(folder, "stairs", "1.10.0");
            PackageFiles.Make(folder, "stairs", "2.0.0-beta");
            var client = ClientOver(folder);

            // Lookup by "Stairs" finds "stairs", so package names match ignoring case. The package
            // version is 1.10.0 rather than 2.0.0-beta or 1.2.0, so the prerelease is left out and
            // 10 is compared as a number above 2, not as text.
            var package = await client.Package.Get("Stairs");
            Assert.Equal("1.10.0", package.Version);

            var versions = await client.Version.GetAll("stairs");
            // The full list keeps the prerelease and puts it first, because 2.0.0-beta is newer
            // than any 1.x release.
            Assert.Equal(new[] { "2.0.0-beta", "1.10.0", "1.2.0" }, versions.Select(v => v.Number));

            var version = await client.Version.Get("stairs", "1.2.0");
            // This is the description text that `PackageFiles.Make` writes into every default
            // manifest.
            Assert.Equal("A test package", version.Description);
            // Missing versions and missing packages both surface as `FileNotFoundException` from
            // local sources.
            await Assert.ThrowsAsync<FileNotFoundException>(() => client.Version.Get("stairs", "9.9.9"));
            await Assert.ThrowsAsync<FileNotFoundException>(() => client.Package.Get("nothing"));
        }

        [Fact]
        public async Task Download_PicksCompatibleDistribution_StrictAndLoose()
        {
            var folder = PackageFiles.NewFolder();
            // The tag goes into the file name and names the distribution; an untagged file is read
            // as "any-any", as the distribution-order test shows.
            PackageFiles.Make(folder, "roof", "1.0.0", "any-any");
            PackageFiles.Make(folder, "door", "1.0.0", "rh8_0-any");
            PackageFiles.Make(folder, "window", "1.0.0", "rh9_0-win");
            var client = ClientOver(folder);

            // `Download` returns a path to a local file, and a non-empty file shows real content
            // was produced.
            var path = await client.Version.Download("roof", "1.0.0");
            Assert.True(new FileInfo(path).Length > 0);

            // Rhino 8 builds are not strictly compatible with the running 9.x, but are loosely.
            await Assert.ThrowsAsync<NoCompatibleDistributionException>(() => client.Version.Download("door", "1.0.0"));
            // The overload taking `false`, no progress and no cancellation is the loose call; it
            // returns a path where the strict call throws.
            Assert.NotNull(await client.Version.Download("door", "1.0.0", false, null, CancellationToken.None));

            // A Windows build is never compatible off Windows.
            if (Platform.GetOS() != Platform.OS.Windows)
                await Assert.ThrowsAsync<NoCompatibleDistributionException>(
                    () => client.Version.Download("window", "1.0.0", false, null, CancellationToken.None));
        }

        [Fact]
        public async Task Distributions_SortHighestRhinoFirst()
        {
            var folder = PackageFiles.NewFolder();
            PackageFiles.Make(folder, "floor", "1.0.0", "any-any");
            PackageFiles.Make(folder, "floor", "1.0.0", "rh8_0-any");
            PackageFiles.Make(folder, "floor", "1.0.0", "rh9_0-any");
            PackageFiles.Make(folder, "floor", "1.0.0", "rh9_0-mac");

            var version = await ClientOver(folder).Version.Get("floor", "1.0.0");

            // Higher `rh` tags come first; within the same tag a specific OS ("mac") comes before
            // "any", and "any-any" comes last.
            Assert.Equal(new[] { "rh9_0-mac", "rh9_0-any", "rh8_0-any", "any-any" }, version.Distributions.Select(d => d.ToString()));
        }

        [Fact]
        public async Task IconStream_ReadsIconFromPackage()
        {
            var folder = PackageFiles.NewFolder();
            // The icon bytes go into an `icon.png` entry that the manifest names; "gutter" has
            // neither, for the null case.
            PackageFiles.Make(folder, "chimney", "1.0.0", icon: new byte[] { 1, 2, 3 });
            PackageFiles.Make(folder, "gutter", "1.0.0");
            var client = ClientOver(folder);

            using (var stream = await client.Version.GetIconAsStream("chimney", "1.0.0"))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                Assert.Equal(new byte[] { 1, 2, 3 }, memory.ToArray());
            }
            // A package without an icon yields null rather than an exception.
            Assert.Null(await client.Version.GetIconAsStream("gutter", "1.0.0"));
        }

        [Fact]
        public async Task PersistentCache_IsBuiltAndRead()
        {
            var folder = PackageFiles.NewFolder();
            PackageFiles.Make(folder, "porch", "1.0.0", icon: new byte[] { 7 });
            PackageFiles.Make(folder, "porch", "1.1.0");

            // Building the cache returns the path of the zip it wrote, and the `.cache-tmp`
            // working folder must be gone afterwards.
            var zip = LocalPackageRepository.BuildPersistentCache(folder);
            Assert.True(File.Exists(zip));
            Assert.False(Directory.Exists(Path.Combine(folder, ".cache-tmp")));

            var logs = new List<string>();
            // A new repository over the same folder picks up the cache; the level argument is
            // ignored and only messages are kept.
            var repo = new LocalPackageRepository(folder) { Log = (level, message) => logs.Add(message) };
            var package = await repo.GetPackage("porch");

            Assert.Contains(logs, l => l.StartsWith("Using persistent cache"));
            Assert.Equal(new[] { "1.1.0", "1.0.0" }, package.Versions.Select(v => v.Number));
            // Index 1 is 1.0.0 because versions are newest first, and its distribution URL is the
            // full path of the `.yak` file inside the folder.
            Assert.Equal(Path.Combine(folder, "porch-1.0.0.yak"), package.Versions[1].Distributions[0].Url);
        }

        [Fact]
        public void Factory_PicksLocalOrServerFromSource()
        {
            // A folder path yields a local repository; an http address yields the server
            // repository, even with an upper-case scheme.
            Assert.IsType<LocalPackageRepository>(PackageRepositoryFactory.Create(PackageFiles.NewFolder()));
            var api = Assert.IsType<ApiPackageRepository>(PackageRepositoryFactory.Create("HTTP://127.0.0.1:1/", new ProductHeaderValue("Tests", "1.0")));
            // The user agent begins with the product header as "name/version" followed by " (".
            Assert.StartsWith("Tests/1.0 (", api.Connection.UserAgent);
            // An empty source string is rejected with `ArgumentException`.
            Assert.Throws<ArgumentException>(() => PackageRepositoryFactory.Create(""));
        }
    }
}
