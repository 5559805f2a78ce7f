/*
 * Covers small helpers. These are command-line quoting, a process runner with a time bound,
 * refusal of install directories under a link or a file, the per-session broker mutex, and the
 * broker image embedded in the installer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Threading;
using Xunit;

namespace TordaRex.Tests
{
    public class HelperTests
    {
        [Fact]
        public void QuoteFollowsTheWindowsCommandLineRules()
        {
            // A path with no space, tab or quote passes unchanged. An empty argument becomes two
            // quotes, so it still counts as an argument.
            Assert.Equal(@"C:\TordaRex\x.exe", BoundedProcess.Quote(@"C:\TordaRex\x.exe"));
            Assert.Equal("\"\"", BoundedProcess.Quote(""));
            Assert.Equal("\"C:\\Program Files\\x.exe\"", BoundedProcess.Quote(@"C:\Program Files\x.exe"));
            // For a\"b the backslash before the quote is doubled and the quote is escaped, giving
            // three backslashes before the quote.
            Assert.Equal("\"a\\\\\\\"b\"", BoundedProcess.Quote("a\\\"b"));
            // A trailing backslash is doubled so that it cannot escape the closing quote.
            Assert.Equal("\"a b\\\\\"", BoundedProcess.Quote("a b\\"));
            Assert.Equal("\"tab\there\"", BoundedProcess.Quote("tab\there"));
        }

        [Fact]
        public void RunReturnsTheExitCodeAndKillsAChildPastItsBound()
        {
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TordaRex.exe");
            // The stub exits with 0 for a self-check and with 2 for an unknown mode.
            Assert.Equal(0, BoundedProcess.Run(stub, new[] { "--self-check", "1.2.0" }, 30000, CancellationToken.None));
            Assert.Equal(2, BoundedProcess.Run(stub, new[] { "--unknown mode" }, 30000, CancellationToken.None));
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // A 300 ms bound on a 30 s sleep must throw well before the sleep would end, so the
            // child is not waited out.
            Assert.Throws<TimeoutException>(() => BoundedProcess.Run("/bin/sleep", new[] { "30" }, 300, CancellationToken.None));
            Assert.True(clock.ElapsedMilliseconds < 20000);
        }

        [Fact]
        public void EnsureRefusesAPathUnderALinkAndAFile()
        {
            using (var root = new TestRoot())
            {
                Directory.CreateDirectory(root["real"]);
                File.WriteAllText(root["file"], "");
                using (var link = System.Diagnostics.Process.Start("ln", "-s " + root["real"] + " " + root["link"])) link.WaitForExit();
                Assert.Throws<SecurityException>(() => PrivateInstallDirectory.Ensure(root["link/TordaRex"]));
                Assert.Throws<SecurityException>(() => PrivateInstallDirectory.Ensure(root["file"]));
                // The refusal happens before anything is created through the link.
                Assert.False(Directory.Exists(root["real/TordaRex"]));
                PrivateInstallDirectory.Ensure(root["real/TordaRex"]);
                Assert.True(Directory.Exists(root["real/TordaRex"]));
            }
        }

        [Fact]
        public void BrokerGuardRefusesASecondBrokerWhileTheFirstHoldsIt()
        {
            Func<Exception> second = () =>
            {
                Exception refused = null;
                // The second broker runs on another thread because a mutex already owned by a
                // thread is granted again to that same thread.
                var broker = new Thread(() => { try { new TelroNia.UseLease(true).Dispose(); } catch (Exception e) { refused = e; } });
                broker.Start();
                broker.Join();
                return refused;
            };
            using (new TelroNia.UseLease(true)) Assert.IsType<TelroNia.UseLeaseBusyException>(second());
            Assert.Null(second());
        }

        [Fact]
        public void InstallerCarriesTheBuiltBrokerAsItsLeaseResource()
        {
            // Compares against the build output four folders up, so a stale embedded copy fails.
            string broker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "RuntimeLease", "bin", "IXDALIX-RuntimeLease.exe");
            using (Stream resource = typeof(InstallChecks).Assembly.GetManifestResourceStream("IXDALIX.RuntimeLease"))
            using (var copy = new MemoryStream())
            {
                resource.CopyTo(copy);
                Assert.Equal(File.ReadAllBytes(broker), copy.ToArray());
            }
        }
    }
}
