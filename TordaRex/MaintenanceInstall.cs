/*
 * Installs the uninstaller from a version directory into a fixed Maintenance folder under the
 * root. The source is accepted only when its SHA-256 matches the ownership inventory and it passes
 * the caller's verify callback. A small JSON state file keeps the digest of the installed copy
 * (current) and of a copy about to be promoted (pending). A run stopped between writing pending,
 * swapping the file and recording current is therefore reconciled on the next call. The swap and
 * every state update go through a flushed temporary file that is replaced or moved into place, and
 * each path is checked for reparse points before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Web.Script.Serialization;

namespace TordaRex {
  internal static class MaintenanceInstall {
    const string Name = "TordaRex-Uninstall.exe";
    /// <summary>
    /// Walks from the full path up through every ancestor to the volume root and rejects any
    /// existing component that is a reparse point; components that do not exist yet are skipped.
    /// </summary>
    static void NoLinks(string path) { for (string p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p)) if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new SecurityException("Linked maintenance path"); }
    /// <summary>
    /// Rewinds first, so a stream that was already read can be hashed again; the result is 64
    /// lowercase hex characters.
    /// </summary>
    static string Hash(Stream input) { input.Position = 0; using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Null means no digest is recorded and passes through unchanged; any other value must be
    /// exactly 64 lowercase hex characters, the form Hash produces.
    /// </summary>
    static string Digest(object value) { if (value == null) return null; var s = value as string; if (s == null || !System.Text.RegularExpressions.Regex.IsMatch(s, @"\A[0-9a-f]{64}\z")) throw new SecurityException("Invalid maintenance digest"); return s; }
    sealed class State { internal string Current, Pending; }
    /// <summary>
    /// A missing state file means nothing is recorded, so both digests are null. An existing record
    /// is capped at 4096 bytes and must have exactly the keys format, current and pending.
    /// </summary>
    static State Read(string path) {
      NoLinks(path); if (!File.Exists(path)) return new State();
      using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (f.Length > 4096) throw new SecurityException("Maintenance record too large"); using (var r = new StreamReader(f, new UTF8Encoding(false, true), false)) { var d = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 }.DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>; if (d == null || d.Count != 3 || !d.ContainsKey("format") || !Equals(d["format"], "tordarex-maintenance/1") || !d.ContainsKey("current") || !d.ContainsKey("pending")) throw new SecurityException("Invalid maintenance record"); return new State { Current = Digest(d["current"]), Pending = Digest(d["pending"]) }; } }
    }
    static void Write(string path, State state) {
      // The temporary file sits beside the target so the final replace or move stays within one
      // directory; created limits the cleanup in finally to a file this call made.
      NoLinks(path); string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; bool created = false; try {
        byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "format", "tordarex-maintenance/1" }, { "current", state.Current }, { "pending", state.Pending } }));
        using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created = true; f.Write(b, 0, b.Length); f.Flush(true); }
        // Checked again after the write, so a link placed in the meantime is caught before the
        // swap.
        NoLinks(path);
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
      } finally { if (created && File.Exists(tmp)) File.Delete(tmp); }
    }
    internal static string Prepare(string root, string versionDirectory, Action<string> verify, System.Threading.CancellationToken cancel, Action<string> checkpoint) {
      if (verify == null) throw new ArgumentNullException("verify"); root = Path.GetFullPath(root); PrivateInstallDirectory.Ensure(root);
      string version = Path.GetFileName(Path.GetFullPath(versionDirectory));
      string relative = "versions/" + version + "/" + Name, source = UserInstallInventory.OwnedPath(root, relative), expected;
      // The source must lie directly in the given version directory and must have an inventory
      // entry; expected is that entry's digest.
      if (!string.Equals(Path.GetDirectoryName(source), Path.GetFullPath(versionDirectory), StringComparison.OrdinalIgnoreCase) || !UserInstallInventory.OwnedEntries(root).TryGetValue(relative, out expected)) throw new SecurityException("Verified maintenance source required");
      string dir = Path.Combine(root, "Maintenance"), target = Path.Combine(dir, Name), statePath = Path.Combine(dir, "maintenance-state.json");
      PrivateInstallDirectory.Ensure(dir); NoLinks(target);
      using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        // The source is hashed while open with read sharing only, before verify runs. The size cap
        // is 16 MiB (16 × 1024 × 1024 bytes).
        cancel.ThrowIfCancellationRequested(); if (input.Length > 16777216 || Hash(input) != expected) throw new SecurityException("Maintenance source changed"); verify(source);
        State state = Read(statePath); string actual;
        if (File.Exists(target)) {
          using (var maintenanceInput = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read)) { actual = Hash(maintenanceInput); verify(target);
          // A target matching pending means the swap finished before current was recorded, so
          // pending is promoted. Otherwise the target must match current, and a leftover pending
          // means the swap never happened and is dropped. For example, a stop after the "pending"
          // checkpoint leaves the old file, equal to current, so only pending is cleared.
          if (state.Pending != null && actual == state.Pending) { state.Current = state.Pending; state.Pending = null; Write(statePath, state); } else if (state.Current == null || actual != state.Current) throw new SecurityException("Unknown or changed maintenance target"); else if (state.Pending != null) { state.Pending = null; Write(statePath, state); } }
        } else { if (state.Current != null) throw new SecurityException("Recorded maintenance target missing"); if (state.Pending != null) { state.Pending = null; Write(statePath, state); } }
        // No copy is needed when the recorded installed copy already has the inventory digest.
        cancel.ThrowIfCancellationRequested(); if (state.Current == expected) return target;
        string tmp = Path.Combine(dir, "maintenance-" + Guid.NewGuid().ToString("N") + ".tmp"); bool created = false; try {
          input.Position = 0; using (FileStream output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created = true; byte[] b = new byte[65536]; int n; while ((n = input.Read(b, 0, b.Length)) > 0) { cancel.ThrowIfCancellationRequested(); output.Write(b, 0, n); } output.Flush(true); }
          // The finished copy is read back from disk and must hash to expected before pending is
          // recorded.
          verify(tmp); using (var copy = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read)) if (Hash(copy) != expected) throw new SecurityException("Maintenance copy changed");
          // Pending is written before the swap and current after it, with a checkpoint after each
          // step. Move is used when Current is null because the reconciliation above only leaves
          // Current null when no target exists.
          cancel.ThrowIfCancellationRequested(); state.Pending = expected; Write(statePath, state); if (checkpoint != null) checkpoint("pending"); cancel.ThrowIfCancellationRequested(); NoLinks(target); if (state.Current == null) File.Move(tmp, target); else File.Replace(tmp, target, null); if (checkpoint != null) checkpoint("promoted"); state.Current = expected; state.Pending = null; Write(statePath, state); if (checkpoint != null) checkpoint("recorded"); return target;
        } finally { if (created && File.Exists(tmp)) File.Delete(tmp); }
      }
    }
  }
}
