/*
 * Drives YakClient through install, list, remove and clean-up, each test with its own repository
 * folder and package folder and with packages built by PackageFiles.Make. The assertions pin the
 * layout on disk: a folder per package name holding one subfolder per installed version and a
 * manifest.txt, which reads 1.0.0 followed by a newline after the first install.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Yak.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Separate folders for the repository and the install target keep tests from seeing each
        /// other's packages.
        /// </summary>
        static YakClient NewClient()
        {
            return new YakClient(PackageRepositoryFactory.Create(PackageFiles.NewFolder())) { PackageFolder = PackageFiles.NewFolder() };
        }

        [Fact]
        public void Install_UnpacksPackage_AndRaisesEvent()
        {
            var client = NewClient();
            var source = PackageFiles.NewFolder();
            PackageInstalledEventArgs seen = null;
            // The handler keeps only the latest event, so each assertion sees the most recent
            // install.
            client.PackageInstalled += (s, e) => seen = e;

            client.Install(PackageFiles.Make(source, "garden", "1.0.0"));

            Assert.Equal("garden", seen.Name);
            Assert.False(seen.IsUpdate);
            Assert.True(File.Exists(Path.Combine(client.PackageFolder, "garden", "1.0.0", "plugin.txt")));
            Assert.Equal("1.0.0\n", File.ReadAllText(Path.Combine(client.PackageFolder, "garden", "manifest.txt")));

            // A second install under the same name is expected to count as an update.
            client.Install(PackageFiles.Make(source, "garden", "1.1.0"));
            Assert.True(seen.IsUpdate);
        }

        [Fact]
        public void Install_RejectsPackageWithoutValidManifest()
        {
            var client = NewClient();
            var source = PackageFiles.NewFolder();

            // Each manifest breaks one rule: no authors here, a version that isn't numeric next,
            // and last a name of .. that would point outside the package folder.
            var no_authors = PackageFiles.Make(source, "shed", "1.0.0", manifest: "name: shed\nversion: 1.0.0\ndescription: x\n");
            Assert.Throws<InvalidOperationException>(() => client.Install(no_authors));
            var bad_version = PackageFiles.Make(source, "shed", "one", manifest: "name: shed\nversion: one\nauthors: [a]\ndescription: x\n");
            Assert.Throws<InvalidOperationException>(() => client.Install(bad_version));
            var escaping = PackageFiles.Make(source, "shed", "2.0.0", manifest: "name: ..\nversion: 2.0.0\nauthors: [a]\ndescription: x\n");
            Assert.Throws<InvalidOperationException>(() => client.Install(escaping));

            // A rejected install must leave nothing behind: the package folder either doesn't
            // exist or is empty.
            Assert.False(Directory.Exists(client.PackageFolder) && Directory.EnumerateFileSystemEntries(client.PackageFolder).Any());
        }

        [Fact]
        public void List_ShowsActiveVersionOfInstalledPackages()
        {
            var client = NewClient();
            var source = PackageFiles.NewFolder();
            client.Install(PackageFiles.Make(source, "fence", "1.0.0"));
            client.Install(PackageFiles.Make(source, "fence", "2.0.0"));
            // A folder with no manifest must not show up, so List reports only fence, at its newer
            // version.
            Directory.CreateDirectory(Path.Combine(client.PackageFolder, "half-removed"));

            var package = Assert.Single(client.List());
            Assert.Equal("fence", package.Name);
            Assert.Equal("2.0.0", package.Version);
        }

        [Fact]
        public void Remove_DeletesPackageFolder()
        {
            var client = NewClient();
            client.Install(PackageFiles.Make(PackageFiles.NewFolder(), "gate", "1.0.0"));

            // Remove reports whether there was a package to delete, so the second call returns
            // false.
            Assert.True(client.Remove("gate"));
            Assert.Empty(client.List());
            Assert.False(client.Remove("gate"));
        }

        [Fact]
        public void CleanUp_RemovesUnmarkedPackagesAndOldVersions()
        {
            var client = NewClient();
            var source = PackageFiles.NewFolder();
            client.Install(PackageFiles.Make(source, "path", "1.0.0"));
            client.Install(PackageFiles.Make(source, "path", "2.0.0"));
            // broken has a version folder but no manifest, so the default clean-up removes it
            // while keeping path's older 1.0.0.
            Directory.CreateDirectory(Path.Combine(client.PackageFolder, "broken", "1.0.0"));

            client.CleanUp();
            Assert.False(Directory.Exists(Path.Combine(client.PackageFolder, "broken")));
            Assert.True(Directory.Exists(Path.Combine(client.PackageFolder, "path", "1.0.0")));

            // Only with removeOldVersions does 1.0.0 go, leaving the 2.0.0 that was installed
            // last.
            client.CleanUp(removeOldVersions: true);
            Assert.False(Directory.Exists(Path.Combine(client.PackageFolder, "path", "1.0.0")));
            Assert.True(Directory.Exists(Path.Combine(client.PackageFolder, "path", "2.0.0")));
        }
    }
}
