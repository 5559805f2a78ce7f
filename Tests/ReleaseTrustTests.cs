/*
 * Checks release metadata trust in several stages. Verify covers signature, validity window,
 * package location, revocation and per-file publisher data. The remembered trust covers rollback,
 * replay and revocation history. A downloaded package of the wrong size or digest must be refused
 * without leaving files.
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
    public class ReleaseTrustTests
    {
        private static readonly DateTime Now = DateTime.UtcNow;
        private static readonly byte[] Package = { 1, 2, 3, 4 };

        /// <summary>
        /// Remembers signed metadata for version, issued at issued, revoking the listed versions,
        /// with no file list.
        /// </summary>
        private static ReleaseTrust Remember(TestRoot root, string version, DateTime issued, params string[] revoked)
        {
            return ReleaseTrust.Remember(root.Path, Release.Verified(Release.Manifest(version, Package, null, issued, revoked), Now), Release.PublicKey, Now);
        }

        [Fact]
        public void VerifyRefusesBadSignatureExpiryForeignUrlAndRevokedOffer()
        {
            byte[] payload = Release.Json(Release.Manifest("1.2.0", Package, null, Now.AddMinutes(-1)));
            // The signature is made over Package instead of the manifest payload, so it must be
            // rejected.
            Assert.Equal("Release signature rejected", Assert.Throws<SecurityException>(
                () => ReleaseManifest.Verify(payload, Release.Sign(Package), Release.PublicKey, Now)).Message);
            var foreign = Release.Manifest("1.2.0", Package, null, Now.AddMinutes(-1));
            foreign["url"] = "https://mirror.example/releases/1.2.0/TordaRex.zip";
            // Metadata issued two days ago falls outside the validity window, and a release
            // listing its own version as revoked is refused.
            var cases = new Dictionary<string, Dictionary<string, object>> {
                ["Release metadata expired or not yet valid"] = Release.Manifest("1.2.0", Package, null, Now.AddDays(-2)),
                ["Unapproved package location"] = foreign,
                ["Offered release is revoked"] = Release.Manifest("1.2.0", Package, null, Now.AddMinutes(-1), "1.2.0") };
            foreach (var item in cases)
                Assert.Equal(item.Key, Assert.Throws<SecurityException>(() => Release.Verified(item.Value, Now)).Message);
        }

        [Fact]
        public void VerifyAcceptsAgreeingFileTrustAndRefusesAnUnpublishedProgram()
        {
            var files = Release.Files("IXDALIX.ico");
            var release = Release.Verified(Release.Manifest("1.2.0", Package, files, Now.AddMinutes(-1)), Now);
            Assert.True(release.HasFileTrust);
            // The launcher's publisher pin and each file's hash come through from the manifest.
            Assert.Equal(Release.Pin, release.Publishers()["TordaRex-Launcher.exe"]);
            Assert.Equal(Release.Sha(files["IXDALIX.ico"]), release.Files()["IXDALIX.ico"]);
            // Dropping the launcher from publishers leaves file trust incomplete, so the manifest
            // is refused.
            var unpublished = Release.Manifest("1.2.0", Package, files, Now.AddMinutes(-1));
            ((Dictionary<string, object>)unpublished["publishers"]).Remove("TordaRex-Launcher.exe");
            Assert.Equal("Binary publisher required", Assert.Throws<SecurityException>(() => Release.Verified(unpublished, Now)).Message);
        }

        [Fact]
        public void RememberRefusesRollbackAndReplayedMetadata()
        {
            using (var root = new TestRoot())
            {
                Remember(root, "1.2.0", Now.AddMinutes(-2));
                // 1.1.0 carries a newer issue time than the stored 1.2.0 but a lower version, so
                // it counts as a rollback.
                Assert.Equal("Release history version rollback", Assert.Throws<SecurityException>(() => Remember(root, "1.1.0", Now.AddMinutes(-1))).Message);
                // 1.3.0 is a newer version but was issued before the stored metadata, so it counts
                // as replayed.
                Assert.Equal("Replayed or conflicting release metadata", Assert.Throws<SecurityException>(() => Remember(root, "1.3.0", Now.AddMinutes(-3))).Message);
                var trust = ReleaseTrust.Load(root.Path, Release.PublicKey, Now);
                // Neither refused version is recorded as published.
                Assert.False(trust.WasPublished(new Version(1, 1, 0)) || trust.WasPublished(new Version(1, 3, 0)));
            }
        }

        [Fact]
        public void CompactionKeepsAnOlderPublicationThatStillRevokes()
        {
            using (var root = new TestRoot())
            {
                Remember(root, "1.0.0", Now.AddMinutes(-2), "0.9.0");
                // The newer publication of 1.0.0 drops the revocation, yet the older one is kept
                // because it still revokes 0.9.0.
                Remember(root, "1.0.0", Now.AddMinutes(-1));
                Assert.True(ReleaseTrust.Load(root.Path, Release.PublicKey, Now).IsRevoked(new Version(0, 9, 0)));
            }
        }

        [Fact]
        public async Task PackageDownloadRefusesWrongSizeAndDigestLeavingNothing()
        {
            byte[] package = Release.Zip(Release.Files());
            var release = Release.Verified(Release.Manifest("1.2.0", package, null, Now.AddMinutes(-1)), Now);
            // One appended byte gives the wrong length. One flipped bit in the middle keeps the
            // length but changes the digest.
            byte[] longer = new byte[package.Length + 1], changed = (byte[])package.Clone();
            package.CopyTo(longer, 0);
            changed[changed.Length / 2] ^= 1;
            var cases = new Dictionary<string, byte[]> { ["Unexpected response length"] = longer, ["Package integrity rejected"] = changed };
            foreach (var item in cases)
                using (var root = new TestRoot())
                {
                    var server = new ReleaseServer();
                    // The server answers the package URI with the altered bytes.
                    server.Responses[release.PackageUri.ToString()] = item.Value;
                    var refused = await Assert.ThrowsAsync<SecurityException>(() => PackageDownload.FetchUsing(release, root.Path, server, CancellationToken.None));
                    Assert.Equal(item.Key, refused.Message);
                    // Neither refusal leaves a partial download in the root.
                    Assert.Empty(Directory.GetFileSystemEntries(root.Path));
                }
        }
    }
}
