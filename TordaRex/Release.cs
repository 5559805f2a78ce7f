/*
 * Downloads a signed release manifest and then the package it names, checking each against signed
 * data before handing it on. ReleaseDownload.Fetch reads the manifest JSON and its signature,
 * capped at 16 KiB and 1 KiB, and has ReleaseManifest.Verify check them against the pinned key.
 * PackageDownload.Fetch takes that manifest and streams the package into a private cache
 * directory, then verifies it. Both build their handler with Transport, and each bounds its work
 * with a linked cancellation deadline.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
namespace TordaRex {
public static class ReleaseDownload {
 internal const string ManifestBase="https://updates.vendor.example/releases/";
 /// <summary>
 /// Setting ServicePointManager.SecurityProtocol affects the whole process. Because redirects are
 /// off, a 3xx arrives as a non-OK status and is rejected. Because decompression is off,
 /// Content-Length counts the bytes actually read.
 /// </summary>
 internal static HttpClientHandler Transport() { ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; return new HttpClientHandler { AllowAutoRedirect=false, UseCookies=false, UseDefaultCredentials=false, AutomaticDecompression=DecompressionMethods.None }; }
 public static async Task<ReleaseManifest> Fetch(string pinnedPublicKey,CancellationToken cancel) {
  // HttpClient is built with disposeHandler false, so the handler is disposed here after
  // FetchUsing finishes.
  using(var t=Transport()) return await FetchUsing(pinnedPublicKey,t,cancel);
 }
 internal static async Task<ReleaseManifest> FetchUsing(string pinnedPublicKey,HttpMessageHandler handler,CancellationToken cancel) {
  if(string.IsNullOrWhiteSpace(pinnedPublicKey)) throw new ArgumentException("Pinned publisher key required");
  using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancel)) using(var client=new HttpClient(handler,false)) {
   // The client timeout is infinite, so the linked 30-second deadline or the caller's token alone
   // limits both reads and verification together.
   deadline.CancelAfter(TimeSpan.FromSeconds(30)); client.Timeout=Timeout.InfiniteTimeSpan;
   byte[] json=await Read(client,ManifestBase+"current.json",16*1024,deadline.Token);
   byte[] sig=await Read(client,ManifestBase+"current.sig",1024,deadline.Token);
   deadline.Token.ThrowIfCancellationRequested();
   var m=ReleaseManifest.Verify(json,sig,pinnedPublicKey,DateTime.UtcNow);
   deadline.Token.ThrowIfCancellationRequested();
   return m;
  }
 }
 /// <summary>
 /// Example: with a limit of 1024, a declared length of 2000 is refused before the body is read.
 /// With no declared length, chunks of 1000 then 100 bytes throw because 1100 would exceed the
 /// limit, before the second chunk is written.
 /// </summary>
 static async Task<byte[]> Read(HttpClient client,string url,int limit,CancellationToken cancel) {
  cancel.ThrowIfCancellationRequested();
  using(var r=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,cancel)) {
   if(r.StatusCode!=HttpStatusCode.OK || r.Content.Headers.ContentEncoding.Count!=0) throw new SecurityException("Unexpected release response");
   long? declared=r.Content.Headers.ContentLength;
   if(declared.HasValue && (declared.Value<=0 || declared.Value>limit)) throw new SecurityException("Invalid release response length");
   using(var s=await r.Content.ReadAsStreamAsync()) using(var ms=new MemoryStream()) {
    var b=new byte[4096]; int n;
    while((n=await s.ReadAsync(b,0,b.Length,cancel))!=0) { if(ms.Length+n>limit) throw new SecurityException("Release response too large"); ms.Write(b,0,n); }
    // An empty body, or one shorter or longer than the declared length, is refused.
    cancel.ThrowIfCancellationRequested(); if(ms.Length==0 || (declared.HasValue && ms.Length!=declared.Value)) throw new SecurityException("Incomplete release response"); return ms.ToArray();
   }
  }
 }
}
public static class PackageDownload {
 public static async Task<string> Fetch(ReleaseManifest release,string privateCache,CancellationToken cancel) {
  using(var t=ReleaseDownload.Transport()) return await FetchUsing(release,privateCache,t,cancel);
 }
 internal static async Task<string> FetchUsing(ReleaseManifest release,string privateCache,HttpMessageHandler handler,CancellationToken cancel) {
  if(release==null) throw new ArgumentNullException("release");
  string root=Path.GetFullPath(privateCache); var leaf=new DirectoryInfo(root);
  // This walks from the cache directory up to the filesystem root and refuses any existing
  // ancestor that is a reparse point.
  for(; leaf!=null; leaf=leaf.Parent) if(leaf.Exists && (leaf.Attributes & FileAttributes.ReparsePoint)!=0) throw new SecurityException("Linked cache directory");
  if(!Directory.Exists(root)) throw new DirectoryNotFoundException("Private cache required");
  // The name is unique for each call, and CreateNew throws rather than reuse an existing file.
  string dest=Path.Combine(root,"download-"+Guid.NewGuid().ToString("N")+".zip"); bool locked=false, ready=false;
  using(var limit=CancellationTokenSource.CreateLinkedTokenSource(cancel)) using(var c=new HttpClient(handler,false)) {
   limit.CancelAfter(TimeSpan.FromSeconds(60)); c.Timeout=Timeout.InfiniteTimeSpan;
   try {
    limit.Token.ThrowIfCancellationRequested(); if(DateTime.UtcNow>=release.ExpiresUtc) throw new SecurityException("Expired release manifest");
    using(var r=await c.GetAsync(release.PackageUri,HttpCompletionOption.ResponseHeadersRead,limit.Token)) {
     if(r.StatusCode!=HttpStatusCode.OK || r.Content.Headers.ContentEncoding.Count!=0) throw new SecurityException("Unexpected package response");
     // A missing Content-Length is allowed here; the loop below then enforces the signed size.
     if(r.Content.Headers.ContentLength!=null && r.Content.Headers.ContentLength.Value!=release.PackageBytes) throw new SecurityException("Unexpected response length");
     using(var input=await r.Content.ReadAsStreamAsync())
     using(var f=new FileStream(dest,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,65536,true)) {
      // locked is set only once this call has created the file, so the finally block never deletes
      // someone else's file.
      locked=true; long total=0; var buffer=new byte[65536]; int n;
      while((n=await input.ReadAsync(buffer,0,buffer.Length,limit.Token))!=0) { total+=n; if(total>release.PackageBytes) throw new SecurityException("Download exceeded signed size"); await f.WriteAsync(buffer,0,n,limit.Token); }
      // The stream is flushed and rewound so that VerifyPackage hashes the whole file while
      // FileShare.None still keeps other handles out.
      limit.Token.ThrowIfCancellationRequested(); await f.FlushAsync(limit.Token); f.Position=0; release.VerifyPackage(f,DateTime.UtcNow);
      limit.Token.ThrowIfCancellationRequested();
     }
    }
    // ready is set only after verification, so any exception or cancellation deletes the partial
    // file, and the caller owns the returned path.
    ready=true; return dest;
   } finally { if(locked && !ready) File.Delete(dest); }
  }
 }
}
}
