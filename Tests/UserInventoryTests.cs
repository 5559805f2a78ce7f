using System.IO;
using System.Security;
using System.Text;
using Xunit;

namespace TordaRex.Tests
{
    public class UserInventoryTests
    {
        /// <summary>
        /// Both paths sit in the one version directory. Staged writes each file's own path as its
        /// bytes, so the two contents differ.
        /// </summary>
        internal const string Launcher = "versions/1.2.0/TordaRex-Launcher.exe", Maintenance = "versions/1.2.0/TordaRex-Uninstall.exe";

        // The version directory with its launcher and maintenance programs, recorded as owned.
        internal static string Staged(TestRoot root)
        {
            Directory.CreateDirectory(root["versions/1.2.0"]);
            foreach (string name in new[] { Launcher, Maintenance }) File.WriteAllBytes(root[name], Encoding.UTF8.GetBytes(name));
            // Record runs after the files are written, so what it records matches the disk; the
            // tests below then change or delete files against it.
            UserInstallInventory.Record(root.Path, new[] { Launcher, Maintenance });
            return root["versions/1.2.0"];
        }

        [Fact]
        public void OwnedPathsOutsideTheProgramLayoutAreRefused()
        {
            // Three ways out of the layout: a climb through "..", a reserved device name, and a
            // folder outside versions. Each must throw rather than return a path.
            using (var root = new TestRoot())
                foreach (string relative in new[] { "versions/1.2.0/../../x.exe", "versions/1.2.0/CON.exe", "Launcher/other.exe" })
                    Assert.Throws<SecurityException>(() => UserInstallInventory.OwnedPath(root.Path, relative));
        }

        [Fact]
        public void ChangedOwnedFileIsRefusedByRecordAndRemovalCheck()
        {
            using (var root = new TestRoot())
            {
                Staged(root);
                // Rewriting the launcher after Record makes it differ from what was recorded; both
                // Record and VerifyRemoval must refuse it.
                File.WriteAllText(root[Launcher], "changed");
                Assert.Throws<SecurityException>(() => UserInstallInventory.Record(root.Path, new[] { Launcher }));
                Assert.Throws<SecurityException>(() => UserInstallInventory.VerifyRemoval(root.Path));
            }
        }

        [Fact]
        public void RemovalListsThePresentOwnedFilesThenClearsInventoryAndEmptyFolders()
        {
            using (var root = new TestRoot())
            {
                Staged(root);
                File.Delete(root[Maintenance]);
                // A deleted owned file is left out of the list rather than treated as a mismatch.
                Assert.Equal(new[] { root[Launcher] }, UserInstallInventory.VerifyRemoval(root.Path));
                File.Delete(root[Launcher]);
                UserInstallInventory.CompleteRemoval(root.Path);
                Assert.Empty(UserInstallInventory.OwnedEntries(root.Path));
                Assert.False(Directory.Exists(root["versions/1.2.0"]));
            }
        }

        [Fact]
        public void UnreceiptedDesktopShortcutIsRetained()
        {
            using (var root = new TestRoot())
            {
                Directory.CreateDirectory(root["Desktop"]);
                File.WriteAllText(root["Desktop/TordaRex.lnk"], "user's own");
                bool retained;
                // A shortcut with no receipt gives an empty plan and sets retained.
                Assert.Empty(UserShortcut.RemovalPlanAt(root.Path, root["Desktop"], out retained));
                Assert.True(retained);
            }
        }
    }
}
