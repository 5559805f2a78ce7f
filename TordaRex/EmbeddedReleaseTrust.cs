/*
 * Lets a running bootstrap executable hand its own removal to a helper process, and checks whether
 * a shell link file belongs to a given client folder. Schedule, in the bootstrap, starts the
 * helper with two inheritable anonymous pipes, its process ID and its start time, sends a
 * length-prefixed JSON record of its path and SHA-256, and then waits for a single byte 1. Run, in
 * the helper, checks the parent's start time, path and hash, writes a pending record,
 * acknowledges, and waits for the parent to exit with code 0. It then passes the parent file, and
 * at most one matching zip found by ArchivePlan, to OwnedProgramRemoval.RemoveVerifiedPaths.
 * Results go to bootstrap-retirement.json under root, and LegacyShortcut parses shell link bytes
 * by hand.
 */
using System;
using System.Collections.Generic;

namespace TordaRex
{
    internal static class EmbeddedReleaseTrust
    {
        /// <summary>
        /// Declared as a null constant, so every reader of this field gets null.
        /// </summary>
        public const string StartVpnAddress = null;
        /// <summary>
        /// RSA public key in the .NET XML key format: it holds only Modulus and Exponent and has no
        /// private parameters.
        /// </summary>
        public const string ManifestKey = @"<RSAKeyValue><Modulus>wpR2Z5hwt0vSP9l+fwyit+FLEGeaxxreIpOPbPt+BKUwsjBvnXoRawC1raAtxytdlpmfU2uXN5375T4itlplP6x60uu/BFLb01H1QGaqWv5HObNliSlvrSuo0NRFwAeJjQ+8hZLP1BQwC87KJ6rxgnkLOKJDkVMkr81vwk9F6MfbcNVcpJy0nJ36uPkJ7WT2vVG5MOUeWxTNRgHDKaB0Vf788p+xF53hXcUzlCHKefDsD0O/3OQMiMtJR8LIuGA93AF2sgxBeOIi+KJpqFsBvkENsUun88RWesYCqZHrfgtkQTBGLD2i/5hQSkxpRiLlRD2Mp/Ck141/tOQcIYbGB4TTKD+zYO9T09ePalfxJ1nYaL8RVjK+5+QT1a2+YxtIwg+uFA1krSFEhcPINUUq05reV+fjMCdzi5SvrfqTN3ksXRIV24cys328KkK+qQWpS3jEqZv/d1d3p9+ICJy+TRdgYW7sybtQUou90HS/5dX8cwf7MWORZNMzCwi/Xre9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Builds a new dictionary on each call, so a caller that changes its copy does not affect
        /// others. The default string comparer is ordinal and case-sensitive, so file names must
        /// match exactly, and each key maps to a fixed 64-character hex string.
        /// </summary>
        public static Dictionary<string, string> Publishers()
        {
            return new Dictionary<string, string> { {"TordaRex.exe","6cd81f9a8ac65ef55b9725df7148e6e4fdd0e217e75a524c28d2ead806e29669"},{"TordaRex-Launcher.exe","6cd81f9a8ac65ef55b9725df7148e6e4fdd0e217e75a524c28d2ead806e29669"},{"TordaRex-Uninstall.exe","6cd81f9a8ac65ef55b9725df7148e6e4fdd0e217e75a524c28d2ead806e29669"},{"IXDALIX.Start.Shell.dll","6cd81f9a8ac65ef55b9725df7148e6e4fdd0e217e75a524c28d2ead806e29669"},{"IXDALIX.Start.Policy.dll","6cd81f9a8ac65ef55b9725df7148e6e4fdd0e217e75a524c28d2ead806e29669"},{"IXDALIX.Start.Controller.dll","6cd81f9a8ac65ef55b9725df7148e6e4fdd0e217e75a524c28d2ead806e29669"},{"IXDALIX.Start.Release.dll","6cd81f9a8ac65ef55b9725df7148e6e4fdd0e217e75a524c28d2ead806e29669"},{"Microsoft.Web.WebView2.Core.dll","cb97e8e85e8e9321fb2646e9574efd17669b3b0581d24262ac7c8a227433a244"},{"Microsoft.Web.WebView2.WinForms.dll","cb97e8e85e8e9321fb2646e9574efd17669b3b0581d24262ac7c8a227433a244"},{"WebView2Loader.dll","cb97e8e85e8e9321fb2646e9574efd17669b3b0581d24262ac7c8a227433a244"}};
        }

        /// <summary>
        /// Same shape as Publishers, with its own new dictionary on each call, for the two non-code
        /// files.
        /// </summary>
        public static Dictionary<string, string> Content()
        {
            return new Dictionary<string, string> { {"IXDALIX.ico","4285e59dc0de4ed55c4d0c1bad1192a03570d3faa776b9b3e47d428d66fd361e"},{"WebView2-LICENSE.txt","0af8f1b807512aae39c2ac1aa4d0cae65cabecb6fd554b8439a5162a0d6eca55"}};
        }
    }

    internal static class BootstrapRetirement
    {
        /// <summary>
        /// Searches the top level of each local directory for zips named baseName.zip or "baseName
        /// (n).zip" with one to three digits, for example "IXDALIX-Install-1.2.3 (4).zip" but not
        /// "(1234)". A zip matches only when it holds exactly one entry named like the bootstrap,
        /// with the given length and content digest. The method returns the full path mapped to the
        /// SHA-256 of the zip file itself, and only when exactly one match exists across all
        /// directories.
        /// </summary>
        internal static Dictionary<string, string> ArchivePlan(
            string bootstrap,
            string digest,
            long length,
            IEnumerable<string> directories)
        {
            // Keys ignore case because Windows paths do, so the same file can't be added twice
            // under a different casing.
            Dictionary<string, string> plan =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Removes duplicate directories by full path. Without this, a folder listed twice
            // would add the same zip again, and plan.Add would throw ArgumentException, which is
            // not caught here.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // One clock is shared with every Digest call, so the 10-second budget covers the whole
            // search and not each file.
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            // Counts every file the wildcard returns, before the regex filter, so unrelated files
            // still use up the limit of 20.
            int seenCount = 0;
            string baseName = System.IO.Path.GetFileNameWithoutExtension(bootstrap);
            foreach (string directory in directories)
            {
                // Downloads() can supply null, which is skipped here together with missing folders
                // and folders already seen.
                if (string.IsNullOrEmpty(directory) || !System.IO.Directory.Exists(directory) ||
                    !seen.Add(System.IO.Path.GetFullPath(directory)))
                {
                    continue;
                }
                // UNC paths and mapped network drives are skipped, so only local disks are
                // searched. drive is null only for UNC paths, and the || evaluates left to right,
                // so DriveType is never read on null.
                Uri directoryUri = new Uri(System.IO.Path.GetFullPath(directory));
                System.IO.DriveInfo drive = directoryUri.IsUnc ? null : new System.IO.DriveInfo(
                    System.IO.Path.GetPathRoot(directory));
                if (directoryUri.IsUnc || drive.DriveType == System.IO.DriveType.Network) continue;
                // A reparse point on the folder or any parent throws SecurityException out of
                // ArchivePlan, because this call is outside the try; Run catches it and records
                // "retained".
                NoLinks(directory);
                // The wildcard can match names such as "base-old.zip", so the exact regex below
                // does the real filtering.
                foreach (string candidate in System.IO.Directory.EnumerateFiles(
                    directory, baseName + "*.zip", System.IO.SearchOption.TopDirectoryOnly))
                {
                    // The 21st candidate, or any candidate seen after 10 s, abandons the whole
                    // plan and returns an empty one rather than a partial one.
                    if (++seenCount > 20 || clock.ElapsedMilliseconds > 10000)
                        return new Dictionary<string, string>();
                    // \A and \z anchor the whole name, and Regex.Escape keeps dots in version
                    // numbers literal.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(
                        System.IO.Path.GetFileName(candidate),
                        @"\A" + System.Text.RegularExpressions.Regex.Escape(baseName) +
                        @"(?: \([0-9]{1,3}\))?\.zip\z",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                    // A linked zip also aborts the whole search with SecurityException instead of
                    // being skipped.
                    NoLinks(candidate);
                    try
                    {
                        using (System.IO.FileStream input = new System.IO.FileStream(
                            candidate, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                            System.IO.FileShare.Read))
                        {
                            // 335544320 bytes is 320 MiB, and an empty file is also skipped.
                            // continue inside using still disposes the stream.
                            if (input.Length < 1 || input.Length > 335544320) continue;
                            using (System.IO.Compression.ZipArchive zip  = new System.IO.Compression.ZipArchive(
                                input, System.IO.Compression.ZipArchiveMode.Read, true))
                            {
                                if (zip.Entries.Count != 1) continue;
                                System.IO.Compression.ZipArchiveEntry entry = zip.Entries[0];
                                // The ordinal != means an entry inside a subfolder, or one whose
                                // name differs in case, does not match. entry.Length is the
                                // uncompressed size.
                                if (entry.FullName != System.IO.Path.GetFileName(bootstrap) ||
                                    entry.Length != length) continue;
                                // Digest hashes the decompressed entry under the same size cap and
                                // deadline. Its TimeoutException is not caught here and leaves
                                // ArchivePlan.
                                using (System.IO.Stream entryInput = entry.Open())
                                    if (Digest(entryInput, clock) != digest) continue;
                            }
                            // Rewinds so the recorded value is the hash of the archive bytes
                            // themselves, not of the entry inside it.
                            input.Position = 0;
                            plan.Add(System.IO.Path.GetFullPath(candidate), Digest(input, clock));
                        }
                    }
                    catch (System.IO.InvalidDataException) {}
                    catch (System.IO.IOException) {}
                    catch (UnauthorizedAccessException) {}
                }
            }
            // Zero matches or several matches both give an empty plan, so ambiguous copies are
            // left in place.
            return plan.Count == 1 ? plan : new Dictionary<string, string>();
        }

        /// <summary>
        /// Hashes the whole file with no size or time limit and returns 64 lowercase hex characters
        /// without dashes, the same form Digest produces.
        /// </summary>
        private static string Hash(string file)
        {
            using (System.IO.FileStream input = new System.IO.FileStream(
                file, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.Read))
            using (System.Security.Cryptography.SHA256 sha =
                System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "")
                    .ToLowerInvariant();
            }
        }

        /// <summary>
        /// Reading t.Exception in a fault-only continuation marks the exception as observed, so a
        /// task that Wait abandons on timeout or cancel still has its exception observed.
        /// </summary>
        private static void Observe(System.Threading.Tasks.Task task)
        {
            task.ContinueWith(t => { AggregateException ignored = t.Exception; },
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Polls every 20 ms rather than blocking, so cancel and the time limit are checked while
        /// the task runs; with 15000 ms that is about 750 polls. Throwing does not stop the task.
        /// GetResult rethrows the task's own exception, not an AggregateException.
        /// </summary>
        private static T Wait<T>(System.Threading.Tasks.Task<T> task, int milliseconds,
            System.Threading.CancellationToken cancel)
        {
            Observe(task);
            System.Diagnostics.Stopwatch clock =
                System.Diagnostics.Stopwatch.StartNew();
            while (!task.IsCompleted)
            {
                cancel.ThrowIfCancellationRequested();
                if (clock.ElapsedMilliseconds >= milliseconds)
                    throw new TimeoutException("Bootstrap retirement channel");
                System.Threading.Thread.Sleep(20);
            }
            // Checked again so that a cancel arriving during the last sleep wins over a result
            // that has just completed.
            cancel.ThrowIfCancellationRequested();
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs inside the bootstrap itself. It returns normally only after the helper has sent
        /// back the byte 1, and it throws in every other case.
        /// </summary>
        internal static void Schedule(string root, string bootstrap, string helper,
            Action<string> verifyHelper, System.Threading.CancellationToken cancel)
        {
            // All three paths are made absolute before the prefix and equality checks, so relative
            // forms can't slip past them.
            root = System.IO.Path.GetFullPath(root);
            bootstrap = System.IO.Path.GetFullPath(bootstrap);
            helper = System.IO.Path.GetFullPath(helper);
            // The trailing backslash keeps root C:\App from matching C:\AppData\x.exe. A bootstrap
            // inside root, or one without an installer name, is refused.
            if (!InstallerName(bootstrap) || bootstrap.StartsWith(root.TrimEnd('\\') + "\\",
                StringComparison.OrdinalIgnoreCase)) throw new System.Security.SecurityException(
                    "Only the external downloaded bootstrap can retire");
            PrivateInstallDirectory.Ensure(root);
            // The helper stays open without FileShare.Write or FileShare.Delete until the exchange
            // ends, so the file that verifyHelper checks can't be replaced before it is started.
            using (System.IO.FileStream trusted = new System.IO.FileStream(helper,
                System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            using (System.IO.Pipes.AnonymousPipeServerStream pipe =
                new System.IO.Pipes.AnonymousPipeServerStream(
                    System.IO.Pipes.PipeDirection.Out,
                    System.IO.HandleInheritability.Inheritable))
            using (System.IO.Pipes.AnonymousPipeServerStream incoming =
                new System.IO.Pipes.AnonymousPipeServerStream(
                    System.IO.Pipes.PipeDirection.In,
                    System.IO.HandleInheritability.Inheritable))
            using (System.Diagnostics.Process current =
                System.Diagnostics.Process.GetCurrentProcess())
            {
                // Any exception from verifyHelper stops the call before a process is started.
                verifyHelper.Invoke(helper);
                cancel.ThrowIfCancellationRequested();
                // Only the running bootstrap can ask for its own retirement, because the path
                // passed in must be this process's executable.
                string expected = System.IO.Path.GetFullPath(
                    current.MainModule.FileName);
                if (!string.Equals(expected, bootstrap, StringComparison.OrdinalIgnoreCase))
                    throw new System.Security.SecurityException("Bootstrap must be this process");
                // Exactly two keys are sent, because Run rejects a message with any other count or
                // keys.
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                        new Dictionary<string, object> {
                            {"path", bootstrap}, {"sha256", Hash(bootstrap)}}));
                // The order is: request handle, answer handle, process ID, then UTC start ticks.
                // Run reads args[1] to args[4] in this order, and it uses the start time to spot a
                // reused process ID.
                string args = "--retire-bootstrap " + pipe.GetClientHandleAsString() + " " +
                    incoming.GetClientHandleAsString() + " " +
                    current.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
                    current.StartTime.ToUniversalTime().Ticks.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                // UseShellExecute must be false for the child to inherit the pipe handles.
                using (System.Diagnostics.Process helperProcess =
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                        FileName = helper, Arguments = args, UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = System.IO.Path.GetDirectoryName(helper)}))
                {
                    // Process.Start can return null, so that case is turned into an IOException.
                    if (helperProcess == null) throw new System.IO.IOException(
                        "Retirement helper did not start");
                    // Dropping the local copies of the client handles leaves the helper as their
                    // only holder. If the helper exits, ReadByte then returns -1 at end of stream
                    // instead of blocking.
                    pipe.DisposeLocalCopyOfClientHandle();
                    incoming.DisposeLocalCopyOfClientHandle();
                    // The data is framed as a 4-byte length followed by the bytes. leaveOpen keeps
                    // the pipe alive after the writer is disposed, and Run accepts lengths from 1
                    // to 4096 only.
                    using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(
                        pipe, System.Text.Encoding.UTF8, true))
                    {
                        writer.Write(payload.Length);
                        writer.Write(payload);
                        writer.Flush();
                    }
                    // Waits up to 15 s for one byte. A -1 from a closed pipe, or any byte other
                    // than 1, throws IOException; a timeout throws TimeoutException.
                    if (Wait(System.Threading.Tasks.Task.Run(() => incoming.ReadByte()),
                        15000, cancel) != 1) throw new System.IO.IOException(
                            "Retirement was not accepted");
                }
            }
        }

        /// <summary>
        /// Runs inside the helper. It returns 2 for bad arguments, 1 for any failure after that,
        /// and 0 once the parent file has been removed and the record says complete.
        /// </summary>
        internal static int Run(string root, string[] args, Action<string> verifyParent)
        {
            int parentProcessId;
            long parentTicks;
            ulong pipeHandle, incomingHandle;
            // Requires exactly five arguments in the order Schedule writes them. The handles must
            // be nonzero and fit in a long, and the process ID and ticks must be positive.
            if (args.Length != 5 || args[0] != "--retire-bootstrap" ||
                !ulong.TryParse(args[1], out pipeHandle) || pipeHandle == 0 ||
                pipeHandle > long.MaxValue || !ulong.TryParse(args[2], out incomingHandle) ||
                incomingHandle == 0 || incomingHandle > long.MaxValue ||
                !int.TryParse(args[3], out parentProcessId) || parentProcessId <= 0 ||
                !long.TryParse(args[4], out parentTicks) || parentTicks <= 0) return 2;
            // Set once the pending record and the acknowledgement have gone out. Failures after
            // that point rewrite the record as retained.
            bool resultStarted = false;
            try
            {
                root = System.IO.Path.GetFullPath(root);
                PrivateInstallDirectory.Ensure(root);
                // The client ends are opened from the original argument strings; the parsed
                // numbers only served for validation.
                using (System.IO.Pipes.AnonymousPipeClientStream input =
                    new System.IO.Pipes.AnonymousPipeClientStream(
                        System.IO.Pipes.PipeDirection.In, args[1]))
                using (System.IO.Pipes.AnonymousPipeClientStream outgoing =
                    new System.IO.Pipes.AnonymousPipeClientStream(
                        System.IO.Pipes.PipeDirection.Out, args[2]))
                using (System.Diagnostics.Process parent =
                    System.Diagnostics.Process.GetProcessById(parentProcessId))
                {
                    // Reading Handle opens a handle to the parent and keeps it for the life of
                    // parent. While that handle is open, Windows does not reuse the process ID.
                    IntPtr opened = parent.Handle;
                    // A different start time means the ID now belongs to another process, and the
                    // call stops.
                    if (parent.StartTime.ToUniversalTime().Ticks != parentTicks)
                        throw new System.Security.SecurityException(
                            "Retirement parent changed");
                    // Applies the same name and outside-root rules as Schedule, this time to the
                    // parent's real executable path.
                    string parentPath = System.IO.Path.GetFullPath(
                        parent.MainModule.FileName);
                    if (!InstallerName(parentPath) ||
                        parentPath.StartsWith(root.TrimEnd('\\') + "\\",
                        StringComparison.OrdinalIgnoreCase))
                        throw new System.Security.SecurityException(
                            "Retirement parent scope");
                    long parentLength;
                    string digest;
                    // Holds the parent image open without write or delete sharing through the
                    // checks, the hash and the wait for exit, so its content can't change between
                    // hashing and removal.
                    using (System.IO.FileStream parentImage =
                        new System.IO.FileStream(parentPath,
                        System.IO.FileMode.Open, System.IO.FileAccess.Read,
                        System.IO.FileShare.Read))
                    {
                        // Any exception from verifyParent reaches the outer catch and gives exit
                        // code 1.
                        verifyParent.Invoke(parentPath);
                        // The read runs on a worker task limited to 10 s, so a parent that never
                        // writes can't block the helper.
                        Dictionary<string, object> message = Wait(
                            System.Threading.Tasks.Task.Run(() =>
                            {
                                using (System.IO.BinaryReader reader =
                                    new System.IO.BinaryReader(input,
                                    System.Text.Encoding.UTF8, true))
                                {
                                    int length = reader.ReadInt32();
                                    if (length < 1 || length > 4096) throw
                                        new System.Security.SecurityException(
                                            "Retirement message length");
                                    // ReadBytes returns fewer bytes at end of stream, which is
                                    // checked next.
                                    byte[] raw = reader.ReadBytes(length);
                                    if (raw.Length != length) throw
                                        new System.IO.IOException(
                                            "Retirement message truncated");
                                    // The decoder throws on invalid UTF-8. The as-cast yields null
                                    // when the JSON is not an object, and null is rejected below.
                                    return new System.Web.Script.Serialization
                                        .JavaScriptSerializer
                                    {
                                        MaxJsonLength = 4096,
                                        RecursionLimit = 3
                                    }.DeserializeObject(
                                        new System.Text.UTF8Encoding(false, true)
                                            .GetString(raw)) as Dictionary<string, object>;
                                }
                            }), 10000, System.Threading.CancellationToken.None);
                        object value;
                        object expectedObject;
                        // object.Equals on two strings compares them ordinally and
                        // case-sensitively, so path must equal the normalised parentPath exactly.
                        if (message == null || message.Count != 2 ||
                            !message.TryGetValue("path", out value) ||
                            !object.Equals(value, parentPath) ||
                            !message.TryGetValue("sha256", out expectedObject) ||
                            !(expectedObject is string)) throw
                            new System.Security.SecurityException(
                                "Retirement message mismatch");
                        // Length is read while the file is still held open; ArchivePlan later uses
                        // it to match the zip entry's size.
                        parentLength = parentImage.Length;
                        // Hash opens the file a second time by path, which works because
                        // parentImage allows FileShare.Read.
                        digest = Hash(parentPath);
                        if (digest != (string)expectedObject) throw
                            new System.Security.SecurityException(
                                "Retirement hash mismatch");
                        // The pending record is written before the acknowledgement, so a record
                        // exists before the parent is told to go on.
                        WriteResult(root, "pending");
                        outgoing.WriteByte(1);
                        outgoing.Flush();
                        resultStarted = true;
                        // The parent gets 20 s to exit with code 0. Otherwise IOException reaches
                        // the catch, which marks the record retained.
                        if (!parent.WaitForExit(20000) || parent.ExitCode != 0)
                            throw new System.IO.IOException(
                                "Bootstrap did not finish successfully");
                    }
                    // Passes the parent path with the digest computed above. An exception here
                    // also ends in "retained" and exit code 1.
                    OwnedProgramRemoval.RemoveVerifiedPaths(
                        new Dictionary<string, string> {{parentPath, digest}},
                        System.Threading.CancellationToken.None, null);
                    // Stays "retained" when any of the caught exceptions below interrupts the
                    // archive search or its removal.
                    string archiveState = "retained";
                    try
                    {
                        // Searches the bootstrap's folder, that folder's parent, and the known
                        // folder from Downloads(). Null and duplicate entries are dropped inside
                        // ArchivePlan.
                        Dictionary<string, string> archives= ArchivePlan(parentPath,
                            digest, parentLength,
                            new[] { System.IO.Path.GetDirectoryName(parentPath),
                                System.IO.Path.GetDirectoryName(
                                    System.IO.Path.GetDirectoryName(parentPath)),
                                Downloads() });
                        OwnedProgramRemoval.RemoveVerifiedPaths(archives,
                            System.Threading.CancellationToken.None, null);
                        // "not-found" also covers plans emptied by the limits or by more than one
                        // match.
                        archiveState = archives.Count == 0 ? "not-found" : "removed";
                    }
                    catch (System.IO.IOException) {}
                    catch (UnauthorizedAccessException) {}
                    catch (System.Security.SecurityException) {}
                    catch (TimeoutException) {}
                    // The diagnostic file is best-effort: its failures are ignored and do not
                    // change the result.
                    try
                    {
                        string diagnostic = System.IO.Path.Combine(root,
                            "installer-archive-retirement.txt");
                        NoLinks(diagnostic);
                        // The "o" format writes a round-trip ISO 8601 UTC time, then the archive
                        // state on the next line.
                        System.IO.File.WriteAllText(diagnostic,
                            DateTime.UtcNow.ToString("o") + "\r\n" + archiveState);
                    }
                    catch (System.IO.IOException) {}
                    catch (UnauthorizedAccessException) {}
                    catch (System.Security.SecurityException) {}
                    // The record reads complete even when the archive was not removed; archive
                    // state goes only to the diagnostic file.
                    WriteResult(root, "complete");
                    return 0;
                }
            }
            catch
            {
                // Once the acknowledgement has been sent, any later failure rewrites the record as
                // retained, and a failure of that write is ignored.
                if (resultStarted) { try { WriteResult(root, "retained"); } catch {} }
                return 1;
            }
        }

        /// <summary>
        /// Accepts two exact names, or "IXDALIX-Install-&lt;version&gt;.exe" where the version has
        /// at least three parts and round-trips through Version unchanged. "1.2.3" passes; "1.2"
        /// fails because Build is -1; "01.2.3" fails because it prints as "1.2.3". The comparison
        /// is ordinal, so case matters.
        /// </summary>
        private static bool InstallerName(string path)
        {
            string name = System.IO.Path.GetFileName(path);
            if (name == "IXDALIX-Install.exe" || name == "IXDALIX-Install-1.0.exe") return true;
            if (!name.StartsWith("IXDALIX-Install-", StringComparison.Ordinal) ||
                !name.EndsWith(".exe", StringComparison.Ordinal)) return false;
            // The 20 characters of prefix plus ".exe" are removed; for "IXDALIX-Install-1.2.3.exe"
            // (25 characters) this leaves 5 characters, "1.2.3".
            string version = name.Substring("IXDALIX-Install-".Length,
                name.Length - "IXDALIX-Install-.exe".Length);
            Version parsed;
            return Version.TryParse(version, out parsed) && parsed.Build >= 0 &&
                parsed.ToString() == version;
        }

        /// <summary>
        /// Walks from the path up to its root, since GetDirectoryName returns null at the root. It
        /// throws on any existing element with the ReparsePoint attribute and skips elements that
        /// do not exist.
        /// </summary>
        private static void NoLinks(string path)
        {
            for (string cursor = System.IO.Path.GetFullPath(path); cursor != null;
                cursor = System.IO.Path.GetDirectoryName(cursor))
                if ((System.IO.File.Exists(cursor) || System.IO.Directory.Exists(cursor)) &&
                    (System.IO.File.GetAttributes(cursor) &
                    System.IO.FileAttributes.ReparsePoint) != 0) throw
                        new System.Security.SecurityException("Linked installer archive");
        }

        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
            ref Guid folder, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Returns null when the shell call fails, and ArchivePlan skips null. The finally block
        /// frees the string the shell allocated even if the conversion throws.
        /// </summary>
        private static string Downloads()
        {
            Guid folder = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            IntPtr path;
            int status = SHGetKnownFolderPath(ref folder, 0, IntPtr.Zero, out path);
            if (status != 0) return null;
            try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(path); }
            finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(path); }
        }

        /// <summary>
        /// Reads in 64 KiB chunks and checks the 320 MiB cap and the shared 10 s deadline after
        /// each chunk, so it stops on the chunk that crosses a limit. Its output has the same
        /// lowercase hex form as Hash, so the two can be compared.
        /// </summary>
        private static string Digest(System.IO.Stream input,
            System.Diagnostics.Stopwatch clock)
        {
            using (System.Security.Cryptography.SHA256 sha =
                System.Security.Cryptography.SHA256.Create())
            {
                byte[] buffer = new byte[65536];
                int count; long expanded = 0;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    expanded += count;
                    if (expanded > 335544320) throw new System.IO.InvalidDataException(
                        "Archive expanded size");
                    if (clock.ElapsedMilliseconds > 10000) throw new TimeoutException(
                        "Archive inspection deadline");
                    sha.TransformBlock(buffer, 0, count, null, 0);
                }
                // An empty final block finishes the hash; sha.Hash is only set after
                // TransformFinalBlock.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Writes the record to a temporary file and then replaces or moves it into place, so
        /// readers never see a half-written record. state goes in without JSON escaping, and every
        /// call passes pending, retained or complete.
        /// </summary>
        private static void WriteResult(string root, string state)
        {
            PrivateInstallDirectory.Ensure(root);
            string result = System.IO.Path.Combine(
                root, "bootstrap-retirement.json");
            // A random name with CreateNew never overwrites an existing file.
            string temporary = result + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // A directory or reparse point at the record path is refused instead of being written
            // through.
            if (System.IO.Directory.Exists(result) || (System.IO.File.Exists(result) &&
                (System.IO.File.GetAttributes(result) &
                System.IO.FileAttributes.ReparsePoint) != 0)) throw
                    new System.Security.SecurityException("Retirement record path");
            try
            {
                using (System.IO.FileStream output = new System.IO.FileStream(
                    temporary, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(
                        "{\"format\":\"tordarex-bootstrap-retirement/1\",\"state\":\"" +
                        state + "\"}");
                    output.Write(buffer, 0, buffer.Length);
                    // Flush(true) pushes the bytes to disk before the rename makes them visible.
                    output.Flush(true);
                }
                // File.Replace needs an existing target and File.Move needs a missing one, hence
                // the branch. The finally block removes the temporary file if either step failed.
                if (System.IO.File.Exists(result))
                    System.IO.File.Replace(temporary, result, null);
                else System.IO.File.Move(temporary, result);
            }
            finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Returns true only when the link's local target is client\IXDALIX.exe and the rest of its
    /// fields match exactly. It returns false for a well-formed link to a different target and
    /// throws SecurityException for malformed or altered data.
    /// </summary>
    internal static class LegacyShortcut
    {
        /// <summary>
        /// Must equal the 16 bytes at offset 4 of the data.
        /// </summary>
        private static readonly byte[] ClassId = {1,20,2,0,0,0,0,0,192,0,0,0,0,0,0,70};

        /// <summary>
        /// Written as at &gt; Length - length so that at + length can't overflow. For example,
        /// Length 100, at 98 and length 4 gives 98 &gt; 96, which throws.
        /// </summary>
        private static void Range(byte[] data, int at, int length)
        {
            if (at < 0 || length < 0 || at > data.Length - length) throw
                new System.Security.SecurityException("Truncated legacy shortcut");
        }

        /// <summary>
        /// Values above int.MaxValue are refused, so offset arithmetic on int stays non-negative.
        /// </summary>
        private static int U32(byte[] data, int at)
        {
            Range(data, at, 4);
            uint value = BitConverter.ToUInt32(data, at);
            if (value > int.MaxValue) throw new System.Security.SecurityException(
                "Shortcut offset overflow");
            return (int)value;
        }

        private static int U16(byte[] data, int at)
        {
            Range(data, at, 2);
            return BitConverter.ToUInt16(data, at);
        }

        /// <summary>
        /// Returns the text from start up to the first terminator before end: one zero byte, or a
        /// zero byte pair at even steps in UTF-16LE mode. It throws if no terminator exists. For
        /// example, the Unicode bytes 41 00 00 00 give "A". The ANSI branch uses the system code
        /// page.
        /// </summary>
        private static string ZeroString(byte[] data, int start, int end, bool unicode)
        {
            if (start < 0 || start >= end || end > data.Length) throw
                new System.Security.SecurityException("Invalid shortcut string offset");
            int step = unicode ? 2 : 1;
            // The bound end - step keeps data[i + 1] inside the range in Unicode mode.
            for (int i = start; i <= end - step; i += step)
            {
                if (data[i] == 0 && (!unicode || data[i + 1] == 0))
                    return (unicode ? new System.Text.UnicodeEncoding(false, false, true) :
                        System.Text.Encoding.Default).GetString(data, start, i - start);
            }
            throw new System.Security.SecurityException("Unterminated shortcut string");
        }

        /// <summary>
        /// Reads a 16-bit character count, doubled to bytes in Unicode mode, checks the range, and
        /// advances at past the text. An embedded NUL is rejected.
        /// </summary>
        private static string StringData(byte[] data, ref int at, bool unicode)
        {
            int chars = U16(data, at); at += 2;
            int bytes = chars * (unicode ? 2 : 1);
            Range(data, at, bytes);
            string value = (unicode ? new System.Text.UnicodeEncoding(false, false, true) :
                System.Text.Encoding.Default).GetString(data, at, bytes);
            at += bytes;
            if (value.IndexOf('\0') >= 0) throw
                new System.Security.SecurityException("Embedded null in shortcut");
            return value;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Owned(byte[] data, string client)
        {
            // The first 32-bit value must be 76, and the whole file must be between 76 and 65536
            // bytes.
            if (data == null || data.Length < 76 || data.Length > 65536 ||
                U32(data, 0) != 76) throw new System.Security.SecurityException("Invalid shortcut header");
            for (int i = 0; i < ClassId.Length; i++) if (data[4 + i] != ClassId[i])
                    throw new System.Security.SecurityException("Unexpected shortcut class");
            // Bit 2 is required and any bit in 0x2003300 is refused, so only one layout of the
            // data is accepted.
            int flags = U32(data, 20);
            if ((flags & 2) == 0 || (flags & 0x2003300) != 0)
                throw new System.Security.SecurityException("Unsupported shortcut target");
            int at = 76;
            // When bit 1 is set, a block with a 16-bit length prefix comes first and is skipped.
            if ((flags & 1) != 0) { int bytes = U16(data, at); at += 2; Range(data, at, bytes); at += bytes; }
            int start = at;
            int linkInfoSize = U32(data, start), headerSize = U32(data, start + 4);
            Range(data, start, linkInfoSize);
            // && binds tighter than ||, so a header size of 28 passes, 29 to 35 fail, and 36 or
            // more pass. The value at +8 must be 1.
            if (linkInfoSize < 28 || headerSize != 28 && headerSize < 36 ||
                headerSize > linkInfoSize || U32(data, start + 8) != 1)
                throw new System.Security.SecurityException("Unsupported shortcut LinkInfo");
            // The Unicode offsets at +28 and +32 are used only with a header of at least 36 bytes
            // and a nonzero value at +28.
            bool unicode = headerSize >= 36 && U32(data, start + 28) != 0;
            int baseOffset = U32(data, start + (unicode ? 28 : 16));
            int suffixOffset = U32(data, start + (unicode ? 32 : 24));
            // Both offsets must point past the header and stay within the block, as ZeroString
            // requires.
            if (baseOffset < headerSize || baseOffset >= linkInfoSize || suffixOffset < headerSize ||
                suffixOffset >= linkInfoSize) throw new System.Security.SecurityException("Invalid shortcut offsets");
            // Both strings are limited to the end of the block, so a missing terminator throws
            // instead of reading on into later data.
            string target = ZeroString(data, start + baseOffset, start + linkInfoSize, unicode);
            string suffix = ZeroString(data, start + suffixOffset, start + linkInfoSize, unicode);
            // A non-empty suffix would change the real target, so it is refused.
            if (suffix.Length != 0) throw new System.Security.SecurityException("Unsupported local path suffix");
            // A different target returns false, the one outcome that is not treated as a fault.
            if (!Same(target, System.IO.Path.Combine(client, "IXDALIX.exe"))) return false;
            // The string fields start right after the block.
            at = start + linkInfoSize;
            // Bit 0x80 selects UTF-16 for the string fields, separately from the block's encoding.
            bool unicodeStrings = (flags & 0x80) != 0;
            string name = "", dir = "", args = "", icon = "";
            if ((flags & 4) != 0) name = StringData(data, ref at, unicodeStrings);
            // The string for bit 8 is read only to move at past it; its content is not checked.
            if ((flags & 8) != 0) StringData(data, ref at, unicodeStrings);
            if ((flags & 16) != 0) dir = StringData(data, ref at, unicodeStrings);
            if ((flags & 32) != 0) args = StringData(data, ref at, unicodeStrings);
            if ((flags & 64) != 0) icon = StringData(data, ref at, unicodeStrings);
            // Fields left empty when their flag is clear fail these comparisons, except args,
            // which must be empty. The header values at 56, 60 and 64 must be 0, 1 and 0.
            if (!Same(name, "IXDALIX - logowanie do Management") || !Same(dir, client) ||
                args.Length != 0 || !Same(icon, System.IO.Path.Combine(client, "IXDALIX.ico")) ||
                U32(data, 56) != 0 || U32(data, 60) != 1 || U16(data, 64) != 0)
                throw new System.Security.SecurityException("Modified legacy shortcut metadata");
            return true;
        }
    }
}
