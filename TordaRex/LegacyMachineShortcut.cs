/*
 * Finds, backs up and removes a machine-wide legacy desktop shortcut, and runs an elevated device
 * setup whose result is read back from protected setup files and the machine certificate store.
 * PlanAt and PlanDefault map a shortcut path to the lowercase SHA-256 hex of its bytes, but only
 * when the ownership check accepts it. Complete re-hashes each planned file, stores a verified
 * backup and passes the same map to removal. RetireAfterAdmission relaunches the signed executable
 * elevated and confirms the result by planning again. MachineInstallStation checks the
 * executable's signature before every inspect or configure, and classifies the machine through
 * InspectProtected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRex {
    /// <summary>
    /// Static helpers that find, back up and remove the shortcut. Each step works on the
    /// path-to-hash map from PlanAt, so a file whose bytes change after review is never touched.
    /// </summary>
    internal static class LegacyMachineShortcut {
        /// <summary>
        /// Shell change notification from shell32, used only to make the desktop refresh after the
        /// shortcut is gone.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(uint eventId, uint flags, string item1, IntPtr item2);

        /// <summary>
        /// Runs on a pool thread and completes without doing anything when no owned shortcut is
        /// planned. Otherwise an elevated copy of the executable does the removal, and success
        /// counts only when the exit code is 0 and a fresh plan comes back empty.
        /// </summary>
        internal static Task RetireAfterAdmission(string executable, string publisher, CancellationToken cancel) {
            return Task.Run(delegate {
                cancel.ThrowIfCancellationRequested();
                if (PlanDefault().Count == 0) return;
                // Keeps the executable open with read-only sharing, so no other handle can write
                // to it between the signature check and the elevated launch.
                using (new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // A non-zero result from the signature check child process, or a run longer than
                // 10 seconds, stops the retirement before any elevation is asked for.
                if (BoundedProcess.Run(executable,
                    new string[] { "--verify-signature", executable, publisher }, 10000, cancel) != 0)
                    throw new SecurityException("Retirement publisher");
                // UseShellExecute with the runas verb asks for elevation. The child receives only
                // the retirement switch.
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = executable,
                        Arguments = "--retire-launch-shortcut", UseShellExecute = true,
                        Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
                try {
                    // Start returns null when no new process was started, which is treated here as
                    // failure rather than as success.
                    if (process == null) throw new IOException("Shortcut retirement unavailable");
                    // Waits at most 30 seconds. A child that is still running is reported as
                    // unconfirmed and is not killed.
                    if (!process.WaitForExit(30000)) throw new IOException("Shortcut retirement cleanup unconfirmed");
                    cancel.ThrowIfCancellationRequested();
                    // Trusts the child's exit code only together with a new plan. A zero exit
                    // while an owned shortcut is still on the desktop still throws.
                    if (process.ExitCode != 0 || PlanDefault().Count != 0) throw new IOException("Shortcut retirement not confirmed");
                } finally { if (process != null) process.Dispose(); }
                }
                // Runs only after a confirmed removal. It tells the shell that the common desktop
                // folder changed, so the icon disappears without a manual refresh.
                SHChangeNotify(0x2000, 0x2005, Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonDesktopDirectory), IntPtr.Zero);
            }, cancel);
        }

        /// <summary>
        /// Returns 5 when the process lacks the Administrators role, 4 when the signature check
        /// fails, 1 on any exception and 0 after Complete succeeds.
        /// </summary>
        internal static int RunElevated(string publisher) {
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                return 5;
            // The catch-all turns every failure, including the 20-second timeout token firing
            // inside Complete, into exit code 1.
            try {
                // One token caps both the signature check and the whole backup-and-remove pass at
                // 20 seconds.
                using (CancellationTokenSource source = new CancellationTokenSource(TimeSpan.FromSeconds(20))) {
                    // Verifies the assembly that is actually running, not a path passed in by the
                    // caller.
                    string executable = Assembly.GetExecutingAssembly().Location;
                    if (BoundedProcess.Run(executable,
                        new string[] { "--verify-signature", executable, publisher },
                        10000, source.Token) != 0) return 4;
                    Complete(source.Token);
                    return 0;
                }
            } catch { return 1; }
        }

        /// <summary>
        /// Returns an empty map when the shortcut is missing, outside 76 to 65536 bytes, or not
        /// accepted by LegacyShortcut.Owned. Otherwise the map holds exactly one entry: full link
        /// path mapped to 64 lowercase hex characters.
        /// </summary>
        internal static Dictionary<string, string> PlanAt(string desktop, string client) {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string link = Path.Combine(Path.GetFullPath(desktop), "IXDALIX.lnk");
            // Runs before the existence check, so a link or redirect at this path is dealt with
            // before anything is read through it.
            MachineSetupStorage.NoLinks(link);
            if (!File.Exists(link)) return result;
            byte[] body;
            using (FileStream stream = new FileStream(link, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // 76 bytes is the fixed shell-link header size. Anything smaller cannot be a
                // shortcut, and the upper bound keeps the in-memory copy small.
                if (stream.Length < 76 || stream.Length > 65536) return result;
                body = new byte[(int)stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than asked for, so the loop continues until
                // the buffer is full. A zero read before then means the file shrank and throws.
                while (offset < body.Length) {
                    int read = stream.Read(body, offset, body.Length - offset);
                    if (read <= 0) throw new IOException("Shortcut read incomplete");
                    offset += read;
                }
            }
            // An ownership check that throws SecurityException counts the same as "not ours":
            // nothing is planned and nothing is removed.
            try { if (!LegacyShortcut.Owned(body, Path.GetFullPath(client))) return result; }
            catch (SecurityException) { return result; }
            // BitConverter gives "AB-CD-…", so stripping dashes and lowering yields "abcd…".
            // Complete and the removal step compare against this exact format.
            using (SHA256 hash = SHA256.Create()) result.Add(link,
                BitConverter.ToString(hash.ComputeHash(body)).Replace("-", "").ToLowerInvariant());
            return result;
        }

        /// <summary>
        /// Fixes the two places a real run looks at: the all-users desktop and the machine client
        /// folder under common application data.
        /// </summary>
        internal static Dictionary<string, string> PlanDefault() {
            return PlanAt(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "IXDALIX-Machine", "Client"));
        }

        /// <summary>
        /// Plans again instead of trusting an earlier plan, so it does nothing when the shortcut is
        /// already gone.
        /// </summary>
        internal static void Complete(CancellationToken cancel) {
            Dictionary<string, string> reviewed = PlanDefault();
            if (reviewed.Count == 0) return;
            string backupRoot = Path.Combine(MachineSetupStorage.Root, "legacy-desktop-backup");
            MachineSetupStorage.EnsureDirectory(backupRoot);
            foreach (KeyValuePair<string, string> item in reviewed) {
                cancel.ThrowIfCancellationRequested();
                // Backups are named by content hash. Retrying with an unchanged shortcut reuses
                // the same backup file instead of adding copies.
                string backup = Path.Combine(backupRoot, item.Value + ".lnk");
                MachineSetupStorage.NoLinks(backup);
                byte[] body = File.ReadAllBytes(item.Key);
                // Bytes read now must hash to the planned value. A shortcut edited between
                // planning and backup aborts the whole pass before any removal.
                using (SHA256 hash = SHA256.Create())
                    if (BitConverter.ToString(hash.ComputeHash(body)).Replace("-", "").ToLowerInvariant() != item.Value)
                        throw new SecurityException("Shortcut changed before backup");
                // An existing backup is not overwritten. CreateNew also fails if another process
                // creates the file first.
                if (!File.Exists(backup)) {
                    using (FileStream output = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        // Flush(true) forces the bytes to disk before the file is protected and
                        // before the original is removed.
                        output.Write(body, 0, body.Length); output.Flush(true);
                    }
                    MachineSetupStorage.ProtectFile(backup);
                }
                // Re-hashes the backup on disk whether it was just written or already there, so a
                // stale or altered backup blocks removal.
                using (SHA256 hash = SHA256.Create())
                    if (BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(backup))).Replace("-", "").ToLowerInvariant() != item.Value)
                        throw new SecurityException("Shortcut backup mismatch");
            }
            // Removal gets the same path-to-hash map, and only after every entry has a verified
            // backup.
            OwnedProgramRemoval.RemoveVerifiedPaths(reviewed, cancel, null);
        }
    }

    /// <summary>
    /// Install station that runs only a signature-checked executable. Inspect reports the machine
    /// state; Configure runs the elevated device setup and then inspects again.
    /// </summary>
    internal sealed class MachineInstallStation : IInstallStation {
        private readonly string executable;
        private readonly string publisher;
        /// <summary>
        /// Optional extra address. When set, the start profile must also carry a host route to it.
        /// </summary>
        internal string StartRdpAddress;
        /// <summary>
        /// Extra readiness check, required to be non-null. It is consulted only by Inspect, not by
        /// InspectAfterFirstStart.
        /// </summary>
        private readonly Func<CancellationToken, bool> runtimeReady;
        internal MachineInstallStation(string executable, string publisher, Func<CancellationToken, bool> runtimeReady) {
            if (runtimeReady == null) throw new ArgumentNullException("runtimeReady");
            this.executable = Path.GetFullPath(executable);
            this.publisher = publisher;
            this.runtimeReady = runtimeReady;
        }
        /// <summary>
        /// Returns false when the profile file is missing or larger than 32768 bytes. The ACL
        /// checks run first and may throw, which InspectCore turns into ReconciliationRequired.
        /// </summary>
        internal static bool StartProfileReady(string identity, string address) {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"IXDALIX VPN\config\IXDALIX\IXDALIX-Machine-Start.ovpn");
            if (!File.Exists(path)) return false;
            MachineSetupStorage.VerifyAcl(Path.GetDirectoryName(path), true);
            MachineSetupStorage.VerifyAcl(path, false);
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (file.Length > 32768) return false;
                using (StreamReader reader = new StreamReader(file)) {
                    // Line endings are normalized so that the exact "\n"-delimited matches below
                    // also accept CRLF files.
                    string text = reader.ReadToEnd().Replace("\r\n", "\n");
                    return StartProfileMatches(text, identity, address);
                }
            }
        }
        internal static bool StartProfileMatches(string text, string identity, string address) {
            if (text == null || text.Length > 32768) return false;
            int routes = 0, remotes = 0, nodes = 0;
            foreach (string line in text.Split('\n')) {
                if (line.StartsWith("route ", StringComparison.Ordinal)) routes++;
                if (line.StartsWith("remote ", StringComparison.Ordinal)) remotes++;
                if (line.StartsWith("dev-node ", StringComparison.Ordinal)) nodes++;
            }
            return routes == (string.IsNullOrEmpty(address) ? 1 : 2) && remotes == 1 && nodes == 1 &&
                text.StartsWith("# IXDALIX device SHA256 " + identity + "\n", StringComparison.Ordinal) &&
                text.Contains("\nremote dostep.vpn-gateway.example 1195\n") &&
                text.Contains("\ndev-node IXDALIX-Machine-Start\n") &&
                text.Contains("\nroute 10.77.98.254 255.255.255.255\n") &&
                (string.IsNullOrEmpty(address) || text.Contains("\nroute " + address + " 255.255.255.255\n"));
        }
        /// <summary>
        /// True only when the signature check child exits 0 within 10 seconds.
        /// </summary>
        private bool Trusted(CancellationToken cancel) {
            return BoundedProcess.Run(executable,
                new string[] { "--verify-signature", executable, publisher }, 10000, cancel) == 0;
        }
        public Task<StationStatus> Inspect(string operationId, CancellationToken cancel) {
            return InspectCore(operationId, cancel, true);
        }
        public Task<StationStatus> InspectAfterFirstStart(string operationId, CancellationToken cancel) {
            return InspectCore(operationId, cancel, false);
        }
        /// <summary>
        /// Only a Ready status can be downgraded, and the downgrade is to AdministratorRequired.
        /// Before the first start, both the runtime check and the profile check must pass, and the
        /// profile check is skipped once the runtime check fails. After the first start, only the
        /// profile is checked.
        /// </summary>
        internal static StationStatus InspectReady(StationStatus status, bool beforeStart,
            Func<bool> runtime, Func<bool> profile, Func<bool> shortcut) {
            return status.State == StationState.Ready &&
                !((!beforeStart || runtime()) && profile()) ?
                new StationStatus(StationState.AdministratorRequired, null) : status;
        }
        private Task<StationStatus> InspectCore(string operationId, CancellationToken cancel, bool beforeStart) {
            return Task.Run(delegate {
                // The operation ID goes into file names, an event name and command-line arguments,
                // so it is validated before any of them are built.
                if (!MachineSetupStorage.ValidId(operationId)) throw new ArgumentException("Operation ID required");
                if (!Trusted(cancel)) return new StationStatus(StationState.Unavailable, null);
                cancel.ThrowIfCancellationRequested();
                try {
                    // Setup files and ACL problems surface as SecurityException or
                    // UnauthorizedAccessException. Both map to ReconciliationRequired instead of
                    // failing the task.
                    StationStatus status = InspectProtected(operationId);
                    return InspectReady(status, beforeStart, () => runtimeReady(cancel),
                        delegate { return StartProfileReady(status.Identity, StartRdpAddress); },
                        delegate { return LegacyMachineShortcut.PlanDefault().Count > 0; });
                } catch (SecurityException) {
                    return new StationStatus(StationState.ReconciliationRequired, null);
                } catch (UnauthorizedAccessException) {
                    return new StationStatus(StationState.ReconciliationRequired, null);
                }
            }, cancel);
        }
        /// <summary>
        /// Checks in order: the setup receipt, the maintenance marker, the device and ready files
        /// with their certificate, then leftovers. The first match decides the state. Missing is
        /// returned only when no trace of a setup is found.
        /// </summary>
        internal static StationStatus InspectProtected(string id) {
            string receiptPath = MachineSetupStorage.ReceiptPath(id);
            string receiptState = null;
            if (File.Exists(receiptPath)) {
                Dictionary<string, object> receipt = MachineSetupStorage.Read(receiptPath);
                object format, operation, receiptValue, pid, startValue;
                // The receipt must carry the expected format, this same operation ID and a string
                // state. Any mismatch throws, and InspectCore reports that as
                // ReconciliationRequired.
                if (!receipt.TryGetValue("format", out format) || !Equals(format, "tordarex-device-setup/1") ||
                    !receipt.TryGetValue("operationId", out operation) || !Equals(operation, id) ||
                    !receipt.TryGetValue("state", out receiptValue) || !(receiptValue is string))
                    throw new SecurityException("Unexpected setup receipt");
                receiptState = (string)receiptValue;
                if (receiptState == "review") return new StationStatus(StationState.ReconciliationRequired, null);
                // A "running" receipt counts as Running only while a process with that ID is alive
                // and its start time equals the recorded ticks. The start-time match guards
                // against a reused process ID.
                if (receiptState == "running") {
                    long startedTicks;
                    if (!receipt.TryGetValue("pid", out pid) || !(pid is int) ||
                        !receipt.TryGetValue("started", out startValue) ||
                        !long.TryParse(startValue as string, out startedTicks))
                        throw new SecurityException("Setup process receipt");
                    try {
                        using (System.Diagnostics.Process running = System.Diagnostics.Process.GetProcessById((int)pid)) {
                            return new StationStatus(!running.HasExited && running.StartTime.ToUniversalTime().Ticks == startedTicks
                                ? StationState.Running : StationState.ReconciliationRequired, null);
                        }
                    } catch (ArgumentException) {
                        return new StationStatus(StationState.ReconciliationRequired, null);
                    } catch (System.ComponentModel.Win32Exception) {
                        return new StationStatus(StationState.ReconciliationRequired, null);
                    }
                }
                // Only "ready" and "pending" fall through to the file checks. Any other state
                // string is rejected.
                if (receiptState != "ready" && receiptState != "pending")
                    throw new SecurityException("Setup state unknown");
            }
            string maintenance = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "IXDALIX-Machine");
            MachineSetupStorage.NoLinks(maintenance);
            // A maintenance marker short-circuits all later checks. The renewal format reports
            // Ready without an identity, and any other content reports ReconciliationRequired.
            if (File.Exists(Path.Combine(maintenance, "maintenance.json"))) {
                Dictionary<string, object> marker = MachineSetupStorage.Read(Path.Combine(maintenance, "maintenance.json"));
                object format;
                return new StationStatus(marker.TryGetValue("format", out format) && Equals(format, "ixdalix-device-renewal/1") ?
                    StationState.Ready : StationState.ReconciliationRequired, null);
            }
            string devicePath = Path.Combine(maintenance, "device.json");
            string readyPath = Path.Combine(maintenance, "ready.json");
            if (File.Exists(devicePath) && File.Exists(readyPath)) {
                // DeviceIdentity derives the expected certificate hash from the device and ready
                // files. It is compared with the SHA-256 hex of each certificate's raw bytes.
                string identity = MachineSetupStorage.DeviceIdentity(
                    MachineSetupStorage.Read(devicePath), MachineSetupStorage.Read(readyPath));
                int count = 0; bool active = false;
                using (System.Security.Cryptography.X509Certificates.X509Store store =
                    new System.Security.Cryptography.X509Certificates.X509Store(
                        System.Security.Cryptography.X509Certificates.StoreName.My,
                        System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine)) {
                    store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                    // Each certificate from the store is disposed after its check. Only
                    // certificates that have a private key are counted.
                    foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 certificate in store.Certificates)
                        using (certificate)
                        using (SHA256 hash = SHA256.Create())
                            if (BitConverter.ToString(hash.ComputeHash(certificate.RawData)).Replace("-", "").ToLowerInvariant() == identity &&
                                certificate.HasPrivateKey) {
                                count++;
                                active = certificate.NotBefore.ToUniversalTime() <= DateTime.UtcNow;
                            }
                }
                // Exactly one matching certificate is required. Zero or duplicates need
                // reconciliation, and so does a certificate whose NotBefore is still in the
                // future.
                if (count != 1 || !active) return new StationStatus(StationState.ReconciliationRequired, null);
                // A valid certificate is still not enough. The renewal client must be installed
                // with an expiry in the future, otherwise an administrator is required.
                return !CertificateRenewalClient.Installed() || CertificateRenewalClient.Expiry() <= DateTime.UtcNow ?
                    new StationStatus(StationState.AdministratorRequired, null) :
                    new StationStatus(StationState.Ready, identity);
            }
            // A pending receipt without completed device files means setup has not finished yet.
            if (receiptState == "pending") return new StationStatus(StationState.AdministratorRequired, null);
            // Only one of the device and ready files, or an installer folder alone, indicates a
            // partial machine setup.
            if (File.Exists(devicePath) || File.Exists(readyPath) ||
                Directory.Exists(Path.Combine(maintenance, "Installer")))
                return new StationStatus(StationState.ReconciliationRequired, null);
            string compatibility = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "IXDALIX");
            // Per-user data in the current user's local application data also blocks the Missing
            // result.
            if (File.Exists(Path.Combine(compatibility, "device.json")) ||
                File.Exists(Path.Combine(compatibility, "installation.dpapi")))
                return new StationStatus(StationState.ReconciliationRequired, null);
            return new StationStatus(StationState.Missing, null);
        }
        /// <summary>
        /// Named manual-reset event used to ask the elevated setup process to stop.
        /// </summary>
        private static EventWaitHandle CreateStop(string id) {
            System.Security.AccessControl.EventWaitHandleSecurity security =
                new System.Security.AccessControl.EventWaitHandleSecurity();
            // Inherited rules are dropped. Only the current user, LocalSystem (S-1-5-18) and the
            // built-in Administrators group (S-1-5-32-544) get access.
            security.SetAccessRuleProtection(true, false);
            SecurityIdentifier[] allowed = new SecurityIdentifier[] {
                WindowsIdentity.GetCurrent().User,
                new SecurityIdentifier("S-1-5-18"),
                new SecurityIdentifier("S-1-5-32-544")
            };
            foreach (SecurityIdentifier allowedSid in allowed)
                security.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                    allowedSid, System.Security.AccessControl.EventWaitHandleRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            bool created;
            // The name is derived from the operation ID, so the setup process can open the same
            // event by that ID.
            return new EventWaitHandle(false, EventResetMode.ManualReset,
                "Local\\TordaRex-Setup-Cancel-" + id, out created, security);
        }
        public Task<StationStatus> Configure(string operationId, CancellationToken cancel) {
            return Task.Run(delegate {
                if (!MachineSetupStorage.ValidId(operationId)) throw new ArgumentException("Operation ID required");
                cancel.ThrowIfCancellationRequested();
                // The executable stays open with read-only sharing through the signature check,
                // the launch and the wait.
                using (new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (!Trusted(cancel)) return new StationStatus(StationState.Unavailable, null);
                    EventWaitHandle stop = CreateStop(operationId);
                    try {
                        // The named event may already exist from an earlier run and still be
                        // signaled, so it is cleared before launch.
                        stop.Reset();
                        System.Diagnostics.Process process;
                        try {
                            process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                                FileName = executable, Arguments = "--configure-device " + operationId,
                                UseShellExecute = true, Verb = "runas",
                                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                            });
                        } catch (System.ComponentModel.Win32Exception exception) {
                            // Native error 1223 means the elevation prompt was declined, which is
                            // reported as a state rather than thrown.
                            if (exception.NativeErrorCode == 1223)
                                return new StationStatus(StationState.AdministratorRequired, null);
                            throw;
                        }
                        if (process == null) throw new IOException("Setup process unavailable");
                        using (process) {
                            System.Diagnostics.Stopwatch deadline = System.Diagnostics.Stopwatch.StartNew();
                            // Polls every 50 milliseconds so that cancellation and the 190-second
                            // deadline are noticed quickly.
                            while (!process.WaitForExit(50)) {
                                if (cancel.IsCancellationRequested || deadline.ElapsedMilliseconds > 190000) {
                                    // Signals the stop event, then allows 10 seconds for the child
                                    // to exit. Throws OperationCanceledException when the caller
                                    // cancelled, and TimeoutException when only the deadline
                                    // passed.
                                    stop.Set();
                                    if (!process.WaitForExit(10000)) throw new IOException("Elevated setup cleanup unconfirmed");
                                    cancel.ThrowIfCancellationRequested();
                                    throw new TimeoutException("Elevated setup deadline");
                                }
                            }
                            cancel.ThrowIfCancellationRequested();
                            // Exit code 2 means pending approval. Any other non-zero code needs
                            // reconciliation, and 0 re-reads the protected state.
                            if (process.ExitCode == 2) return new StationStatus(StationState.PendingApproval, null);
                            if (process.ExitCode != 0) return new StationStatus(StationState.ReconciliationRequired, null);
                            return InspectProtected(operationId);
                        }
                    } finally { stop.Dispose(); }
                }
            }, cancel);
        }
    }
    /// <summary>
    /// An IOException subtype that only carries a message.
    /// </summary>
    internal sealed class CertificateRenewalException : IOException {
        internal CertificateRenewalException(string message) : base(message) {}
    }
}
