/*
 * Exercises the launcher, maintenance-copy and progress steps of an install inside a temporary
 * root. Checkpoint callbacks record the step names each run reaches. When a callback throws, it
 * simulates a crash at that step, so each recovery test runs once to fail and again to check that
 * the next run finishes the job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
using static TordaRex.Tests.UserInventoryTests;

namespace TordaRex.Tests
{
    public class CompletionStageTests
    {
        /// <summary>
        /// Trust check that accepts every path, so these tests cover only the copy and journal
        /// logic.
        /// </summary>
        private static readonly Action<string> Trusted = path => { };

        /// <summary>
        /// Runs the launcher install against the versions/1.2.0 directory, passing checkpoint
        /// through unchanged; it is null unless a test supplies one.
        /// </summary>
        private static string Launch(TestRoot root, Action<string> checkpoint = null)
        {
            return StableLauncherInstall.PrepareWithSteps(root.Path, root["versions/1.2.0"], Trusted, CancellationToken.None, checkpoint);
        }

        /// <summary>
        /// An owned launcher has the same bytes and inventory hash as the Launcher entry, and no
        /// transaction journal is left behind.
        /// </summary>
        private static void AssertLauncherOwned(TestRoot root)
        {
            Assert.Equal(File.ReadAllBytes(root[Launcher]), File.ReadAllBytes(root["Launcher/TordaRex-Launcher.exe"]));
            Assert.Equal(UserInstallInventory.OwnedEntries(root.Path)[Launcher], UserInstallInventory.OwnedEntries(root.Path)["Launcher/TordaRex-Launcher.exe"]);
            Assert.False(File.Exists(root["Launcher/launcher-transaction.json"]));
        }

        [Fact]
        public void LauncherIsInstalledOnceAndLeftAloneWhenUnchanged()
        {
            using (var root = new TestRoot())
            {
                Staged(root);
                var steps = new List<string>();
                Assert.Equal(root["Launcher/TordaRex-Launcher.exe"], Launch(root, steps.Add));
                // A first install reaches the journal, promoted and recorded steps, in this order.
                Assert.Equal(new[] { "journal", "promoted", "recorded" }, steps);
                AssertLauncherOwned(root);
                steps.Clear();
                Launch(root, steps.Add);
                // An unchanged launcher is left alone, so the second run reaches no step at all.
                Assert.Empty(steps);
            }
        }

        [Fact]
        public void ChangedInstalledLauncherIsRefused()
        {
            using (var root = new TestRoot())
            {
                Staged(root);
                Launch(root);
                File.WriteAllText(root["Launcher/TordaRex-Launcher.exe"], "changed");
                // A launcher whose bytes were changed after install makes the next run throw
                // SecurityException rather than carry on.
                Assert.Throws<SecurityException>(() => Launch(root));
            }
        }

        [Fact]
        public void InterruptedLauncherInstallIsRecoveredOnTheNextRun()
        {
            foreach (string interrupted in new[] { "journal", "promoted" })
                using (var root = new TestRoot())
                {
                    Staged(root);
                    // Throwing from the checkpoint stops the install at that step and leaves the
                    // transaction journal for the next run to finish.
                    Assert.Throws<IOException>(() => Launch(root, step => { if (step == interrupted) throw new IOException(step); }));
                    Assert.True(File.Exists(root["Launcher/launcher-transaction.json"]));
                    Launch(root);
                    AssertLauncherOwned(root);
                }
        }

        [Fact]
        public void InterruptedMaintenanceCopyIsCompletedOnTheNextRun()
        {
            foreach (string interrupted in new[] { "pending", "promoted" })
                using (var root = new TestRoot())
                {
                    string version = Staged(root), target = root["Maintenance/TordaRex-Uninstall.exe"];
                    // Whether interrupted at pending or at promoted, the second Prepare must
                    // return the target, with bytes equal to the Maintenance entry.
                    Assert.Throws<IOException>(() => MaintenanceInstall.Prepare(root.Path, version, Trusted, CancellationToken.None,
                        step => { if (step == interrupted) throw new IOException(step); }));
                    Assert.Equal(target, MaintenanceInstall.Prepare(root.Path, version, Trusted, CancellationToken.None, null));
                    Assert.Equal(File.ReadAllBytes(root[Maintenance]), File.ReadAllBytes(target));
                    // The state file then records the inventory hash as current and has no pending
                    // entry.
                    var state = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(root["Maintenance/maintenance-state.json"]));
                    Assert.Equal(UserInstallInventory.OwnedEntries(root.Path)[Maintenance], state["current"]);
                    Assert.Null(state["pending"]);
                }
        }

        [Fact]
        public void ProgressStagesCompleteOnlyInOrder()
        {
            using (var root = new TestRoot())
            {
                var version = new Version(1, 2, 0);
                InstallProgress.Begin(root.Path, version, CancellationToken.None);
                // Stages must follow Begin in order, so skipping ahead to shortcut is refused.
                Assert.Throws<SecurityException>(() => InstallProgress.CompletedStage(root.Path, version, "shortcut", CancellationToken.None));
                foreach (string stage in new[] { "launcher", "maintenance", "shortcut", "registered", "complete" })
                    InstallProgress.CompletedStage(root.Path, version, stage, CancellationToken.None);
                // After complete, repeating an earlier stage is refused too.
                Assert.Throws<SecurityException>(() => InstallProgress.CompletedStage(root.Path, version, "launcher", CancellationToken.None));
                Assert.Equal("complete", InstallProgress.Read(root.Path).Phase);
            }
        }
    }
}
