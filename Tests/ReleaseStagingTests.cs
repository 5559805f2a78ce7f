/*
 * Runs installs through InstallCoordinator against an in-memory release server. Checks staging,
 * activation, inventory, reuse of unchanged files on update and fallback when a version is
 * revoked. Also checks that a refused package leaves the versions folder empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TordaRex.Tests
{
    public class ReleaseStagingTests
    {
        private const string Library = "IXDALIX.Start.Shell.dll";
        private static readonly DateTime Now = DateTime.UtcNow;

        /// <summary>
        /// Each install uses the same root, key and file checks, so successive calls share install
        /// history.
        /// </summary>
        private static Task<string> Install(TestRoot root, string version, Dictionary<string, byte[]> files, DateTime issued, params string[] omitted)
        {
            return InstallCoordinator.PrepareUsing(root.Path, Release.PublicKey, Release.Checks(root.Path, files.Keys),
                new ReleaseServer().Publish(version, files, issued, omitted), CancellationToken.None);
        }

        [Fact]
        public async Task InstallDownloadsStagesAndActivatesTheSignedRelease()
        {
            using (var root = new TestRoot())
            {
                var files = Release.Files(Library, "IXDALIX.ico");
                string directory = await Install(root, "1.2.0", files, Now.AddMinutes(-5));
                Assert.Equal(root["versions/1.2.0"], directory);
                Assert.Equal(new Version(1, 2, 0), VersionActivation.CurrentVersion(root.Path));
                var owned = UserInstallInventory.OwnedEntries(root.Path);
                // The inventory owns exactly one entry per release file, keyed under
                // versions/1.2.0.
                Assert.Equal(files.Count, owned.Count);
                foreach (var file in files) Assert.Equal(Release.Sha(file.Value), owned["versions/1.2.0/" + file.Key]);
                // After a plain install the progress phase is activated.
                Assert.Equal("activated", InstallProgress.Read(root.Path).Phase);
            }
        }

        [Fact]
        public async Task UpdateTakesTheUnchangedLibraryFromTheInstalledVersionAndLaunchFallsBackWhenItIsRevoked()
        {
            using (var root = new TestRoot())
            {
                var files = Release.Files(Library);
                await Install(root, "1.2.0", files, Now.AddMinutes(-5));
                // Library is passed as omitted for 1.3.0, yet the staged copy must still match the
                // bytes installed for 1.2.0.
                string next = await Install(root, "1.3.0", files, Now.AddMinutes(-4), Library);
                Assert.Equal(File.ReadAllBytes(root["versions/1.2.0/" + Library]), File.ReadAllBytes(Path.Combine(next, Library)));
                Assert.Equal(new Version(1, 3, 0), VersionActivation.CurrentVersion(root.Path));

                // Issue times rise from -5 to -3 minutes, since trust refuses metadata older than
                // what it holds. This remembered 1.4.0 metadata revokes 1.3.0.
                ReleaseTrust.Remember(root.Path, Release.Verified(Release.Manifest("1.4.0", new byte[] { 1 }, files, Now.AddMinutes(-3), "1.3.0"), Now), Release.PublicKey, Now);
                // Opening the launch guard skips the revoked 1.3.0 and returns to 1.2.0, which
                // also makes 1.2.0 current again.
                using (var guard = LaunchGuard.OpenUsing(root.Path, Release.PublicKey, Release.Checks(root.Path, files.Keys), CancellationToken.None, Now))
                    Assert.Equal(root["versions/1.2.0"], guard.DirectoryPath);
                Assert.Equal(new Version(1, 2, 0), VersionActivation.CurrentVersion(root.Path));
            }
        }

        [Fact]
        public void StagingRefusesUnexpectedEntriesAndChangedFilesLeavingNothingBehind()
        {
            var files = Release.Files(Library);
            // One verified manifest for the unchanged files is checked against three altered
            // packages.
            var release = Release.Verified(Release.Manifest("1.2.0", new byte[] { 1 }, files, Now.AddMinutes(-1)), Now);
            var changed = new Dictionary<string, byte[]>(files) { [Library] = new byte[] { 7 } };
            // The original entry is removed so that only the traversal name is offered.
            var traversal = new Dictionary<string, byte[]>(files) { ["../" + Library] = files[Library] };
            traversal.Remove(Library);
            // A file in a subfolder is also unexpected.
            var folder = new Dictionary<string, byte[]>(files) { ["sub/readme.txt"] = new byte[] { 1 } };
            foreach (var package in new[] { changed, traversal, folder })
                using (var root = new TestRoot())
                {
                    File.WriteAllBytes(root["package.zip"], Release.Zip(package));
                    Assert.Throws<SecurityException>(() => PackageStage.Prepare(release, root["package.zip"], root["versions"], CancellationToken.None));
                    // A refused package leaves nothing under versions.
                    Assert.Empty(Directory.GetFileSystemEntries(root["versions"]));
                }
        }
    }
}
