/*
 * Checks signed release metadata, then keeps a locked, signed history of it on disk.
 * ReleaseManifest.Verify checks an RSA signature over the raw payload before it reads any JSON,
 * then requires an exact key set, a canonical version, a pinned location, a bounded size, a
 * lowercase SHA-256 and a validity window of at most seven days. VerifyPackage later streams the
 * download against that size and hash. ReleaseTrust.Load and Remember hold an exclusive lock file
 * while reading the stored envelopes, and each envelope is re-verified and replayed in issue
 * order. Remember appends a newly verified manifest, compacts the history and swaps in the file
 * through a flushed temporary copy.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TordaRex {
  /// <summary>
  /// Instances come only from VerifyCore through the private constructor, so every value has passed
  /// its checks; setters are private and collections leave only as copies.
  /// </summary>
  public sealed class ReleaseManifest {
    /// <summary>
    /// Holds canonical version strings from revokedVersions; IsRevoked looks up version.ToString(),
    /// which matches because ParseVersion accepts only strings equal to their own ToString.
    /// </summary>
    private readonly HashSet<string> revoked =
        new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Maps file name to publisher digest, for .exe and .dll names only; every key here also
    /// appears in files.
    /// </summary>
    private readonly Dictionary<string, string> publishers =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Maps file name to a 64-character lowercase hex content digest; every .exe or .dll key also
    /// has a publisher entry.
    /// </summary>
    private readonly Dictionary<string, string> files =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Holds one to four distinct publisher digests from bootstrapPublishers, and stays empty when
    /// the format has no file trust.
    /// </summary>
    private readonly HashSet<string> bootstraps =
        new HashSet<string>(StringComparer.Ordinal);
    public Version Version { get; private set; }
    public Uri PackageUri { get; private set; }
    public long PackageBytes { get; private set; }
    public string Sha256 { get; private set; }
    public DateTime ExpiresUtc { get; private set; }
    public DateTime IssuedUtc { get; private set; }
    /// <summary>
    /// Keeps the exact signed bytes so that Remember can re-verify the manifest and ReleaseTrust
    /// can store it as evidence.
    /// </summary>
    internal byte[] EvidencePayload { get; private set; }
    internal byte[] EvidenceSignature { get; private set; }
    /// <summary>
    /// True only for the /2 format, which carries publishers, files and bootstrap publishers.
    /// </summary>
    public bool HasFileTrust { get; private set; }
    /// <summary>
    /// Returns a copy, so callers cannot change the verified map.
    /// </summary>
    internal Dictionary<string, string> Publishers() {
      return new Dictionary<string, string>(publishers, StringComparer.Ordinal);
    }
    internal Dictionary<string, string> Files() {
      return new Dictionary<string, string>(files, StringComparer.Ordinal);
    }
    internal string[] BootstrapPublishers() {
      string[] v = new string[bootstraps.Count];
      bootstraps.CopyTo(v);
      return v;
    }
    /// <summary>
    /// Rejects a republication of the same version whose contents differ. Dates and revocation
    /// lists are not compared, so re-signing the same artifacts with a new window or new
    /// revocations passes.
    /// </summary>
    internal bool SameArtifacts(ReleaseManifest other) {
      if (Version != other.Version || PackageBytes != other.PackageBytes
          || Sha256 != other.Sha256 || HasFileTrust != other.HasFileTrust
          || publishers.Count != other.publishers.Count
          || files.Count != other.files.Count) return false;
      foreach (KeyValuePair<string, string> e in publishers) {
        string value;
        if (!other.publishers.TryGetValue(e.Key, out value)
            || value != e.Value) return false;
      }
      foreach (KeyValuePair<string, string> e in files) {
        string value;
        if (!other.files.TryGetValue(e.Key, out value)
            || value != e.Value) return false;
      }
      return bootstraps.SetEquals(other.bootstraps);
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters. Trim strips allowed characters from both ends,
    /// so anything left over is outside the set; an uppercase A in the middle, for example,
    /// survives trimming and fails.
    /// </summary>
    private static bool Digest(string value) {
      return value != null && value.Length == 64
          && value.Trim("0123456789abcdef".ToCharArray()).Length == 0;
    }
    /// <summary>
    /// Turns a JSON object into a name-to-digest map of 1 to 40 entries; with binaryOnly set, any
    /// name that is not .exe or .dll is rejected.
    /// </summary>
    private static Dictionary<string, string> Digests(object value,
        bool binaryOnly) {
      Dictionary<string, object> map = value
          as Dictionary<string, object>;
      Dictionary<string, string> result = new Dictionary<string, string>(
          StringComparer.Ordinal);
      // Case-insensitive, so names that differ only in case, such as App.dll and app.dll, count as
      // duplicates.
      HashSet<string> names = new HashSet<string>(
          StringComparer.OrdinalIgnoreCase);
      if (map == null || map.Count == 0 || map.Count > 40) throw new
          System.Security.SecurityException("Invalid release file map");
      foreach (KeyValuePair<string, object> item in map) {
        bool binary = item.Key.EndsWith(".exe", StringComparison.Ordinal)
            || item.Key.EndsWith(".dll", StringComparison.Ordinal);
        // The name must start with a letter, digit, underscore or hyphen, can hold no path
        // separators, and must end in a lowercase .exe, .dll, .ico or .txt extension.
        if (!Regex.IsMatch(item.Key,
            @"\A[A-Za-z0-9_-][A-Za-z0-9_.-]*\.(exe|dll|ico|txt)\z")
            || !names.Add(item.Key) || binaryOnly && !binary
            || !Digest(item.Value as string)) throw new
            System.Security.SecurityException("Invalid release file pin");
        result.Add(item.Key, (string)item.Value);
      }
      return result;
    }
    private ReleaseManifest() {}
    /// <summary>
    /// Only a JSON string counts; a number or null under the key throws instead of being converted.
    /// </summary>
    private static string Text(Dictionary<string, object> data, string key) {
      object value;
      if (!data.TryGetValue(key, out value) || !(value is string)) throw new
          System.Security.SecurityException("Invalid release field: " + key);
      return (string)value;
    }
    /// <summary>
    /// Only boxed int or long values pass; any other type under the key throws.
    /// </summary>
    private static long Number(Dictionary<string, object> data, string key) {
      object value;
      if (!data.TryGetValue(key, out value) || !(value is int)
          && !(value is long)) throw new
          System.Security.SecurityException("Invalid release number: " + key);
      return Convert.ToInt64(value);
    }
    /// <summary>
    /// Needs at least three components (Build is -1 for a two-part version) and an exact round
    /// trip, so 1.2 and 1.02.3 are rejected while 1.2.3 passes.
    /// </summary>
    private static Version ParseVersion(string value) {
      Version version;
      if (!Version.TryParse(value, out version) || version.Build < 0
          || version.ToString() != value) throw new
          System.Security.SecurityException("Invalid release version");
      return version;
    }
    public bool IsRevoked(Version version) {
      return revoked.Contains(version.ToString());
    }
    internal string[] RevokedVersions() {
      string[] values = new string[revoked.Count];
      revoked.CopyTo(values);
      return values;
    }
    /// <summary>
    /// Entry point for newly fetched metadata; it also requires the metadata to be unexpired at
    /// nowUtc.
    /// </summary>
    public static ReleaseManifest Verify(byte[] payload, byte[] signature,
        string pinnedRsaPublicKey, DateTime nowUtc) {
      return VerifyCore(payload, signature, pinnedRsaPublicKey, nowUtc, true);
    }
    /// <summary>
    /// Entry point for stored history: envelopes whose window has passed still load, but all other
    /// checks apply.
    /// </summary>
    internal static ReleaseManifest VerifyEvidence(byte[] payload,
        byte[] signature, string key, DateTime nowUtc) {
      return VerifyCore(payload, signature, key, nowUtc, false);
    }
    private static ReleaseManifest VerifyCore(byte[] payload,
        byte[] signature, string pinnedRsaPublicKey, DateTime nowUtc,
        bool fresh) {
      // Bounds are checked before any crypto or parsing; nowUtc must be of Utc kind so that
      // comparing it with the epoch-based times is meaningful.
      if (payload == null || payload.Length == 0 || payload.Length
          > 16384 || signature == null || signature.Length > 1024
          || nowUtc.Kind != DateTimeKind.Utc) throw new
          System.Security.SecurityException("Invalid release envelope");
      // The signature is checked over the raw bytes before decoding, so unsigned content never
      // reaches the JSON parser; PersistKeyInCsp false keeps the imported key out of the key
      // store.
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
        rsa.PersistKeyInCsp = false;
        rsa.FromXmlString(pinnedRsaPublicKey);
        // Keys under 3072 bits are refused even when the signature matches; VerifyData hashes the
        // payload with SHA-256 and checks a PKCS#1 v1.5 signature.
        if (rsa.KeySize < 3072 || !rsa.VerifyData(payload,
            CryptoConfig.MapNameToOID("SHA256"), signature)) throw new
            System.Security.SecurityException(
                "Release signature rejected");
      }
      JavaScriptSerializer serializer = new JavaScriptSerializer {
        MaxJsonLength = 16384, RecursionLimit = 8 };
      // The decoder throws on invalid UTF-8 instead of substituting characters; a top-level array
      // or scalar leaves data null.
      Dictionary<string, object> data = serializer.DeserializeObject(new
          UTF8Encoding(false, true).GetString(payload))
          as Dictionary<string, object>;
      // The exact key set for the /1 format; any extra or missing key fails the SetEquals check
      // below.
      HashSet<string> expected = new HashSet<string>(new string[] {
          "format", "product", "architecture", "version", "url", "bytes",
          "sha256", "issuedAt", "expiresAt", "revokedVersions"
      }, StringComparer.Ordinal);
      if (data == null) throw new
          System.Security.SecurityException("Wrong release shape");
      string format = Text(data, "format");
      bool hasFiles = format == "tordarex-release/2";
      if (hasFiles) {
        expected.Add("publishers");
        expected.Add("files");
        expected.Add("bootstrapPublishers");
      }
      // The format must be one of the two known values, and product and architecture must be fixed
      // strings.
      if (!expected.SetEquals(data.Keys)
          || (format != "tordarex-release/1" && !hasFiles)
          || Text(data, "product") != "tordarex"
          || Text(data, "architecture") != "x64") throw new
          System.Security.SecurityException(
              "Wrong release product or format");
      ReleaseManifest result = new ReleaseManifest();
      // The version is parsed before the URL so that the approved location can be built from it.
      result.Version = ParseVersion(Text(data, "version"));
      result.HasFileTrust = hasFiles;
      if (hasFiles) {
        foreach (KeyValuePair<string, string> item in Digests(
            data["publishers"], true))
          result.publishers.Add(item.Key, item.Value);
        foreach (KeyValuePair<string, string> item in Digests(
            data["files"], false)) result.files.Add(item.Key, item.Value);
        // The file set must be closed: the start executable needs a publisher, every publisher
        // needs a file hash, and every binary file needs a publisher.
        if (!result.publishers.ContainsKey("TordaRex.exe")) throw new
            System.Security.SecurityException(
                "Start publisher required");
        foreach (string name in result.publishers.Keys)
          if (!result.files.ContainsKey(name)) throw new
              System.Security.SecurityException("Binary hash required");
        foreach (string name in result.files.Keys)
          if ((name.EndsWith(".exe", StringComparison.Ordinal)
              || name.EndsWith(".dll", StringComparison.Ordinal))
              && !result.publishers.ContainsKey(name)) throw new
              System.Security.SecurityException(
                  "Binary publisher required");
        // Indexing directly is possible here because the key set was already matched exactly.
        object[] roots = data["bootstrapPublishers"] as object[];
        if (roots == null || roots.Length == 0 || roots.Length > 4) throw new
            System.Security.SecurityException(
                "Invalid bootstrap publishers");
        // Each root must be a digest and distinct from the others; a duplicate fails the Add.
        foreach (object root in roots)
          if (!Digest(root as string)
              || !result.bootstraps.Add((string)root)) throw new
              System.Security.SecurityException(
                  "Invalid bootstrap publisher");
      }

      string urlText = Text(data, "url");
      // The URL must equal, character for character, a location built from the canonical version;
      // TryCreate only confirms that it is absolute.
      string approvedUrl = "https://downloads.example/releases/"
          + result.Version.ToString() + "/TordaRex.zip";
      Uri package;
      if (urlText != approvedUrl || !Uri.TryCreate(urlText,
          UriKind.Absolute, out package)) throw new
          System.Security.SecurityException("Unapproved package location");
      result.PackageUri = package;
      // The size must run from 1 byte up to 512 MiB, that is 536870912 bytes.
      result.PackageBytes = Number(data, "bytes");
      if (result.PackageBytes <= 0 || result.PackageBytes
          > 512L * 1024 * 1024) throw new
          System.Security.SecurityException("Invalid package size");
      // Applies the same rule as Digest: exactly 64 lowercase hex characters.
      result.Sha256 = Text(data, "sha256");
      if (result.Sha256.Length != 64 || result.Sha256.Trim(
          "0123456789abcdef".ToCharArray()).Length != 0) throw new
          System.Security.SecurityException("Invalid package hash");
      // issuedAt and expiresAt are Unix seconds. For example, issuedAt 1000 with expiresAt 605800
      // gives exactly seven days and passes, while 605801 fails.
      DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0,
          DateTimeKind.Utc);
      DateTime issued = epoch.AddSeconds(Number(data, "issuedAt"));
      DateTime expires = epoch.AddSeconds(Number(data, "expiresAt"));
      result.ExpiresUtc = expires;
      result.IssuedUtc = issued;
      // The issue time may be at most 60 seconds past nowUtc, and expiry must come after issue;
      // only the fresh path rejects an expiry at or before nowUtc.
      if (issued > nowUtc.AddSeconds(60) || fresh && expires <= nowUtc
          || expires <= issued || expires - issued
          > TimeSpan.FromDays(7)) throw new
          System.Security.SecurityException(
              "Release metadata expired or not yet valid");
      // The list is required but may be empty; it holds up to 64 entries, and each is stored as a
      // canonical version string.
      object[] revokedValues = data["revokedVersions"] as object[];
      if (revokedValues == null || revokedValues.Length > 64) throw new
          System.Security.SecurityException("Invalid revocation list");
      foreach (object item in revokedValues) {
        if (!(item is string)) throw new
            System.Security.SecurityException("Invalid revoked version");
        result.revoked.Add(ParseVersion((string)item).ToString());
      }
      // A manifest may not revoke its own version.
      if (result.IsRevoked(result.Version)) throw new
          System.Security.SecurityException("Offered release is revoked");
      // Copies are kept so that later changes to the caller's arrays cannot alter the stored
      // evidence.
      result.EvidencePayload = (byte[])payload.Clone();
      result.EvidenceSignature = (byte[])signature.Clone();
      return result;
    }

    /// <summary>
    /// Call this after Verify with the downloaded stream. It re-checks expiry at download time,
    /// reads the stream to its end and throws on any size or hash mismatch.
    /// </summary>
    public void VerifyPackage(Stream package, DateTime nowUtc) {
      if (nowUtc.Kind != DateTimeKind.Utc || nowUtc >= ExpiresUtc)
        throw new
            System.Security.SecurityException("Release metadata expired");
      long total = 0;
      byte[] buffer = new byte[64 * 1024];
      using (SHA256 sha = SHA256.Create()) {
        int read;
        // Counting before hashing stops the read as soon as the stream exceeds the signed size.
        while ((read = package.Read(buffer, 0, buffer.Length)) != 0) {
          total += read;
          if (total > PackageBytes) throw new
              System.Security.SecurityException("Package too large");
          sha.TransformBlock(buffer, 0, read, null, 0);
        }
        sha.TransformFinalBlock(new byte[0], 0, 0);
        // BitConverter gives uppercase pairs separated by hyphens, so the hyphens are removed and
        // the text lowered to match the signed form.
        string hash = BitConverter.ToString(sha.Hash).Replace("-",
            "").ToLowerInvariant();
        // A stream shorter than the signed size is caught here by the exact length comparison.
        if (total != PackageBytes || hash != Sha256) throw new
            System.Security.SecurityException("Package integrity rejected");
      }
    }
  }

  /// <summary>
  /// Holds verified manifests in strictly increasing issue time, oldest first; instances come only
  /// from Load and Remember.
  /// </summary>
  public sealed class ReleaseTrust {
    private readonly List<ReleaseManifest> evidence;
    private ReleaseTrust(List<ReleaseManifest> entries) {
      evidence = entries;
    }
    internal bool HasFileTrust {
      get { return evidence.Exists(delegate(ReleaseManifest r) {
          return r.HasFileTrust; }); }
    }
    /// <summary>
    /// Scans newest first, so the latest publication of a version wins; throws if there is none.
    /// </summary>
    internal ReleaseManifest Published(Version version) {
      for (int i = evidence.Count - 1; i >= 0; i--)
        if (evidence[i].Version == version) return evidence[i];
      throw new System.Security.SecurityException(
          "No signed publication for version");
    }
    /// <summary>
    /// Bootstrap publishers come only from the newest entry, and that entry must carry file trust.
    /// </summary>
    internal string[] BootstrapPublishers() {
      if (evidence.Count == 0 || !evidence[evidence.Count - 1]
          .HasFileTrust) throw new
          System.Security.SecurityException(
              "Signed bootstrap policy required");
      return evidence[evidence.Count - 1].BootstrapPublishers();
    }
    /// <summary>
    /// Finds the newest entry whose files map holds this name at this hash, with a publisher for
    /// it; revoked reports whether any entry revokes that entry's version. When the version is
    /// revoked and allowRevoked is false, the search goes on to older entries.
    /// </summary>
    internal string ComponentPublisher(string name, string hash,
        bool allowRevoked, out bool revoked) {
      for (int i = evidence.Count - 1; i >= 0; i--) {
        ReleaseManifest release = evidence[i];
        string expectedHash, publisher;
        if (release.HasFileTrust && release.Files().TryGetValue(name,
            out expectedHash) && expectedHash == hash
            && release.Publishers().TryGetValue(name, out publisher)) {
          revoked = IsRevoked(release.Version);
          if (!revoked || allowRevoked) return publisher;
        }
      }
      throw new System.Security.SecurityException(
          "Component absent from allowed signed releases");
    }
    /// <summary>
    /// Checks a candidate against every stored entry: no entry may revoke its version, a matching
    /// version must carry the same artifacts, and file trust may not be dropped. The candidate may
    /// not be older than the last entry, though an equal version passes.
    /// </summary>
    private static void ValidateNext(List<ReleaseManifest> entries,
        ReleaseManifest release) {
      foreach (ReleaseManifest old in entries) {
        if (old.IsRevoked(release.Version)) throw new
            System.Security.SecurityException(
                "Offered version was previously revoked");
        if (old.Version == release.Version &&
            !old.SameArtifacts(release)) throw new
            System.Security.SecurityException(
                "Published version artifacts cannot change");
        if (old.HasFileTrust && !release.HasFileTrust) throw new
            System.Security.SecurityException(
                "Release trust format downgrade");
      }
      if (entries.Count > 0 && release.Version <
          entries[entries.Count - 1].Version) throw new
          System.Security.SecurityException("Release history version rollback");
    }
    /// <summary>
    /// A revocation in any entry counts, so it still applies after newer manifests leave it out.
    /// </summary>
    public bool IsRevoked(Version version) {
      foreach (ReleaseManifest entry in evidence)
        if (entry.IsRevoked(version)) return true;
      return false;
    }
    public bool WasPublished(Version version) {
      foreach (ReleaseManifest entry in evidence)
        if (entry.Version == version) return true;
      return false;
    }
    /// <summary>
    /// Only the newest entry's expiry matters; an empty history always fails.
    /// </summary>
    public void RequireFresh(DateTime nowUtc) {
      if (nowUtc.Kind != DateTimeKind.Utc || evidence.Count == 0
          || evidence[evidence.Count - 1].ExpiresUtc <= nowUtc) throw new
          System.Security.SecurityException(
              "Fresh release metadata required before launch");
    }

    /// <summary>
    /// Refuses existing paths that are reparse points, such as symbolic links or junctions; a
    /// missing path passes.
    /// </summary>
    private static void NoLink(string path) {
      if ((File.Exists(path) || Directory.Exists(path))
          && (File.GetAttributes(path)
          & FileAttributes.ReparsePoint) != 0) throw new
          System.Security.SecurityException("Linked trust record");
    }

    /// <summary>
    /// The returned stream is held open with FileShare.None, so opening the lock elsewhere fails
    /// until the stream is disposed.
    /// </summary>
    private static FileStream Lock(string root) {
      PrivateInstallDirectory.Ensure(root);
      string path = Path.Combine(root, "release-trust.lock");
      NoLink(path);
      return new FileStream(path, FileMode.OpenOrCreate,
          FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Tests byte equality of the signed payloads by comparing their Base64 forms.
    /// </summary>
    private static bool Same(ReleaseManifest left, ReleaseManifest right) {
      return Convert.ToBase64String(left.EvidencePayload) ==
          Convert.ToBase64String(right.EvidencePayload);
    }

    // Keep the newest release publication for every version, plus older
    // entries that still contribute revocations not otherwise recorded.
    private static void Compact(List<ReleaseManifest> entries) {
      HashSet<Version> publications = new HashSet<Version>();
      HashSet<string> revoked =
          new HashSet<string>(StringComparer.Ordinal);
      bool[] keep = new bool[entries.Count];
      // First pass, newest first: the first entry seen for each version is kept and its
      // revocations recorded.
      for (int i = entries.Count - 1; i >= 0; i--) {
        if (!publications.Add(entries[i].Version)) continue;
        keep[i] = true;
        foreach (string version in entries[i].RevokedVersions())
          revoked.Add(version);
      }
      // Second pass keeps an older, otherwise dropped entry only if it revokes a version not yet
      // recorded. For example, with A(1.0.0, revokes 0.9.0), B(1.0.0, revokes nothing) and
      // C(2.0.0), pass one keeps C and B, and A is kept because it adds 0.9.0.
      for (int i = entries.Count - 1; i >= 0; i--) {
        if (keep[i]) continue;
        string[] values = entries[i].RevokedVersions();
        bool newRevocation = false;
        foreach (string version in values)
          if (!revoked.Contains(version)) { newRevocation = true; break; }
        if (!newRevocation) continue;
        keep[i] = true;
        foreach (string version in values) revoked.Add(version);
      }
      // Removing from the end keeps the keep indices aligned and preserves the order.
      for (int i = entries.Count - 1; i >= 0; i--)
        if (!keep[i]) entries.RemoveAt(i);
    }

    /// <summary>
    /// A missing file gives an empty history; otherwise each envelope is re-verified with
    /// VerifyEvidence and replayed through ValidateNext in stored order.
    /// </summary>
    private static List<ReleaseManifest> Read(string root, string key,
        DateTime now) {
      string path = Path.Combine(root, "release-trust.json");
      NoLink(path);
      List<ReleaseManifest> result = new List<ReleaseManifest>();
      if (!File.Exists(path)) return result;
      using (FileStream input = new FileStream(path, FileMode.Open,
          FileAccess.Read, FileShare.Read)) {
        if (input.Length > 1600000) throw new
            System.Security.SecurityException("Trust record too large");
        using (StreamReader reader = new StreamReader(input,
            new UTF8Encoding(false, true), false)) {
          JavaScriptSerializer s = new JavaScriptSerializer {
              MaxJsonLength = 1600000, RecursionLimit = 8 };
          Dictionary<string, object> record =
              s.DeserializeObject(reader.ReadToEnd())
              as Dictionary<string, object>;
          // The record must have exactly two keys, format and envelopes.
          if (record == null || record.Count != 2 || !record.ContainsKey(
              "format") || !Equals(record["format"],
              "tordarex-trust/1") || !record.ContainsKey("envelopes"))
            throw new
              System.Security.SecurityException("Invalid trust record");
          object[] values = record["envelopes"] as object[];
          // An empty envelope list is rejected, unlike a missing file.
          if (values == null || values.Length == 0 || values.Length > 64) throw new
              System.Security.SecurityException(
                  "Invalid trust evidence count");
          foreach (object value in values) {
            Dictionary<string, object> envelope = value as
                Dictionary<string, object>;
            if (envelope == null || envelope.Count != 2
                || !envelope.ContainsKey("payload")
                || !(envelope["payload"] is string)
                || !envelope.ContainsKey("signature")
                || !(envelope["signature"] is string)) throw new
                System.Security.SecurityException(
                    "Invalid trust envelope");
            ReleaseManifest release = ReleaseManifest.VerifyEvidence(
                Convert.FromBase64String((string)envelope["payload"]),
                Convert.FromBase64String((string)envelope["signature"]),
                key, now);
            // Stored entries must have strictly increasing issue times.
            if (result.Count > 0 && release.IssuedUtc <=
                result[result.Count - 1].IssuedUtc) throw new
                System.Security.SecurityException(
                    "Trust chronology rejected");
            ValidateNext(result, release);
            result.Add(release);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// The lock is held only while reading; the returned trust is a snapshot.
    /// </summary>
    public static ReleaseTrust Load(string root, string key,
        DateTime nowUtc) {
      root = Path.GetFullPath(root);
      using (FileStream guard = Lock(root))
        return new ReleaseTrust(Read(root, key, nowUtc));
    }

    public static ReleaseTrust Remember(string root, ReleaseManifest release,
        string key, DateTime nowUtc) {
      if (release == null) throw new ArgumentNullException("release");
      root = Path.GetFullPath(root);
      // Require a fresh signature, then revalidate the stored history.
      release = ReleaseManifest.Verify(release.EvidencePayload,
          release.EvidenceSignature, key, nowUtc);
      using (FileStream guard = Lock(root)) {
        // History is re-read under the lock, so a concurrent writer's record is not overwritten
        // with stale data.
        List<ReleaseManifest> entries = Read(root, key, nowUtc);
        // Wraps the same list that is then appended to and compacted, so the returned trust
        // includes the new release.
        ReleaseTrust immutable = new ReleaseTrust(entries);
        if (immutable.IsRevoked(release.Version))
          throw new System.Security.SecurityException(
              "Offered version was previously revoked");
        if (entries.Count > 0) {
          ReleaseManifest last = entries[entries.Count - 1];
          // An earlier issue time is refused; an equal issue time passes only for a byte-identical
          // payload, which returns without writing.
          if (release.IssuedUtc < last.IssuedUtc || release.IssuedUtc ==
              last.IssuedUtc && !Same(release, last)) throw new
              System.Security.SecurityException(
                  "Replayed or conflicting release metadata");
          if (Same(release, last)) return immutable;
        }
        ValidateNext(entries, release);
        entries.Add(release);
        // Compaction may drop superseded entries; if more than 64 still have to be kept, the write
        // is refused.
        Compact(entries);
        if (entries.Count > 64) throw new
            System.Security.SecurityException(
                "Trust history full; distinct signed evidence cannot be discarded");
        List<Dictionary<string, object>> envelopes = new
          List<Dictionary<string, object>>();
        foreach (ReleaseManifest entry in entries)
          envelopes.Add(new Dictionary<string, object> {
            { "payload", Convert.ToBase64String(entry.EvidencePayload) },
            { "signature", Convert.ToBase64String(entry.EvidenceSignature)
              } });
        byte[] bytes = Encoding.UTF8.GetBytes(new
            JavaScriptSerializer { MaxJsonLength = 1600000 }.Serialize(
          new Dictionary<string, object> {
            { "format", "tordarex-trust/1" },
            { "envelopes", envelopes } }));
        string path = Path.Combine(root, "release-trust.json");
        // A unique temporary name opened with CreateNew prevents writing through an existing file.
        string next = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        bool created = false;
        try {
          using (FileStream output = new FileStream(next, FileMode.CreateNew,
              FileAccess.Write, FileShare.None)) {
            created = true;
            output.Write(bytes, 0, bytes.Length);
            // Flush(true) forces the bytes to disk before the swap.
            output.Flush(true);
          }
          NoLink(path);
          // File.Replace swaps the new content over an existing record; Move is used when no
          // record exists yet.
          if (File.Exists(path)) File.Replace(next, path, null);
          else File.Move(next, path);
        } finally {
          // After a successful swap the temporary file is gone, so this removes it only when the
          // write or the swap failed.
          if (created && File.Exists(next)) {
            NoLink(next);
            File.Delete(next);
          }
        }
        return immutable;
      }
    }
  }
}
