/*
 * Installs a per-user release in stages. PrepareAndActivate runs the work on a worker thread. It
 * first calls PrepareUsing, which creates the private root, cache and versions directories,
 * fetches the manifest, checks it against the uninstall registry and hands off to
 * ActivateReleaseUsing. It then calls CompletePreparedUsing to place the launcher, maintenance
 * tool, desktop shortcut and uninstall registration. ActivateReleaseUsing downloads the package,
 * refuses downgrades, stages or re-checks the version directory, then activates it or, for the
 * current version, verifies and probes it in place. InstallChecks supplies the verification
 * callbacks, and progress is recorded per stage under the same root and version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRex
{
    /// <summary>
    /// Static entry points that order download, staging, verification, activation and registration
    /// for one per-user root.
    /// </summary>
    public static class InstallCoordinator
    {
        /// <summary>
        /// Resolves to the full path of the prepared version directory, such as
        /// root\versions\1.4.2. The token is also given to Task.Run, so a cancellation before the
        /// worker starts cancels the task without running anything.
        /// </summary>
        public static Task<string> PrepareAndActivate(string root, string pinnedManifestKey, InstallChecks checks, CancellationToken cancel)
        {
            // An elevated process is refused before any work is queued, so every directory and
            // registry value is created under the non-elevated user.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(
                    WindowsBuiltInRole.Administrator))
                throw new InvalidOperationException(
                    "Run the per-user installer without elevation");
            return Task.Run(delegate {
                // The lease and the HTTP handler live for both phases and are disposed only after
                // registration finishes; the same handler serves the manifest and package
                // downloads.
                using (new TelroNia.UseLease())
                using (HttpClientHandler handler = ReleaseDownload.Transport())
                {
                    // One registry object is shared, so the compatibility check in PrepareUsing
                    // and the final registration read and write the same store.
                    var uninstallRegistry = new WindowsUserUninstallRegistry();
                    // Blocking is done on the worker thread; GetAwaiter().GetResult rethrows the
                    // original exception instead of wrapping it in an AggregateException.
                    string path = PrepareUsing(root, pinnedManifestKey, checks, handler,
                        cancel, uninstallRegistry).GetAwaiter().GetResult();
                    // The production path passes no checkpoint callback; the replacement verifiers
                    // are bound to the same cancellation token as the rest of the install.
                    CompletePreparedUsing(root, path, Environment.GetFolderPath(
                        Environment.SpecialFolder.DesktopDirectory),
                        delegate(string p) { checks.VerifyLauncherForReplacement(p, cancel); },
                        delegate(string p) {
                            checks.VerifyMaintenanceForReplacement(p, cancel);
                        }, uninstallRegistry, cancel, null);
                    return path;
                }
            }, cancel);
        }

        /// <summary>
        /// The leaf name of directory must parse as a Version, for example versions\1.4.2 gives
        /// 1.4.2, or Version.Parse throws before any stage runs. Stages run strictly in order:
        /// launcher, maintenance, shortcut, registration. The optional checkpoint receives a label
        /// after each stage; note the label "registration" differs from the recorded stage name
        /// "registered".
        /// </summary>
        internal static void CompletePreparedUsing(string root, string directory,
            string desktop, Action<string> verifyLauncher, Action<string> verifyMaintenance,
            IUserUninstallRegistry registry, CancellationToken cancel,
            Action<string> checkpoint)
        {
            if (verifyLauncher == null || verifyMaintenance == null || registry == null)
                throw new ArgumentNullException();
            cancel.ThrowIfCancellationRequested();
            // Compatibility with any existing uninstall entry is checked again, using the version
            // taken from the directory name, before anything is written.
            UserUninstallRegistration.RequireCompatible(registry.Read(),
                UserUninstallRegistration.Values(root,
                    Version.Parse(Path.GetFileName(directory))));
            var version = Version.Parse(Path.GetFileName(directory));
            // Progress for this version is begun before the first stage, so every later
            // CompletedStage call refers to an open record.
            InstallProgress.Begin(root, version, cancel);
            // Each stage is marked complete only after it returns, so a failure leaves the
            // previous stage as the last one recorded.
            StableLauncherInstall.Prepare(root, directory, verifyLauncher, cancel);
            InstallProgress.CompletedStage(root, version, "launcher", cancel);
            if (checkpoint != null) checkpoint("launcher");
            MaintenanceInstall.Prepare(root, directory, verifyMaintenance, cancel, null);
            InstallProgress.CompletedStage(root, version, "maintenance", cancel);
            if (checkpoint != null) checkpoint("maintenance");
            // Cancellation is observed between stages here and inside the callees; a stage that
            // has already finished is not undone.
            cancel.ThrowIfCancellationRequested();
            UserShortcut.EnsureAt(root, desktop);
            InstallProgress.CompletedStage(root, version, "shortcut", cancel);
            if (checkpoint != null) checkpoint("shortcut");
            cancel.ThrowIfCancellationRequested();
            UserUninstallRegistry.Register(root, version, registry);
            InstallProgress.CompletedStage(root, version, "registered", cancel);
            if (checkpoint != null) checkpoint("registration");
            // "complete" is written only after registration has succeeded.
            InstallProgress.CompletedStage(root, version, "complete", cancel);
        }

        /// <summary>
        /// When registry is null, both the trust recording and the registry compatibility check are
        /// skipped here; ActivateReleaseUsing still records trust itself.
        /// </summary>
        internal static async Task<string> PrepareUsing(string root, string pinnedManifestKey,
            IInstallChecks checks, HttpMessageHandler handler, CancellationToken cancel,
            IUserUninstallRegistry registry = null)
        {
            if (checks == null) throw new ArgumentNullException("checks");
            // Normalising to a full path keeps the cache, versions and trust paths consistent with
            // the ones Verify compares against.
            root = Path.GetFullPath(root);
            PrivateInstallDirectory.Ensure(root);
            string cache = Path.Combine(root, "cache");
            string versions = Path.Combine(root, "versions");
            PrivateInstallDirectory.Ensure(cache);
            PrivateInstallDirectory.Ensure(versions);
            // The manifest is fetched against the pinned key before anything about the release is
            // trusted or recorded.
            ReleaseManifest release = await ReleaseDownload.FetchUsing(
                pinnedManifestKey, handler, cancel).ConfigureAwait(false);
            if (registry != null)
            {
                // A pinned/valid manifest is trust material even when no new files are downloaded.
                ReleaseTrust.Remember(root, release, pinnedManifestKey, DateTime.UtcNow);
                cancel.ThrowIfCancellationRequested();
                // An incompatible existing registration stops the install before the package is
                // downloaded.
                UserUninstallRegistration.RequireCompatible(registry.Read(),
                    UserUninstallRegistration.Values(root, release.Version));
            }
            return await ActivateReleaseUsing(root, pinnedManifestKey, checks, handler,
                release, cancel).ConfigureAwait(false);
        }

        /// <summary>
        /// Works from an already fetched manifest and repeats the directory setup and trust
        /// recording, so it does not depend on PrepareUsing having run. It returns
        /// root\versions\&lt;release version&gt;.
        /// </summary>
        internal static async Task<string> ActivateReleaseUsing(string root,
            string pinnedManifestKey, IInstallChecks checks, HttpMessageHandler handler,
            ReleaseManifest release, CancellationToken cancel)
        {
            if (checks == null || release == null) throw new ArgumentNullException();
            root = Path.GetFullPath(root);
            PrivateInstallDirectory.Ensure(root);
            string cache = Path.Combine(root, "cache");
            string versions = Path.Combine(root, "versions");
            PrivateInstallDirectory.Ensure(cache);
            PrivateInstallDirectory.Ensure(versions);
            ReleaseTrust.Remember(root, release, pinnedManifestKey, DateTime.UtcNow);
            // Recovery runs first, so CurrentVersion reads the state left after recovery.
            VersionActivation.RecoverForUpdate(root);
            Version installed = VersionActivation.CurrentVersion(root);
            // Downgrades are refused: installed 2.1 with release 2.0 throws, while equal versions
            // continue to the in-place path below.
            if (installed != null && installed > release.Version)
                throw new SecurityException("Server release is older than installed version");
            // The archive lands in the cache and is deleted in the finally block whether staging
            // succeeds or fails.
            string archive = await PackageDownload.FetchUsing(release, cache, handler,
                cancel).ConfigureAwait(false);
            string directory;
            try
            {
                Dictionary<string, string> reusable = null;
                // Reuse is considered only across a version change, and only when both the new
                // manifest and the remembered manifest of the installed version carry file trust.
                // The installed directory and both file sets are passed to Select.
                if (installed != null && installed != release.Version
                    && release.HasFileTrust)
                {
                    var prior = ReleaseTrust.Load(root, pinnedManifestKey,
                        DateTime.UtcNow).Published(installed);
                    if (prior.HasFileTrust)
                        reusable = InstallerLibraryReuse.Select(
                            Path.Combine(versions, installed.ToString()), prior.Files(),
                            release.Files());
                }
                // The reuse map is only used when a fresh directory is staged; PrepareOrReuse
                // ignores it when the version directory already exists.
                directory = PrepareOrReuse(release, archive, versions, cancel, reusable);
            }
            finally
            {
                File.Delete(archive);
            }
            // For installed 1.4.2 and release 1.4.2 there is no activation. The directory is
            // verified and probed, then recorded in the inventory. A failed Verify raises
            // SecurityException and a failed Probe raises IOException.
            if (installed != null && installed == release.Version)
            {
                // Exact equality uses the prepared directory directly instead of activating it.
                if (!checks.Verify(directory, cancel))
                    throw new SecurityException("Installed version verification failed");
                if (!checks.Probe(directory, release.Version, cancel))
                    throw new IOException("Installed version check failed");
                RecordPrepared(root, directory, cancel);
                InstallProgress.Begin(root, release.Version, cancel);
                return directory;
            }
            // Activation gets two callbacks. The second one records the inventory only after the
            // self-check passes and returns false otherwise, so an unprobed directory is never
            // recorded.
            VersionActivation.Activate(root, release,
                delegate(string dir) { return checks.Verify(dir, cancel); },
                delegate(string dir) {
                    if (!checks.Probe(dir, release.Version, cancel)) return false;
                    RecordPrepared(root, dir, cancel);
                    return true;
                }, cancel);
            // Progress begins after activation returns; on the activation path the returned path
            // is the one PrepareOrReuse produced.
            InstallProgress.Begin(root, release.Version, cancel);
            return directory;
        }

        /// <summary>
        /// Each identity has the form versions/1.4.2/TordaRex.exe and always uses forward slashes.
        /// Any subdirectory or reparse point aborts before the inventory is written, so nothing is
        /// recorded for a directory that is not flat.
        /// </summary>
        private static void RecordPrepared(string root, string directory,
            CancellationToken cancel)
        {
            // Version directories are flat. Exact relative identities are recorded for every
            // file without copying package bytes.
            var identities = new List<string>();
            string version = Path.GetFileName(directory);
            foreach (string file in Directory.GetFileSystemEntries(directory))
            {
                cancel.ThrowIfCancellationRequested();
                if ((File.GetAttributes(file) & (FileAttributes.Directory
                    | FileAttributes.ReparsePoint)) != 0)
                    throw new SecurityException("Flat owned payload required");
                identities.Add("versions/" + version + "/" + Path.GetFileName(file));
            }
            cancel.ThrowIfCancellationRequested();
            UserInstallInventory.Record(root, identities);
        }

        /// <summary>
        /// If versions\&lt;version&gt; is absent, the archive is staged there directly. Otherwise
        /// the existing directory is kept only if a fresh staging of the same archive, made in a
        /// temporary .compare-&lt;guid&gt; directory, yields exactly the same file names and
        /// SHA-256 hashes.
        /// </summary>
        internal static string PrepareOrReuse(ReleaseManifest release, string archive,
            string versions, CancellationToken cancel,
            Dictionary<string, string> reusable = null)
        {
            string destination = Path.Combine(versions, release.Version.ToString());
            if (!Directory.Exists(destination))
                return PackageStage.Prepare(release, archive, versions, cancel, reusable);
            PrivateInstallDirectory.Ensure(destination);
            // The "N" format gives 32 hex digits without dashes, so each comparison directory gets
            // its own name under versions.
            string compare = Path.Combine(versions, ".compare-" + Guid.NewGuid().ToString("N"));
            PrivateInstallDirectory.Ensure(compare);
            string staged = null;
            try
            {
                // The comparison staging is made without the reuse map, so every expected hash
                // comes from the archive itself.
                staged = PackageStage.Prepare(release, archive, compare, cancel);
                var expected = FlatHashes(staged, cancel);
                var actual = FlatHashes(destination, cancel);
                // Equal counts plus the per-name lookup below mean the two sets match exactly: an
                // extra, missing or altered file in the retained directory throws.
                if (expected.Count != actual.Count)
                    throw new SecurityException("Retained version differs from signed package");
                foreach (var file in expected)
                {
                    string actualHash;
                    if (!actual.TryGetValue(file.Key, out actualHash) || actualHash != file.Value)
                        throw new SecurityException("Retained version differs from signed package");
                }
                return destination;
            }
            finally
            {
                // Cleanup deletes only plain files. A directory or reparse point throws and leaves
                // the comparison tree in place. The non-recursive Directory.Delete calls throw if
                // anything remains.
                if (staged != null)
                {
                    foreach (string file in Directory.GetFileSystemEntries(staged))
                    {
                        if ((File.GetAttributes(file) & (FileAttributes.Directory
                            | FileAttributes.ReparsePoint)) != 0) throw new
                            SecurityException("Unexpected comparison payload; cleanup unconfirmed");
                        File.Delete(file);
                    }
                    Directory.Delete(staged, false);
                }
                Directory.Delete(compare, false);
            }
        }

        /// <summary>
        /// Keys are bare file names, compared case-insensitively; values are base64 SHA-256 digests
        /// of 44 characters. These are not interchangeable with the lowercase hex produced by
        /// HashFile.
        /// </summary>
        private static Dictionary<string, string> FlatHashes(
            string directory, CancellationToken cancel)
        {
            var result = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.GetFileSystemEntries(directory))
            {
                cancel.ThrowIfCancellationRequested();
                if ((File.GetAttributes(file) & (FileAttributes.Directory
                    | FileAttributes.ReparsePoint)) != 0)
                    throw new SecurityException("Flat payload required");
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sha = SHA256.Create())
                    result.Add(Path.GetFileName(file), Convert.ToBase64String(
                        sha.ComputeHash(stream)));
            }
            return result;
        }
    }

    /// <summary>
    /// Holds the pinned publishers and content hashes. The With methods return shallow clones, so
    /// the clones share the pin dictionaries, which are only filled by the constructor.
    /// </summary>
    public sealed class InstallChecks : IInstallChecks
    {
        private readonly string verifierExecutable;
        private readonly Dictionary<string, string> publishers;
        /// <summary>
        /// While trustRoot is null, Verify and VerifyComponent use only the constructor pins.
        /// </summary>
        private string trustRoot;
        private string manifestKey;
        private Action<string, string, CancellationToken> signatureVerifier;
        public InstallChecks WithReleaseTrust(string root, string key)
        {
            // A blank key is rejected; the root is stored as a full path so Verify can compare
            // exact version paths.
            if (String.IsNullOrWhiteSpace(key)) throw new ArgumentException(
                "Embedded release key required");
            // MemberwiseClone leaves the original instance unchanged, so a copy without release
            // trust stays usable.
            var clone = (InstallChecks)MemberwiseClone();
            clone.trustRoot = Path.GetFullPath(root);
            clone.manifestKey = key;
            return clone;
        }

        internal InstallChecks WithSignatureVerifier(Action<string, string, CancellationToken> verifier)
        {
            if (verifier == null) throw new ArgumentNullException("verifier");
            var clone = (InstallChecks)MemberwiseClone();
            clone.signatureVerifier = verifier;
            return clone;
        }
        /// <summary>
        /// An injected verifier takes precedence. Otherwise the external verifier is run with the
        /// file and its pin under a 10000 limit, and any non-zero exit is treated as a rejected
        /// signature.
        /// </summary>
        private void Signature(string file, string pin, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (signatureVerifier != null) signatureVerifier(file, pin, cancel);
            else if (BoundedProcess.Run(verifierExecutable, new []{"--verify-signature", file, pin},
                10000, cancel) != 0)
                throw new SecurityException("Release binary signature rejected");
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, the same format the constructor requires for pins
        /// and content hashes.
        /// </summary>
        private static string HashFile(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "")
                    .ToLowerInvariant();
        }

        /// <summary>
        /// Builds checks with no content files, so a verified directory may hold only pinned
        /// binaries.
        /// </summary>
        public InstallChecks(string trustedVerifierExecutable,
            IDictionary<string, string> publisherPins) : this(trustedVerifierExecutable,
                publisherPins, null)
        {
        }

        /// <summary>
        /// Names differing only by case count as one file, for example icon.ico and ICON.ICO.
        /// </summary>
        private readonly Dictionary<string, string> contentHashes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Binaries are pinned by file name to a publisher; content files are only
        // allowlisted and hashed.
        public InstallChecks(string trustedVerifierExecutable,
            IDictionary<string, string> publisherPins,
            IDictionary<string, string> pinnedContentHashes)
        {
            // The verifier path is made absolute once, so later working-directory changes do not
            // move it.
            verifierExecutable = Path.GetFullPath(trustedVerifierExecutable);
            publishers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pin in publisherPins)
            {
                // Each key must be a bare .exe or .dll name; for example bin\a.dll is rejected
                // because GetFileName returns a.dll.
                if (Path.GetFileName(pin.Key) != pin.Key || String.IsNullOrWhiteSpace(pin.Key)
                    || pin.Key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || !(pin.Key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    || pin.Key.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("Flat binary payload required");
                // Trim strips lowercase hex from both ends, so any other character, including
                // uppercase A–F, leaves a remainder and is rejected. A duplicate name differing
                // only by case makes Add throw.
                if (pin.Value == null || pin.Value.Length != 64 || pin.Value.Trim(
                    "0123456789abcdef".ToCharArray()).Length != 0)
                    throw new ArgumentException("Publisher pin required");
                publishers.Add(pin.Key, pin.Value);
            }
            // The Start executable must always be among the pinned binaries.
            if (publishers.Count > 32 || !publishers.ContainsKey("TordaRex.exe"))
                throw new ArgumentException("Start binary required");
            if (pinnedContentHashes != null)
                foreach (var item in pinnedContentHashes)
                {
                    // Content entries follow the same bare-name rule, restricted to .txt and .ico,
                    // and at most 8 are allowed once all are added.
                    if (Path.GetFileName(item.Key) != item.Key || String.IsNullOrWhiteSpace(item.Key)
                        || item.Key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                        || !(item.Key.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                        || item.Key.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)))
                        throw new ArgumentException("Only pinned license and icon content allowed");
                    if (item.Value == null || item.Value.Length != 64 || item.Value.Trim(
                        "0123456789abcdef".ToCharArray()).Length != 0)
                        throw new ArgumentException("Content hash required");
                    contentHashes.Add(item.Key, item.Value);
                }
            if (contentHashes.Count > 8) throw new ArgumentException("Too many content files");
        }
        /// <summary>
        /// Returns true or throws; it never returns false. With release trust and file trust, the
        /// published manifest of this exact version replaces the constructor publishers and content
        /// hashes.
        /// </summary>
        public bool Verify(string directory, CancellationToken cancel)
        {
            directory = Path.GetFullPath(directory);
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(
                "Prepared payload missing");
            PrivateInstallDirectory.Ensure(directory);
            var expectedPublishers = publishers;
            var expectedContent = contentHashes;
            Dictionary<string, string> expectedFiles = null;
            if (trustRoot != null)
            {
                var trust = ReleaseTrust.Load(trustRoot, manifestKey, DateTime.UtcNow);
                // The checked parent and exact version path must identify a published release.
                Version version;
                // The directory must be exactly trustRoot\versions\<canonical version>; for
                // example 1.04 parses as 1.4, whose text "1.4" no longer matches, so it is
                // rejected.
                if (!Version.TryParse(Path.GetFileName(directory), out version)
                    || !String.Equals(directory, Path.Combine(trustRoot, "versions",
                        version.ToString()), StringComparison.OrdinalIgnoreCase))
                    throw new SecurityException("Release verification scope");
                if (trust.IsRevoked(version)) throw new SecurityException("Release revoked");
                var release = trust.Published(version);
                if (release.HasFileTrust)
                {
                    // The published manifest of this version supplies publishers and file hashes.
                    expectedPublishers = release.Publishers();
                    expectedFiles = release.Files();
                    // Binary names must match the manifest publishers exactly, using ordinal
                    // comparison, so a case change alone counts as a changed set.
                    if (!new HashSet<string>(publishers.Keys, StringComparer.Ordinal)
                        .SetEquals(expectedPublishers.Keys))
                        throw new SecurityException("Release binary set changed");
                    var expectedNames = new HashSet<string>(publishers.Keys, StringComparer.Ordinal);
                    expectedNames.UnionWith(contentHashes.Keys);
                    // The manifest file list must be exactly the pinned binaries plus the pinned
                    // content files.
                    if (!expectedNames.SetEquals(expectedFiles.Keys))
                        throw new SecurityException("Release payload set changed");
                    // Content hashes are then taken from the manifest, not from the constructor
                    // values.
                    expectedContent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string content in contentHashes.Keys) expectedContent.Add(
                        content, expectedFiles[content]);
                }
            }
            string[] files = Directory.GetFileSystemEntries(directory);
            // The entry count must equal binaries plus content files; with the per-name lookups
            // below, this makes the directory hold exactly the expected files.
            if (files.Length != publishers.Count + contentHashes.Count)
                throw new SecurityException("Unexpected release payload");
            foreach (string file in files)
            {
                cancel.ThrowIfCancellationRequested();
                if ((File.GetAttributes(file) & (FileAttributes.Directory
                    | FileAttributes.ReparsePoint)) != 0) throw new SecurityException(
                    "Unexpected release file");
                string expected;
                // With file trust, every file is hashed against the manifest before its signature
                // or content check.
                if (expectedFiles != null)
                {
                    if (!expectedFiles.TryGetValue(Path.GetFileName(file), out expected)
                        || HashFile(file) != expected)
                        throw new SecurityException("Signed release file hash rejected");
                }
                // Binaries are signature-checked against their publisher. Content files must be at
                // most 1048576 bytes and match their SHA-256 hash. Any other name is rejected.
                if (expectedPublishers.TryGetValue(Path.GetFileName(file), out expected))
                    Signature(file, expected, cancel);
                else if (expectedContent.TryGetValue(Path.GetFileName(file), out expected))
                    // Content is never executed, only size-limited and hashed.
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                        FileShare.Read))
                    using (var sha = SHA256.Create())
                    {
                        if (stream.Length > 1024 * 1024) throw new SecurityException(
                            "Content file too large");
                        string actual = BitConverter.ToString(sha.ComputeHash(stream))
                            .Replace("-", "").ToLowerInvariant();
                        if (actual != expected) throw new SecurityException(
                            "Content file hash mismatch");
                    }
                else throw new SecurityException("Unexpected release file");
            }
            return true;
        }
        /// <summary>
        /// Runs TordaRex.exe from the directory with --self-check and the expected version, and
        /// succeeds only on exit code 0.
        /// </summary>
        public bool Probe(string directory, Version expected, CancellationToken cancel)
        {
            string executable = Path.Combine(Path.GetFullPath(directory), "TordaRex.exe");
            return BoundedProcess.Run(executable, new []{"--self-check",
                expected.ToString()}, 15000, cancel) == 0;
        }

        public void VerifyMaintenance(string path, CancellationToken cancel)
        {
            VerifyMaintenanceCore(path, cancel, false);
        }

        internal void VerifyMaintenanceForReplacement(string path, CancellationToken cancel)
        {
            VerifyMaintenanceCore(path, cancel, true);
        }

        /// <summary>
        /// If the component is reported revoked, the self-check is skipped, so a revoked
        /// maintenance binary is never run.
        /// </summary>
        private void VerifyMaintenanceCore(string path, CancellationToken cancel, bool replacement)
        {
            bool revoked;
            VerifyComponent(path, "TordaRex-Uninstall.exe", replacement, cancel, out revoked);
            if (revoked) return;
            if (BoundedProcess.Run(Path.GetFullPath(path), new []{"--self-check"}, 10000,
                cancel) != 0) throw new SecurityException("Maintenance self-check rejected");
        }

        public void VerifyLauncher(string path, CancellationToken cancel)
        {
            bool revoked;
            VerifyComponent(path, "TordaRex-Launcher.exe", false, cancel, out revoked);
        }

        internal void VerifyLauncherForReplacement(string path, CancellationToken cancel)
        {
            bool revoked;
            VerifyComponent(path, "TordaRex-Launcher.exe", true, cancel, out revoked);
        }

        /// <summary>
        /// The name must be one of the constructor pins. The file stays open with FileShare.Read
        /// during the check, so other writers are denied. With file trust, the manifests choose the
        /// publisher from the name, the hash and the replacement flag and set revoked. The
        /// signature is checked even when revoked is set.
        /// </summary>
        internal void VerifyComponent(string path, string name, bool replacement,
            CancellationToken cancel, out bool revoked)
        {
            path = Path.GetFullPath(path);
            revoked = false;
            string publisher;
            if (!publishers.TryGetValue(name, out publisher))
                throw new SecurityException("Trusted component publisher required");
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // With release trust, the trusted manifests supply the component publisher.
                if (trustRoot != null)
                {
                    var trust = ReleaseTrust.Load(trustRoot, manifestKey, DateTime.UtcNow);
                    if (trust.HasFileTrust)
                        publisher = trust.ComponentPublisher(name, HashFile(path), replacement,
                            out revoked);
                }
                Signature(path, publisher, cancel);
            }
        }
    }
}
