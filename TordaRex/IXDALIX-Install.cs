/*
 * Creates, upgrades and removes the files of a per-user installation, and refuses any file that
 * was changed, reached through a link or not recorded as owned. OwnedProgramRemoval checks each
 * owned file against its SHA-256 digest while it holds handles on that file and on every ancestor
 * directory. It marks files for deletion only after every check has passed. UserShortcut creates a
 * desktop shortcut to the stable launcher along with a JSON receipt of its digest, and later uses
 * that receipt to decide whether the shortcut may be removed. StableLauncherInstall copies a
 * release's launcher to a fixed path through a journal, so that an interrupted swap can be
 * finished or discarded on the next run. Digests are compared throughout as lowercase hex strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Runtime.InteropServices;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TordaRex
{
    /// <summary>
    /// Deletes owned files only through handles opened and verified here, so a path cannot be
    /// swapped between the check and the delete.
    /// </summary>
    public static class OwnedProgramRemoval
    {
        /// <summary>
        /// Payload for SetFileInformationByHandle with the disposition class; a nonzero Delete
        /// marks the open file for deletion when its last handle closes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Disposition { public byte Delete; }

        /// <summary>
        /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout. Only Attributes is read, to spot
        /// reparse points and to tell directories from files.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInfo
        {
            public uint Attributes;
            public ComTypes.FILETIME Creation, Access, Write;
            public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
            string name,
            uint access,
            uint share,
            IntPtr security,
            uint creation,
            uint flags,
            IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(
            Microsoft.Win32.SafeHandles.SafeFileHandle handle,
            StringBuilder path,
            uint size,
            uint flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(
            Microsoft.Win32.SafeHandles.SafeFileHandle handle,
            out FileInfo information);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(
            Microsoft.Win32.SafeHandles.SafeFileHandle handle,
            int kind,
            ref Disposition information,
            uint size);

        /// <summary>
        /// Opens an existing path without following a final reparse point. It checks the object's
        /// kind and its resolved path, and returns the handle only if both match; any failure
        /// disposes the handle and throws.
        /// </summary>
        private static Microsoft.Win32.SafeHandles.SafeFileHandle Open(
            string path,
            bool directory)
        {
            uint deleteAccess = 0x00010000;
            // A file asks for DELETE and GENERIC_READ and shares only reading. A directory asks
            // for read-attributes access, shares read and write, and needs backup semantics to be
            // opened. Neither shares delete, so the object cannot be renamed or deleted by others
            // while this handle is held.
            Microsoft.Win32.SafeHandles.SafeFileHandle handle =
                CreateFile(
                    path,
                    directory ? 0x80 : (deleteAccess | 0x80000000),
                    directory ? 0x00000003u : 0x00000001u,
                    IntPtr.Zero,
                    3,
                    0x00200000u | (directory ? 0x02000000u : 0),
                    IntPtr.Zero);
            // Read the error code before Dispose, because the dispose call could overwrite the
            // last Win32 error.
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }

            try
            {
                FileInfo information;
                if (!GetFileInformationByHandle(handle, out information))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                uint directoryFlag = 0x00000010;
                uint reparse = 0x00000400;
                // Rejects any reparse point, and any mismatch between the kind of object found on
                // disk and the kind the caller asked for, such as a directory found where a file
                // was expected.
                if ((information.Attributes & reparse) != 0
                    || ((information.Attributes & directoryFlag) != 0) != directory)
                {
                    throw new SecurityException("Linked or unexpected removal object");
                }

                // GetFinalPathNameByHandle returns the needed size when the buffer is too small,
                // so a result at or above capacity means the path was not fully written.
                var finalPath = new StringBuilder(32768);
                uint result = GetFinalPathNameByHandle(handle, finalPath, (uint)finalPath.Capacity, 0);
                if (result == 0 || result >= finalPath.Capacity)
                {
                    throw new SecurityException("Cannot verify removal path");
                }

                string actual = finalPath.ToString();
                // Converts the returned long form to the form GetFullPath produces: \\?\C:\a\b
                // becomes C:\a\b, and \\?\UNC\srv\share\x becomes \\srv\share\x.
                if (actual.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                {
                    actual = @"\\" + actual.Substring(8);
                }
                else if (actual.StartsWith(@"\\?\", StringComparison.Ordinal))
                {
                    actual = actual.Substring(4);
                }

                // Trailing backslashes are trimmed on both sides so a drive root matches, for
                // example C:\ against C:\. A difference such as an 8.3 short name or a path
                // through a link fails this test.
                string expected = Path.GetFullPath(path);
                if (!string.Equals(actual.TrimEnd('\\'), expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    throw new SecurityException("Removal path changed");
                }

                return handle;
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Public entry point. It refuses to run elevated and holds a TelroNia.UseLease for the
        /// whole removal. It returns how many files were marked for deletion.
        /// </summary>
        public static int Remove(string root, CancellationToken cancel)
        {
            var identity = WindowsIdentity.GetCurrent();
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new InvalidOperationException("Run the per-user removal without elevation");
            }
            using (new TelroNia.UseLease())
            {
                return RemoveUnderLease(root, cancel, null);
            }
        }

        /// <summary>
        /// Turns the inventory's relative keys into absolute paths with their expected digests. The
        /// comparer ignores case, so two keys that map to the same path make Add throw rather than
        /// removing one path twice.
        /// </summary>
        internal static int RemoveUnderLease(
            string root,
            CancellationToken cancel,
            Action afterPreflight)
        {
            root = Path.GetFullPath(root);
            cancel.ThrowIfCancellationRequested();
            UserInstallInventory.VerifyRemoval(root);
            Dictionary<string, string> entries = UserInstallInventory.OwnedEntries(root);
            Dictionary<string, string> paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach(KeyValuePair<string, string> entry in entries)
            {
                paths.Add(UserInstallInventory.OwnedPath(root, entry.Key), entry.Value);
            }
            return RemoveVerifiedPaths(paths, cancel, afterPreflight);
        }

        /// <summary>
        /// Works in two phases. The preflight opens and hashes every existing file, so one mismatch
        /// throws before anything is marked. The second phase then marks every file. Deletion takes
        /// effect when the finally block closes the handles.
        /// </summary>
        internal static int RemoveVerifiedPaths(
            IDictionary<string, string> entries,
            CancellationToken cancel,
            Action afterPreflight)
        {
            var directories = new Dictionary<string, Microsoft.Win32.SafeHandles.SafeFileHandle>(
                StringComparer.OrdinalIgnoreCase);
            var files = new List<FileStream>();
            try
            {
                // Entries whose file no longer exists are skipped and not counted; with three
                // entries and one already gone, the result is 2.
                foreach(KeyValuePair<string, string> entry in entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    string path = Path.GetFullPath(entry.Key);
                    if(!File.Exists(path))
                    {
                        continue;
                    }

                    // Collects the ancestors from nearest to root, then pops them root first, so
                    // each directory is pinned before its children are opened. For C:\a\b\f.txt
                    // the order is C:\, C:\a, C:\a\b.
                    var ancestors = new Stack<string>();
                    for(string ancestor = Path.GetDirectoryName(path); ancestor != null;
                        ancestor = Path.GetDirectoryName(ancestor))
                    {
                        ancestors.Push(ancestor);
                    }
                    while(ancestors.Count > 0)
                    {
                        string ancestor = ancestors.Pop();
                        // Ancestors shared by several files are opened once and stay open until
                        // the finally block.
                        if(!directories.ContainsKey(ancestor))
                        {
                            directories.Add(ancestor, Open(ancestor, true));
                        }
                    }
                    // If wrapping in a FileStream fails, the handle is disposed here, because it
                    // is not yet in the list that the finally block cleans up.
                    Microsoft.Win32.SafeHandles.SafeFileHandle file = Open(path, false);
                    FileStream stream;
                    try
                    {
                        stream = new FileStream(file, FileAccess.Read);
                    }
                    catch
                    {
                        file.Dispose();
                        throw;
                    }
                    // The stream is kept open after hashing, so the bytes that were verified are
                    // the same file that is later marked for deletion.
                    files.Add(stream);
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        var buffer = new byte[65536];
                        int count;
                        while((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            sha256.TransformBlock(buffer, 0, count, buffer, 0);
                        }
                        sha256.TransformFinalBlock(new byte[0], 0, 0);
                        // Stored digests must be lowercase hex without separators to match this
                        // string.
                        if(BitConverter.ToString(sha256.Hash).Replace("-", "").ToLowerInvariant()
                            != entry.Value)
                        {
                            throw new SecurityException("Changed owned file retained");
                        }
                    }
                }
                // Optional hook that runs after every file is verified and held, and before any is
                // marked.
                if(afterPreflight != null)
                {
                    afterPreflight();
                }
                int removed = 0;
                foreach(FileStream stream in files)
                {
                    cancel.ThrowIfCancellationRequested();
                    var disposition = new Disposition { Delete = 1 };
                    // Information class 4 is FileDispositionInfo. Files marked before a failure
                    // here are still deleted when their handles close in the finally block.
                    if(!SetFileInformationByHandle(stream.SafeFileHandle, 4,
                        ref disposition, 1))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    removed++;
                }
                return removed;
            }
            finally
            {
                // Closing the file streams first carries out the pending deletions while the
                // ancestor directories are still pinned.
                foreach(FileStream stream in files)
                {
                    stream.Dispose();
                }
                foreach(Microsoft.Win32.SafeHandles.SafeFileHandle directory in directories.Values)
                {
                    directory.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Manages the desktop shortcut TordaRex.lnk. Ownership is tracked by desktop-shortcut.json in
    /// the install root, which holds the shortcut path, its target and its digest.
    /// </summary>
    public static class UserShortcut
    {
        private const string Caption = "TordaRex";
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(uint eventId, uint flags, string item1, IntPtr item2);
        /// <summary>
        /// Late-bound call on a COM object through IDispatch, used for the WScript.Shell shortcut
        /// API.
        /// </summary>
        private static object Call(object value, string name, BindingFlags flags, params object[] args) { return value.GetType().InvokeMember(name, flags, null, value, args); }
        /// <summary>
        /// Walks from the full path up to the drive root and throws if any existing component is a
        /// reparse point; components that do not exist are ignored.
        /// </summary>
        private static void NoLinks(string path)
        {
            for (string p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p))
                if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw new SecurityException("Linked shortcut path");
        }
        private static string Hash(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Reads a COM property as a string and compares it with the expected value, ignoring case.
        /// </summary>
        private static bool Same(object value, string property, string expected)
        {
            return string.Equals(Convert.ToString(Call(value, property, BindingFlags.GetProperty)),
                expected, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Accepts only a shortcut whose every checked property equals what EnsureAt writes, so a
        /// shortcut pointing elsewhere or carrying arguments is rejected.
        /// </summary>
        private static void VerifyLink(string path, string target)
        {
            NoLinks(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The Shell Link header alone is 76 bytes, so a smaller file cannot be a shortcut;
                // the upper bound caps how much is parsed.
                if (stream.Length < 76 || stream.Length > 65536) throw new SecurityException("Invalid shortcut size");
                var header = new byte[24];
                // The first field must hold the header size 76. The flag word at offset 20 must
                // not have the 0x2000 bit, which the code treats as an elevated shortcut.
                if (stream.Read(header, 0, 24) != 24 || BitConverter.ToUInt32(header, 0) != 76 ||
                    (BitConverter.ToUInt32(header, 20) & 0x2000u) != 0)
                    throw new SecurityException("Invalid or elevated shortcut");
            }
            object shell = null, link = null;
            try
            {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                link = Call(shell, "CreateShortcut", BindingFlags.InvokeMethod, path);
                // WindowStyle 1 and an empty hotkey match the values EnsureAt sets or leaves at
                // their defaults.
                if (!Same(link, "TargetPath", target) || !Same(link, "Arguments", "") ||
                    !Same(link, "WorkingDirectory", Path.GetDirectoryName(target)) ||
                    !Same(link, "Description", Caption) ||
                    !Same(link, "IconLocation", target + ",0") || !Same(link, "Hotkey", "") ||
                    Convert.ToInt32(Call(link, "WindowStyle", BindingFlags.GetProperty)) != 1)
                    throw new SecurityException("Existing shortcut belongs to another configuration");
            }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }
        public static string Ensure(string root)
        {
            return EnsureAt(root, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        /// <summary>
        /// Plans removal of the shortcut. It returns shortcut path to digest for
        /// RemoveVerifiedPaths, or an empty map. The out flag is set when a shortcut exists but is
        /// kept because its ownership cannot be shown.
        /// </summary>
        internal static Dictionary<string, string> RemovalPlanAt(string root, string desktop, out bool retained)
        {
            retained = false;
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            root = Path.GetFullPath(root);
            desktop = Path.GetFullPath(desktop);
            NoLinks(root); NoLinks(desktop);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Installation missing");
            // Every path is checked for links before the receipt decides ownership.
            PrivateInstallDirectory.Ensure(root);
            string shortcut = Path.Combine(desktop, "TordaRex.lnk");
            string receipt = Path.Combine(root, "desktop-shortcut.json");
            NoLinks(shortcut);
            NoLinks(receipt);
            // No shortcut means nothing to remove, and nothing is retained.
            if (!File.Exists(shortcut)) return entries;
            // A shortcut without a receipt is not provably owned, so it is left in place and
            // reported as retained.
            if (!File.Exists(receipt)) { retained = true; return entries; }
            string target = UserInstallInventory.OwnedPath(root, "Launcher/TordaRex-Launcher.exe");
            Dictionary<string, object> values = ReadReceipt(receipt, shortcut, target);
            // Trimming hex characters from both ends leaves an empty string only when all 64
            // characters are lowercase hex; one uppercase or other character stops the trim and
            // leaves a remainder.
            string hash = values["sha256"] as string; if (hash == null || hash.Length != 64 || hash.Trim("0123456789abcdef".ToCharArray()).Length != 0) throw new SecurityException("Shortcut digest invalid");
            // A digest mismatch means the user changed the shortcut, so it is kept rather than
            // treated as an error.
            if (Hash(shortcut) != hash) { retained = true; return entries; }
            VerifyLink(shortcut, target);
            entries.Add(shortcut, hash);
            return entries;
        }

        /// <summary>
        /// Reads the receipt and checks that it describes exactly this shortcut path and target.
        /// Only the presence of sha256 is checked here; callers validate its value.
        /// </summary>
        private static Dictionary<string, object> ReadReceipt(string receipt, string path, string target)
        {
            // The strict UTF-8 decoder throws on invalid bytes and does not detect a byte-order
            // mark. The size, JSON length and nesting depth are all capped.
            Dictionary<string, object> values; using (var stream = new FileStream(receipt, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length > 16384) throw new SecurityException("Shortcut receipt too large"); using(var reader=new StreamReader(stream,new UTF8Encoding(false,true),false)) values=new JavaScriptSerializer{MaxJsonLength=16384,RecursionLimit=4}.DeserializeObject(reader.ReadToEnd()) as Dictionary<string,object>; }
            // Exactly four keys are required, so a receipt with extra fields is rejected as not
            // owned.
            if (values == null || values.Count != 4 || !values.ContainsKey("format") || !object.Equals(values["format"], "tordarex-shortcut/1") || !values.ContainsKey("path") || !object.Equals(values["path"], path) || !values.ContainsKey("target") || !object.Equals(values["target"], target) || !values.ContainsKey("sha256")) throw new SecurityException("Shortcut ownership mismatch");
            return values;
        }
        /// <summary>
        /// Creates or adopts the desktop shortcut and rewrites its receipt. The installed launcher
        /// must exist and match its inventory digest first.
        /// </summary>
        internal static string EnsureAt(string root, string desktop)
        {
            root = Path.GetFullPath(root);
            PrivateInstallDirectory.Ensure(root);
            desktop = Path.GetFullPath(desktop);
            NoLinks(desktop);
            if (!Directory.Exists(desktop)) throw new DirectoryNotFoundException("User desktop missing");
            string target = UserInstallInventory.OwnedPath(root, "Launcher/TordaRex-Launcher.exe");
            Dictionary<string, string> owned = UserInstallInventory.OwnedEntries(root);
            string expected; if (!owned.TryGetValue("Launcher/TordaRex-Launcher.exe", out expected) || !File.Exists(target) || Hash(target) != expected) throw new SecurityException("Owned launcher required");
            string shortcut = Path.Combine(desktop, "TordaRex.lnk");
            string receipt = Path.Combine(root, "desktop-shortcut.json"); NoLinks(shortcut); NoLinks(receipt);
            Dictionary<string, object> owner = null;
            // A shortcut recorded by an earlier receipt but since edited is never overwritten;
            // this throws instead.
            if (File.Exists(receipt)) { owner = ReadReceipt(receipt, shortcut, target); if (File.Exists(shortcut) && !object.Equals(owner["sha256"], Hash(shortcut))) throw new SecurityException("User modified shortcut retained"); }
            // A new shortcut is built under a unique temporary name and verified before being
            // moved into place, so a half-written .lnk never carries the final name.
            if (!File.Exists(shortcut))
            {
                string temp = Path.Combine(desktop, "TordaRex-" + Guid.NewGuid().ToString("N") + ".lnk");
                object shell = null, link = null;
                try
                {
                    shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                    link = Call(shell, "CreateShortcut", BindingFlags.InvokeMethod, temp);
                    Call(link, "TargetPath", BindingFlags.SetProperty, target);
                    Call(link, "WorkingDirectory", BindingFlags.SetProperty, Path.GetDirectoryName(target));
                    Call(link, "Arguments", BindingFlags.SetProperty, "");
                    Call(link, "Description", BindingFlags.SetProperty, Caption);
                    Call(link, "IconLocation", BindingFlags.SetProperty, target + ",0");
                    Call(link, "WindowStyle", BindingFlags.SetProperty, 1);
                    Call(link, "Save", BindingFlags.InvokeMethod);
                    VerifyLink(temp, target);
                    // File.Move throws if TordaRex.lnk appeared in the meantime, and the finally
                    // block then deletes the temporary shortcut.
                    File.Move(temp, shortcut);
                }
                finally
                {
                    if (link != null) Marshal.FinalReleaseComObject(link);
                    if (shell != null) Marshal.FinalReleaseComObject(shell);
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            // Also covers an existing shortcut that had no receipt: it is adopted only if it
            // matches this configuration exactly.
            VerifyLink(shortcut, target);
            // The receipt is written to a unique temporary file, flushed to disk, and then moved
            // over or renamed into place, so readers never see a partial receipt.
            string partial = receipt + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var receiptValues = new Dictionary<string, object>{{"format","tordarex-shortcut/1"},{"path",shortcut},{"target",target},{"sha256",Hash(shortcut)}};
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(receiptValues));
                using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
                NoLinks(receipt);
                if (File.Exists(receipt)) File.Replace(partial, receipt, null); else File.Move(partial, receipt);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
            // Notifies the shell that the desktop folder changed so the new icon shows up.
            SHChangeNotify(0x2000, 0x2005, desktop, IntPtr.Zero);
            return shortcut;
        }
    }

    /// <summary>
    /// Keeps one launcher at Launcher/TordaRex-Launcher.exe that is copied from a verified release.
    /// A journal file makes the replacement recoverable if it is interrupted.
    /// </summary>
    public static class StableLauncherInstall
    {
        private const string Relative = "Launcher/TordaRex-Launcher.exe";

        /// <summary>
        /// Rewinds the stream first, so a stream that was already read can be hashed again.
        /// </summary>
        private static string Hash(Stream stream)
        {
            stream.Position = 0;
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal static string Prepare(string root, string versionDirectory, Action<string> verifySignature, CancellationToken cancel)
        {
            return PrepareWithSteps(root, versionDirectory, verifySignature, cancel, null);
        }

        /// <summary>
        /// The checkpoint callback is called after the journal is written, after the launcher is
        /// promoted, and after the inventory is updated, so callers can act between those steps.
        /// </summary>
        internal static string PrepareWithSteps(string root, string versionDirectory, Action<string> verifySignature, CancellationToken cancel, Action<string> checkpoint)
        {
            if (verifySignature == null) throw new ArgumentNullException("verifySignature");
            root = Path.GetFullPath(root);
            PrivateInstallDirectory.Ensure(root);
            string releaseName = Path.GetFileName(Path.GetFullPath(versionDirectory));
            string source = UserInstallInventory.OwnedPath(root, "versions/" + releaseName + "/TordaRex-Launcher.exe");
            // The source path rebuilt from the last segment of versionDirectory must lie directly
            // in versionDirectory. Any versionDirectory other than the one OwnedPath derives is
            // rejected.
            if (!string.Equals(Path.GetDirectoryName(source), Path.GetFullPath(versionDirectory), StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("Launcher source outside installation");
            Dictionary<string, string> owned = UserInstallInventory.OwnedEntries(root);
            string release;
            if (!owned.TryGetValue("versions/" + releaseName + "/TordaRex-Launcher.exe", out release))
                throw new SecurityException("Verified release ownership required");
            string stableDirectory = Path.Combine(root, "Launcher");
            PrivateInstallDirectory.Ensure(stableDirectory);
            string stable = UserInstallInventory.OwnedPath(root, Relative);
            // The source stays open with read-only sharing from hashing to copying, so it cannot
            // be rewritten between the digest check and the copy.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                cancel.ThrowIfCancellationRequested();
                string sourceHash = Hash(input);
                if (sourceHash != release) throw new SecurityException("Launcher source changed");
                verifySignature(source);
                cancel.ThrowIfCancellationRequested();
                string journal = Path.Combine(stableDirectory, "launcher-transaction.json");
                // Resolves any journal left by an interrupted earlier run. Its inventory commit is
                // why the owned entries are reloaded next.
                Recover(root, stable, journal, verifySignature);
                owned = UserInstallInventory.OwnedEntries(root);
                string previous = null;
                if (File.Exists(stable))
                {
                    if (!owned.TryGetValue(Relative, out previous)) throw new SecurityException("Unowned launcher collision");
                    using (var existing = new FileStream(stable, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (Hash(existing) != previous) throw new SecurityException("Installed launcher changed");
                        verifySignature(stable);
                        // The installed launcher already equals the release, so no journal is
                        // written and nothing changes.
                        if (previous == sourceHash) return stable;
                    }
                }
                string temp = Path.Combine(stableDirectory, "launcher-" + Guid.NewGuid().ToString("N") + ".tmp");
                // Set only after CreateNew succeeds, so the finally block never deletes a file
                // this call did not create.
                bool cleanup = false;
                try
                {
                    // Hashing moved the stream to its end, so it is rewound before copying.
                    input.Position = 0;
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        cleanup = true;
                        var buffer = new byte[65536];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                        }
                        output.Flush(true);
                    }
                    // The copy's signature and digest are checked again after it is written,
                    // before it can replace anything.
                    verifySignature(temp);
                    cancel.ThrowIfCancellationRequested();
                    using (var verified = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (Hash(verified) != sourceHash) throw new SecurityException("Launcher copy changed");
                    }

                    // The journal records the old and new digests before promotion. A null
                    // previous means no launcher existed.
                    var meta = new Dictionary<string, object>{{"format","tordarex-launcher-transaction/1"},{"previous",previous},{"next",sourceHash}};
                    byte[] metaBytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(meta));
                    using (var output = new FileStream(journal, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        output.Write(metaBytes, 0, metaBytes.Length);
                        output.Flush(true);
                    }
                    if (checkpoint != null) checkpoint("journal");
                    cancel.ThrowIfCancellationRequested();
                    // Move is used when there is no previous launcher; Replace swaps it for an
                    // existing one.
                    if (previous == null) File.Move(temp, stable);
                    else File.Replace(temp, stable, null);
                    if (checkpoint != null) checkpoint("promoted");
                    UserInstallInventory.CommitLauncher(root, previous, sourceHash);
                    if (checkpoint != null) checkpoint("recorded");
                    // The journal is removed only after the inventory records the new digest. A
                    // crash before this point is handled by Recover.
                    File.Delete(journal);
                    return stable;
                }
                finally
                {
                    if (cleanup && File.Exists(temp)) File.Delete(temp);
                }
            }
        }

        /// <summary>
        /// Ends an interrupted transaction. A target equal to next is committed, and a target equal
        /// to the previous owned launcher is kept. With neither a target nor a previous launcher,
        /// the journal is simply discarded; any other state throws.
        /// </summary>
        private static void Recover(string root, string target, string journal, Action<string> verifySignature)
        {
            if (!File.Exists(journal)) return;
            if ((File.GetAttributes(journal) & FileAttributes.ReparsePoint) != 0) throw new SecurityException("Linked launcher transaction");
            Dictionary<string, object> values; using(var stream=new FileStream(journal,FileMode.Open,FileAccess.Read,FileShare.Read)){ if(stream.Length>4096) throw new SecurityException("Launcher transaction too large"); using(var reader=new StreamReader(stream,new UTF8Encoding(false,true),false)) values=new JavaScriptSerializer{MaxJsonLength=4096,RecursionLimit=4}.DeserializeObject(reader.ReadToEnd()) as Dictionary<string,object>; }
            if (values == null || values.Count != 3 || !values.ContainsKey("format") || !object.Equals(values["format"], "tordarex-launcher-transaction/1") || !values.ContainsKey("previous") || !values.ContainsKey("next"))
                throw new SecurityException("Launcher transaction format");
            // previous may be JSON null for a first install; otherwise it and next must both be
            // exactly 64 lowercase hex characters.
            string previous = values["previous"] as string; string next = values["next"] as string; if (values["previous"] != null && (previous == null || !Regex.IsMatch(previous, "\\A[0-9a-f]{64}\\z")) || next == null || !Regex.IsMatch(next, "\\A[0-9a-f]{64}\\z")) throw new SecurityException("Invalid launcher transaction digest");
            Dictionary<string, string> owned = UserInstallInventory.OwnedEntries(root);
            string current; owned.TryGetValue(Relative, out current);
            if (File.Exists(target))
            {
                using (var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    string hash = Hash(stream);
                    verifySignature(target);
                    // Promotion happened but may not have been recorded, so the commit is
                    // repeated. Otherwise the file must still be the recorded previous launcher,
                    // which means promotion never happened.
                    if (hash == next) UserInstallInventory.CommitLauncher(root, previous, next);
                    else if (previous == null || hash != previous || current != previous) throw new SecurityException("Launcher transaction target changed");
                }
            }
            else if (previous != null || current != null) throw new SecurityException("Previous launcher missing during recovery");
            // Reached only when the state is consistent again, so the next transaction can create
            // its journal with CreateNew.
            File.Delete(journal);
        }
    }
}
