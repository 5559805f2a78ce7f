/*
 * Keeps root\active-version.json, a small JSON record naming the current and previous version
 * folders under root\versions. Activate runs the caller's verify and probe callbacks on a staged
 * folder before making it current and moving the old current to previous. RecoverForUpdate and
 * Recover fall back to previous when the current folder is gone or unusable. Every access goes
 * through RecordPath, which creates root and refuses links, and Write swaps in a fully written
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TordaRex
{
    // The record of which version under root\versions is active, and the one it replaced.
    internal static class VersionActivation
    {
        /// <summary>
        /// Both null means nothing is recorded, which is what a missing record file reads as.
        /// </summary>
        private sealed class State { internal Version Current, Previous; }

        private static string RecordPath(string root)
        {
            root = Path.GetFullPath(root);
            PrivateInstallDirectory.Ensure(root);
            string path = Path.Combine(root, "active-version.json");
            PrivateInstallDirectory.NoLinks(path);
            if (Directory.Exists(path)) throw new SecurityException("Invalid activation record path");
            return path;
        }

        /// <summary>
        /// There is no existence check here; the folder name is Version.ToString(), as
        /// PackageStage.Prepare names it when given root\versions as its parent.
        /// </summary>
        private static string VersionPath(string root, Version version)
        {
            return Path.Combine(Path.GetFullPath(root), "versions", version.ToString());
        }

        private static Version Parse(object value)
        {
            if (value == null) return null;
            Version version;
            string text = value as string;
            // JSON null gives no version; anything else must be a canonical three- or four-part
            // version string: '1.2' fails since Build is -1, and '1.02.3' fails because it prints
            // back as '1.2.3'.
            if (text == null || !Version.TryParse(text, out version) || version.Build < 0
                || version.ToString() != text) throw new SecurityException("Invalid activation version");
            return version;
        }

        private static State Read(string root)
        {
            string path = RecordPath(root);
            if (!File.Exists(path)) return new State();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > 4096) throw new SecurityException("Activation record too large");
                // Throws on invalid UTF-8 rather than substituting characters.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), false))
                {
                    var values = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 }
                        .DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    if (values == null || values.Count != 3 || !values.ContainsKey("format")
                        || !Equals(values["format"], "tordarex-active-version/1")
                        || !values.ContainsKey("current") || !values.ContainsKey("previous"))
                        throw new SecurityException("Invalid activation record");
                    return new State { Current = Parse(values["current"]), Previous = Parse(values["previous"]) };
                }
            }
        }

        private static void Write(string root, State state)
        {
            // The temporary sits beside the record, so the swap stays within one directory.
            string path = RecordPath(root), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            bool created = false;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                    { "format", "tordarex-active-version/1" },
                    { "current", state.Current == null ? null : state.Current.ToString() },
                    { "previous", state.Previous == null ? null : state.Previous.ToString() } }));
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set only after CreateNew succeeds, so a file of that name that this call did
                    // not create is never deleted.
                    created = true;
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // Rechecks links and the path just before replacing the record; if the swap
                // throws, the finally block removes the temporary.
                RecordPath(root);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (created && File.Exists(temp)) File.Delete(temp); }
        }

        internal static Version CurrentVersion(string root)
        {
            return Read(root).Current;
        }

        internal static void Activate(string root, ReleaseManifest release, Func<string, bool> verify,
            Func<string, bool> probe, CancellationToken cancel)
        {
            if (release == null || verify == null || probe == null) throw new ArgumentNullException();
            string directory = VersionPath(root, release.Version);
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Staged version missing");
            PrivateInstallDirectory.Ensure(directory);
            State state = Read(root);
            cancel.ThrowIfCancellationRequested();
            // A failing verify raises SecurityException and a failing probe raises IOException;
            // either way the record is untouched.
            if (!verify(directory)) throw new SecurityException("Staged version verification failed");
            cancel.ThrowIfCancellationRequested();
            if (!probe(directory)) throw new IOException("Staged version check failed");
            // A cancellation after the callbacks still leaves the record as it was.
            cancel.ThrowIfCancellationRequested();
            // Activating the version that is already current keeps previous: 1.1 over current 1.1,
            // previous 1.0 leaves both, while 1.1 over current 1.0 gives current 1.1, previous
            // 1.0.
            if (state.Current != release.Version)
            {
                state.Previous = state.Current;
                state.Current = release.Version;
            }
            Write(root, state);
        }

        // After an interrupted run, an active version whose directory is gone falls back to the previous one, or to none.
        internal static void RecoverForUpdate(string root)
        {
            State state = Read(root);
            bool changed = false;
            // Previous is checked first, so if both folders are gone, current ends up null rather
            // than pointing at a missing previous. For example, current 2.0 gone and previous 1.0
            // present gives current 1.0, previous null.
            if (state.Previous != null && !Directory.Exists(VersionPath(root, state.Previous)))
            {
                state.Previous = null;
                changed = true;
            }
            if (state.Current != null && !Directory.Exists(VersionPath(root, state.Current)))
            {
                state.Current = state.Previous;
                state.Previous = null;
                changed = true;
            }
            // Only folder existence is tested here, and the record is rewritten only when
            // something changed.
            if (changed) Write(root, state);
        }

        // For a launch: the active version's directory, else the previous one when it passes (and that is recorded).
        internal static string Recover(string root, Func<Version, bool> rejected, Func<string, bool> verify)
        {
            if (rejected == null || verify == null) throw new ArgumentNullException();
            State state = Read(root);
            if (Usable(root, state.Current, rejected, verify)) return VersionPath(root, state.Current);
            // When neither version is usable, null is returned and the record stays as it was.
            if (!Usable(root, state.Previous, rejected, verify)) return null;
            state.Current = state.Previous;
            state.Previous = null;
            Write(root, state);
            return VersionPath(root, state.Current);
        }

        private static bool Usable(string root, Version version, Func<Version, bool> rejected, Func<string, bool> verify)
        {
            // The rejected callback is asked before the folder is looked at; a SecurityException
            // from verify counts as unusable, and other exceptions propagate to the caller.
            if (version == null || rejected(version) || !Directory.Exists(VersionPath(root, version))) return false;
            try { return verify(VersionPath(root, version)); }
            catch (SecurityException) { return false; }
        }
    }
}
