/*
 * Tests machine-side checks: start profiles, ready inspection, legacy shortcut ownership, setup
 * entry paths and sizes, publisher trust rollback, first-start arguments and bootstrap archive
 * retirement. Link builds real shell link bytes for the ownership checks. Plan writes zip archives
 * to a temporary folder before asking which one may be retired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TordaRex.Tests
{
    public class MachinePiecesTests
    {
        private static readonly string X = new string('a', 64);
        private const string Name = "IXDALIX - logowanie do Management";

        // A shell link to target (default: the client's IXDALIX.exe) with LinkInfo and Unicode string data.
        private static byte[] Link(string client, string target = null, string name = Name, string args = null)
        {
            using (var buffer = new MemoryStream())
            using (var w = new BinaryWriter(buffer))
            {
                // The header size is 76. The four-byte size, 16-byte class id, four-byte flags, 32
                // bytes of attributes, times and file size, icon index, show command, hot key and
                // 10 reserved bytes add up to it.
                w.Write(76);
                w.Write(new byte[] { 1, 20, 2, 0, 0, 0, 0, 0, 192, 0, 0, 0, 0, 0, 0, 70 });
                // Flag bits for LinkInfo, name, working directory, icon location and Unicode
                // strings. The arguments bit is set only when args is given, matching the strings
                // written below.
                w.Write(2 | 4 | 16 | 64 | 0x80 | (args == null ? 0 : 32));
                w.Write(new byte[32]);
                w.Write(0); w.Write(1); w.Write((short)0); w.Write(new byte[10]);
                byte[] path = Encoding.ASCII.GetBytes(target ?? Path.Combine(client, "IXDALIX.exe"));
                // Seven LinkInfo fields take 28 bytes and the path follows. Two zero bytes then
                // end the base path and an empty suffix, so a 20-byte path gives size 50 and
                // suffix offset 49.
                foreach (int value in new[] { 30 + path.Length, 28, 1, 0, 28, 0, 29 + path.Length }) w.Write(value);
                w.Write(path); w.Write((short)0);
                // Each string is a character count followed by UTF-16 text, in the order name,
                // working directory, arguments, icon. A null args is left out.
                foreach (string text in new[] { name, client, args, Path.Combine(client, "IXDALIX.ico") })
                    if (text != null) { w.Write((ushort)text.Length); w.Write(Encoding.Unicode.GetBytes(text)); }
                w.Flush();
                return buffer.ToArray();
            }
        }

        private static string Profile(string identity, string extra = "")
        {
            // Profile for identity with one remote and one route; extra appends further lines.
            return "# IXDALIX device SHA256 " + identity + "\nclient\nremote dostep.vpn-gateway.example 1195\n" +
                "dev-node IXDALIX-Machine-Start\nroute 10.77.98.254 255.255.255.255\n" + extra;
        }

        [Fact]
        public void StartProfileMatchesOnlyTheDevicesSingleRemoteAndRoutes()
        {
            string rdp = "route 10.1.2.3 255.255.255.255\n";
            Assert.True(MachineInstallStation.StartProfileMatches(Profile(X), X, null));
            // An extra route is accepted only when it is the address passed in; with no address
            // expected, any extra route fails.
            Assert.True(MachineInstallStation.StartProfileMatches(Profile(X, rdp), X, "10.1.2.3"));
            Assert.False(MachineInstallStation.StartProfileMatches(Profile(new string('b', 64)), X, null));
            Assert.False(MachineInstallStation.StartProfileMatches(Profile(X, "remote other.example 1195\n"), X, null));
            Assert.False(MachineInstallStation.StartProfileMatches(Profile(X, "route 10.9.9.9 255.255.255.255\n"), X, "10.1.2.3"));
            Assert.False(MachineInstallStation.StartProfileMatches(Profile(X, rdp), X, null));
        }

        [Fact]
        public void InspectReadyKeepsReadyOnlyWhileRuntimeAndProfileHold()
        {
            var ready = new StationStatus(StationState.Ready, X);
            int runtimeCalls = 0;
            Func<bool> runtime = () => { runtimeCalls++; return true; };
            // A ready status comes back as the same object while the checks pass. When the fourth
            // argument returns false, it becomes AdministratorRequired.
            Assert.Same(ready, MachineInstallStation.InspectReady(ready, true, runtime, () => true, () => false));
            Assert.Equal(StationState.AdministratorRequired, MachineInstallStation.InspectReady(ready, true, runtime, () => false, () => false).State);
            Assert.Same(ready, MachineInstallStation.InspectReady(ready, false, () => { runtimeCalls += 10; return false; }, () => true, () => false));
            // A count of 2 shows that the third call's runtime check, which would add 10, is
            // skipped when the second argument is false.
            Assert.Equal(2, runtimeCalls);
        }

        [Fact]
        public void LegacyShortcutIsOwnedOnlyWhenTargetAndMetadataMatch()
        {
            string client = Path.Combine(Path.GetTempPath(), "IXDALIX-Machine", "Client");
            // Only a link to the client's IXDALIX.exe is owned; a link to another target is simply
            // not owned.
            Assert.True(LegacyShortcut.Owned(Link(client), client));
            Assert.False(LegacyShortcut.Owned(Link(client, Path.Combine(client, "Other.exe")), client));
            // A link with the matching target but with arguments or a different name is refused
            // outright, not reported as not owned.
            Assert.Throws<SecurityException>(() => LegacyShortcut.Owned(Link(client, args: "--debug"), client));
            Assert.Throws<SecurityException>(() => LegacyShortcut.Owned(Link(client, name: "IXDALIX"), client));
        }

        [Fact]
        public void LegacyPlanListsOnlyTheOwnedDesktopShortcut()
        {
            using (var root = new TestRoot())
            {
                string client = root["Client"], link = root["IXDALIX.lnk"];
                File.WriteAllBytes(link, Link(client));
                var plan = LegacyMachineShortcut.PlanAt(root.Path, client);
                // The plan maps the link under the root to the hash of its bytes.
                Assert.Equal(Release.Sha(File.ReadAllBytes(link)), Assert.Single(plan, entry => entry.Key == link).Value);
                File.WriteAllBytes(link, Link(client, root["Other/IXDALIX.exe"]));
                Assert.Empty(LegacyMachineShortcut.PlanAt(root.Path, client));
            }
        }

        [Fact]
        public void SetupEntryPathsStayInsideTheRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "setup");
            // These are rejected: parent steps, dot and empty segments, backslashes, absolute and
            // drive-relative paths, spaces, wildcards and a blank name.
            foreach (string bad in new[] { "../x", "a/../../x", "a/./b", "a//b", "a\\b", "/etc/passwd", "C:x", "a b", "a*b", " " })
                Assert.Throws<SecurityException>(() => DeviceSetupHost.EntryPath(root, bad));
            Assert.Equal(Path.Combine(root, "dir", "Install-IXDALIX-Machine.ps1"), DeviceSetupHost.EntryPath(root, "dir/Install-IXDALIX-Machine.ps1"));
        }

        [Fact]
        public void SetupEntrySizesStayWithinLimits()
        {
            DeviceSetupHost.CheckEntrySize(0, 0);
            // 268435456 is 256 MiB for one entry and 335544320 is 320 MiB in total; both limits
            // are inclusive.
            DeviceSetupHost.CheckEntrySize(268435456L, 335544320L);
            // These are refused: a negative length, one byte over either limit, and an entry
            // longer than the total passed with it.
            foreach (var (length, total) in new[] { (-1L, 0L), (268435457L, 268435457L), (10L, 9L), (1L, 335544321L) })
                Assert.Throws<SecurityException>(() => DeviceSetupHost.CheckEntrySize(length, total));
        }

        [Fact]
        public void PublisherTrustRollsBackOnlyTheStoresItAdded()
        {
            var failure = new InvalidOperationException("verify");
            var added = new List<StoreName>();
            var removed = new List<StoreName>();
            // Only Root is present, so the single store added is TrustedPublisher. When
            // verification fails, just that store is removed and the original exception is
            // rethrown.
            Assert.Same(failure, Assert.Throws<InvalidOperationException>(() =>
                InstallerPublisherTrust.Apply(name => name == StoreName.Root, added.Add, removed.Add, () => { throw failure; })));
            Assert.Equal(StoreName.TrustedPublisher, Assert.Single(added));
            Assert.Equal(StoreName.TrustedPublisher, Assert.Single(removed));
            var stuck = new IOException("store");
            // When the removal itself fails, an IOException says the rollback is unconfirmed and
            // wraps the removal error.
            var unconfirmed = Assert.Throws<IOException>(() =>
                InstallerPublisherTrust.Apply(name => false, name => { }, name => { throw stuck; }, () => { throw failure; }));
            Assert.Equal("Publisher rollback unconfirmed", unconfirmed.Message);
            Assert.Same(stuck, unconfirmed.InnerException);
        }

        [Fact]
        public void FirstStartRequestParsesOnlyWellFormedArguments()
        {
            InstallFirstStartChannel.Request request;
            // No arguments at all is valid and means there is no request.
            Assert.True(InstallFirstStartChannel.Parse(new string[0], out request));
            Assert.Null(request);
            Assert.True(InstallFirstStartChannel.Parse(new[] { "--install-first-start", "42", "1.2.0", X }, out request));
            Assert.Equal(("42", new Version(1, 2, 0), X), (request.Handle, request.Version, request.Identity));
            // These are refused: zero or signed handles, and 9223372036854775808, one past the
            // largest long. So are a two-part or zero-padded version and an identity in upper case
            // or one character short.
            foreach (var bad in new[] { new[] { "0", "1.2.0", X }, new[] { "+42", "1.2.0", X }, new[] { "9223372036854775808", "1.2.0", X },
                new[] { "42", "1.2", X }, new[] { "42", "1.02.0", X }, new[] { "42", "1.2.0", X.ToUpperInvariant() }, new[] { "42", "1.2.0", X.Substring(1) } })
            {
                Assert.False(InstallFirstStartChannel.Parse(new[] { "--install-first-start" }.Concat(bad).ToArray(), out request));
                Assert.Null(request);
            }
            Assert.False(InstallFirstStartChannel.Parse(new[] { "--first-start", "42", "1.2.0", X }, out request));
        }

        private static string Plan(byte[] bootstrap, params (string Name, byte[] Zip)[] archives)
        {
            using (var root = new TestRoot())
            {
                foreach (var archive in archives) File.WriteAllBytes(root[archive.Name], archive.Zip);
                // The bootstrap is given by its hash and length; the plan lists each retirable
                // archive with its own hash.
                var plan = BootstrapRetirement.ArchivePlan(root["IXDALIX-Install.exe"], Release.Sha(bootstrap), bootstrap.Length, new[] { root.Path });
                return string.Join(",", plan.Select(entry => Path.GetFileName(entry.Key) + "=" + entry.Value));
            }
        }

        [Fact]
        public void ArchivePlanTakesOnlyTheSingleArchiveOfExactlyTheBootstrap()
        {
            byte[] bootstrap = Encoding.ASCII.GetBytes("bootstrap image");
            byte[] exact = Release.Zip(new Dictionary<string, byte[]> { ["IXDALIX-Install.exe"] = bootstrap });
            foreach (string name in new[] { "IXDALIX-Install.zip", "IXDALIX-Install (2).zip" })
                Assert.Equal(name + "=" + Release.Sha(exact), Plan(bootstrap, (name, exact)));
            byte[] extra = Release.Zip(new Dictionary<string, byte[]> { ["IXDALIX-Install.exe"] = bootstrap, ["readme.txt"] = bootstrap });
            // This has the same length as the bootstrap, so only the content check can reject it.
            byte[] changed = Release.Zip(new Dictionary<string, byte[]> { ["IXDALIX-Install.exe"] = Encoding.ASCII.GetBytes("bootstrap IMAGE") });
            Assert.Equal("", Plan(bootstrap, ("IXDALIX-Install.zip", extra)));
            Assert.Equal("", Plan(bootstrap, ("IXDALIX-Install.zip", changed)));
            // Two identical archives are not taken, since only a single match qualifies.
            Assert.Equal("", Plan(bootstrap, ("IXDALIX-Install.zip", exact), ("IXDALIX-Install (2).zip", exact)));
        }
    }
}
