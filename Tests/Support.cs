using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TordaRex.Tests
{
    // A private folder for one test, removed afterwards.
    internal sealed class TestRoot : IDisposable
    {
        /// <summary>
        /// A new GUID folder per instance, so tests never share files.
        /// </summary>
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tordarex-tests", Guid.NewGuid().ToString("N"));
        internal TestRoot() { Directory.CreateDirectory(Path); }
        internal string this[string relative] { get { return System.IO.Path.Combine(Path, relative); } }
        public void Dispose() { if (Directory.Exists(Path)) Directory.Delete(Path, true); }
    }

    // The test's own release key and signed manifests; the maker's embedded key stays out of the tests.
    internal static class Release
    {
        internal const string Pin = "1111111111111111111111111111111111111111111111111111111111111111";
        /// <summary>
        /// Generated on each run; every Verify call here receives PublicKey, its XML public half.
        /// </summary>
        private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(3072);
        internal static readonly string PublicKey = Key.ToXmlString(false);
        /// <summary>
        /// Read from the test output folder; every program gets these same bytes.
        /// </summary>
        internal static readonly byte[] Stub = File.ReadAllBytes(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TordaRex.exe"));
        internal static readonly string[] Programs = { "TordaRex.exe", "TordaRex-Launcher.exe", "TordaRex-Uninstall.exe" };

        internal static string Sha(byte[] data)
        {
            // Lowercase hex without dashes: 32 hash bytes become 64 characters.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// RSACryptoServiceProvider signs with PKCS#1 v1.5 over a SHA-256 hash.
        /// </summary>
        internal static byte[] Sign(byte[] payload) { return Key.SignData(payload, CryptoConfig.MapNameToOID("SHA256")); }

        // The stand-in's programs, with any extra files.
        internal static Dictionary<string, byte[]> Files(params string[] extra)
        {
            var files = new Dictionary<string, byte[]>();
            foreach (string name in Programs) files.Add(name, Stub);
            // Each extra file holds its own name in UTF-8, which lets Checks compute its digest
            // from the name alone.
            foreach (string name in extra) files.Add(name, Encoding.UTF8.GetBytes(name));
            return files;
        }

        internal static byte[] Zip(IDictionary<string, byte[]> files)
        {
            using (var buffer = new MemoryStream())
            {
                // leaveOpen keeps buffer usable; the archive is complete only once disposed, so
                // ToArray must follow this using.
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    foreach (var file in files)
                        using (Stream entry = zip.CreateEntry(file.Key).Open()) entry.Write(file.Value, 0, file.Value.Length);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Whole seconds since the epoch, fractions dropped: 00:01:30.9 on 1970-01-01 gives 90.
        /// </summary>
        internal static long Unix(DateTime time) { return (long)(time - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        // A signed tordarex-release/2 manifest (or /1 without files) for the package's bytes.
        internal static Dictionary<string, object> Manifest(string version, byte[] package, IDictionary<string, byte[]> files,
            DateTime issued, params string[] revoked)
        {
            // expiresAt is always one day after issuedAt.
            var values = new Dictionary<string, object> {
                {"format", files == null ? "tordarex-release/1" : "tordarex-release/2"}, {"product", "tordarex"}, {"architecture", "x64"},
                {"version", version}, {"url", "https://downloads.example/releases/" + version + "/TordaRex.zip"},
                {"bytes", package.LongLength}, {"sha256", Sha(package)}, {"issuedAt", Unix(issued)},
                {"expiresAt", Unix(issued.AddDays(1))}, {"revokedVersions", revoked} };
            if (files != null)
            {
                var publishers = new Dictionary<string, object>();
                var digests = new Dictionary<string, object>();
                foreach (var file in files)
                {
                    digests.Add(file.Key, Sha(file.Value));
                    // Only .exe and .dll files get a publisher pin; other files rely on their
                    // digest.
                    if (file.Key.EndsWith(".exe") || file.Key.EndsWith(".dll")) publishers.Add(file.Key, Pin);
                }
                values.Add("publishers", publishers);
                values.Add("files", digests);
                values.Add("bootstrapPublishers", new[] { Pin });
            }
            return values;
        }

        internal static byte[] Json(object value) { return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)); }

        internal static ReleaseManifest Verified(Dictionary<string, object> manifest, DateTime now)
        {
            byte[] payload = Json(manifest);
            return ReleaseManifest.Verify(payload, Sign(payload), PublicKey, now);
        }

        // Checks as the installer builds them, behind the test's key, with the signature check handed in.
        internal static InstallChecks Checks(string root, IEnumerable<string> names)
        {
            var pins = new Dictionary<string, string>();
            var content = new Dictionary<string, string>();
            foreach (string name in names)
                if (name.EndsWith(".exe") || name.EndsWith(".dll")) pins.Add(name, Pin); else content.Add(name, Sha(Encoding.UTF8.GetBytes(name)));
            return new InstallChecks(System.IO.Path.Combine(root, "verifier.exe"), pins, content)
                .WithReleaseTrust(root, PublicKey).WithSignatureVerifier((file, pin, cancel) => { if (pin != Pin) throw new System.Security.SecurityException("pin"); });
        }
    }

    // The release server: the signed manifest, its signature and the package, by address.
    internal sealed class ReleaseServer : HttpMessageHandler
    {
        internal readonly Dictionary<string, byte[]> Responses = new Dictionary<string, byte[]>();

        // The package leaves out the omitted files; the manifest still names them.
        internal ReleaseServer Publish(string version, IDictionary<string, byte[]> files, DateTime issued, params string[] omitted)
        {
            // A copy, so the caller's dictionary keeps the omitted files.
            var packed = new Dictionary<string, byte[]>(files);
            foreach (string name in omitted) packed.Remove(name);
            byte[] package = Release.Zip(packed);
            // The manifest digests cover every file, omitted ones included.
            byte[] manifest = Release.Json(Release.Manifest(version, package, files, issued));
            // Each Publish overwrites current.json and its signature, so the latest call is the
            // release offered.
            Responses[ReleaseDownload.ManifestBase + "current.json"] = manifest;
            Responses[ReleaseDownload.ManifestBase + "current.sig"] = Release.Sign(manifest);
            Responses["https://downloads.example/releases/" + version + "/TordaRex.zip"] = package;
            return this;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            byte[] body;
            // Unknown addresses answer 404 rather than throwing.
            if (!Responses.TryGetValue(request.RequestUri.ToString(), out body)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }
}
