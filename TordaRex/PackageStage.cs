/*
 * Unpacks a release archive into a folder named after its version, checking entry names, count and
 * sizes and, when the manifest carries per-file digests, each file's SHA-256. Files the manifest
 * lists but the archive leaves out are copied from installed copies that
 * InstallerLibraryReuse.Select picked. Work happens in a randomly named .stage- folder beside the
 * target, which is removed on failure or cancellation and renamed into place only at the end.
 * Every digest check compares Hash's output by exact string equality.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace TordaRex
{
    internal static class PackageStage
    {
        /// <summary>
        /// Caps in bytes: 256 MiB for one entry's declared length, and 512 MiB for both the archive
        /// file and the sum of declared entry lengths.
        /// </summary>
        private const long EntryLimit = 268435456L, PackageLimit = 536870912L;

        /// <summary>
        /// Streams the whole file through SHA-256 and returns 64 lowercase hex digits without
        /// dashes, so a manifest digest in upper case never matches.
        /// </summary>
        internal static string Hash(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        // Extracts the verified package flat into parent\<version>, staged aside and moved into place only when complete.
        internal static string Prepare(ReleaseManifest release, string archive, string parent,
            CancellationToken cancel, Dictionary<string, string> reusable = null)
        {
            if (release == null) throw new ArgumentNullException("release");
            parent = Path.GetFullPath(parent);
            PrivateInstallDirectory.Ensure(parent);
            string destination = Path.Combine(parent, release.Version.ToString());
            if (Directory.Exists(destination) || File.Exists(destination))
                throw new IOException("Version already staged");
            // Without per-file trust, signed is null: only names, count and sizes are checked, and
            // the reuse pass below is skipped, so reusable has no effect.
            Dictionary<string, string> signed = release.HasFileTrust ? release.Files() : null;
            // The stage sits inside parent, so the final Directory.Move is a rename on the same
            // volume, and the GUID keeps leftover or parallel stages apart.
            string stage = Path.Combine(parent, ".stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            bool complete = false;
            try
            {
                // Case-insensitive, as Windows file names are, so 'A.dll' and 'a.dll' count as
                // duplicates and cannot overwrite each other.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var input = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (input.Length < 1 || input.Length > PackageLimit)
                        throw new SecurityException("Package size");
                    using (var zip = new ZipArchive(input, ZipArchiveMode.Read))
                    {
                        if (zip.Entries.Count == 0 || zip.Entries.Count > 40)
                            throw new SecurityException("Package entry count");
                        long total = 0;
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            cancel.ThrowIfCancellationRequested();
                            string name = entry.FullName;
                            // Names must be flat with no separator, must not start with a dot, and
                            // must end in a lowercase .exe, .dll, .ico or .txt: 'TordaRex.exe'
                            // passes, while 'bin/x.dll' and '.x.dll' fail. Repeated names are
                            // refused, and so are names absent from the manifest when it carries
                            // digests.
                            if (!Regex.IsMatch(name, @"\A[A-Za-z0-9_-][A-Za-z0-9_.-]*\.(exe|dll|ico|txt)\z")
                                || !names.Add(name) || signed != null && !signed.ContainsKey(name))
                                throw new SecurityException("Unexpected package entry");
                            total += entry.Length;
                            // The total grows before the test, so three 200 MiB entries fail on
                            // the third, at 600 MiB.
                            if (entry.Length < 0 || entry.Length > EntryLimit || total > PackageLimit)
                                throw new SecurityException("Package entry size");
                            string target = Path.Combine(stage, name);
                            using (Stream source = entry.Open())
                            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                var buffer = new byte[65536];
                                long written = 0;
                                int read;
                                // The header's length is not trusted: decompressed bytes are
                                // counted, and writing stops as soon as they pass it. Ending short
                                // of it is refused too.
                                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    written += read;
                                    if (written > entry.Length) throw new SecurityException("Package entry expanded");
                                    output.Write(buffer, 0, read);
                                }
                                if (written != entry.Length) throw new SecurityException("Package entry truncated");
                                output.Flush(true);
                            }
                            // The digest is taken from the written file, so it covers exactly what
                            // will be installed.
                            if (signed != null && Hash(target) != signed[name])
                                throw new SecurityException("Package file hash rejected");
                        }
                    }
                }
                // Each manifest file the archive left out must be in reusable; it is copied into
                // the stage and hashed again, so a change to the installed file since it was
                // selected is caught.
                if (signed != null)
                    foreach (KeyValuePair<string, string> file in signed)
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (names.Contains(file.Key)) continue;
                        string installed;
                        if (reusable == null || !reusable.TryGetValue(file.Key, out installed))
                            throw new SecurityException("Package file missing");
                        PrivateInstallDirectory.NoLinks(installed);
                        string target = Path.Combine(stage, file.Key);
                        File.Copy(installed, target);
                        if (Hash(target) != file.Value) throw new SecurityException("Reused file hash rejected");
                        names.Add(file.Key);
                    }
                cancel.ThrowIfCancellationRequested();
                // Checked right before the move; Directory.Move itself fails if destination has
                // appeared in the meantime.
                PrivateInstallDirectory.NoLinks(destination);
                Directory.Move(stage, destination);
                complete = true;
                return destination;
            }
            finally
            {
                if (!complete && Directory.Exists(stage)) Directory.Delete(stage, true);
            }
        }
    }

    internal static class InstallerLibraryReuse
    {
        // Libraries signed with the same digest in both releases whose installed copy is unchanged and no link.
        internal static Dictionary<string, string> Select(string installedDirectory,
            Dictionary<string, string> priorFiles, Dictionary<string, string> nextFiles)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            installedDirectory = Path.GetFullPath(installedDirectory);
            // A missing install folder yields an empty map, so nothing is reused.
            if (!Directory.Exists(installedDirectory)) return result;
            foreach (KeyValuePair<string, string> next in nextFiles)
            {
                string prior, path = Path.Combine(installedDirectory, next.Key);
                // The .dll test is case-sensitive, so 'X.DLL' is never reused.
                if (!next.Key.EndsWith(".dll", StringComparison.Ordinal)
                    || !priorFiles.TryGetValue(next.Key, out prior) || prior != next.Value
                    || !File.Exists(path)) continue;
                // A linked path is skipped rather than failing the selection; other errors from
                // hashing still propagate.
                try { PrivateInstallDirectory.NoLinks(path); }
                catch (SecurityException) { continue; }
                if (PackageStage.Hash(path) == next.Value) result.Add(next.Key, path);
            }
            return result;
        }
    }
}
