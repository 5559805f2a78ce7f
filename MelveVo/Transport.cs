/*
 * Sends JSON requests to an installer portal as hand-written HTTP/1.1 over TLS 1.2, and checks
 * each reply strictly. ConfigureInternetAllowed sets the shared endpoint that Post connects to.
 * That endpoint stays the LAN address unless internet use is allowed and a LAN handshake probe
 * fails. In that case PublicDns resolves a public IPv4 address through the Windows DNS API. Post
 * buffers the whole response and passes it to Decode, which accepts only a 200 reply with one JSON
 * content type and an exact Content-Length.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Runtime.InteropServices;
namespace MelveVo
{
 /// <summary>
 /// Decode throws this for an HTTP 429 reply, so callers can tell a busy service apart from other
 /// IOException failures.
 /// </summary>
 public sealed class TransportBusyException : IOException { public TransportBusyException() : base("Service temporarily busy") { } }
 public static class HelloAvailability
 {
  [DllImport("webauthn.dll")]
  static extern int WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(out bool available);
  public static bool IsAvailable()
  {
   // Returns true only when the call returns 0 and reports availability; a missing DLL or export
   // yields false instead of throwing.
   try { bool a; return WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(out a) == 0 && a; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; }
  }
 }
 public static class Transport
 {
  /// <summary>
  /// Read once at type initialization, falling back to the built-in address when the variable is
  /// unset.
  /// </summary>
  static readonly string Lan = Environment.GetEnvironmentVariable("IXDALIX_PORTAL_ADDRESS") ?? "192.168.0.167";
  /// <summary>
  /// Shared across callers without locking; Post reads it on every call.
  /// </summary>
  static string endpoint = Lan;
  public static void ConfigureInternetAllowed(bool allowed)
  {
   // Reset first, so a disallowed call or a successful LAN probe leaves the LAN address in place.
   endpoint = Lan;
   if (!allowed) return;
   try {
    // The timer closes the socket after 3.5 s, bounding the whole probe; disposing the timer
    // cancels it once the probe finishes.
    using(TcpClient tcp=new TcpClient()) using(var t=new System.Threading.Timer(_=>tcp.Close(),null,3500,-1)) {
     if(!tcp.ConnectAsync(Lan,443).Wait(1500)) throw new IOException("LAN unavailable");
     using(SslStream tls=new SslStream(tcp.GetStream(),false)) {tls.ReadTimeout=1500;tls.WriteTimeout=1500;tls.AuthenticateAsClient("portal.example",null,System.Security.Authentication.SslProtocols.Tls12,true);}
    }
   } catch (IOException) { endpoint=null; } catch (SocketException) { endpoint=null; } catch (System.Security.Authentication.AuthenticationException) { endpoint=null; } catch (AggregateException) { endpoint=null; } catch (ObjectDisposedException) { endpoint=null; }
   // Any probe failure falls back to DNS, which blocks for up to about 4 s and throws IOException
   // if no public address is found.
   if(endpoint==null) endpoint=ZenmeNex.PublicDns.Resolve().GetAwaiter().GetResult();
  }
  public static string Post(string path,string json)
  {
   // Only these six paths are accepted, so no other text reaches the request line.
   if(path!="/installer/begin" && path!="/installer/approve" && path!="/installer/receipt" && path!="/installer/renew" && path!="/installer/certificate" && path!="/installer/user-certificate") throw new ArgumentException("path");
   // The throwing encoder rejects invalid UTF-16 such as lone surrogates; the body must be 1 to
   // 12288 bytes.
   byte[] body=new UTF8Encoding(false,true).GetBytes(json); if(body.Length==0 || body.Length>12288) throw new ArgumentException("body");
   // Overall 10 s deadline: closing the client makes a pending connect or read fail.
   using(TcpClient tcp=new TcpClient()) using(var t=new System.Threading.Timer(_=>tcp.Close(),null,10000,-1)) {
    if(!tcp.ConnectAsync(endpoint,443).Wait(2500)) throw new IOException("Connection timeout");
    using(SslStream tls=new SslStream(tcp.GetStream(),false)) {
     tls.ReadTimeout=5000;tls.WriteTimeout=5000;tls.AuthenticateAsClient("portal.example",null,System.Security.Authentication.SslProtocols.Tls12,true);
     // Connection: close lets the read loop below end at EOF, when Read returns 0.
     string h="POST "+path+" HTTP/1.1\r\nHost: portal.example\r\nOrigin: https://portal.example\r\nContent-Type: application/json\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\n\r\n";
     byte[] head=Encoding.ASCII.GetBytes(h); tls.Write(head,0,head.Length);tls.Write(body,0,body.Length);
     using(MemoryStream response=new MemoryStream()) {
      byte[] buf=new byte[4096]; int n;
      // Stops as soon as the total would pass 65536 bytes, for example 65000 bytes already
      // buffered plus a 4096-byte read.
      while((n=tls.Read(buf,0,buf.Length))!=0) { if(response.Length+n>65536) throw new IOException("Response too large"); response.Write(buf,0,n); }
      return Decode(response.ToArray());
     }
    }
   }
  }
  public static string Decode(byte[] response)
  {
   if(response==null || response.Length>65536) throw new IOException("Response size");
   // Finds the first CRLFCRLF that starts within the first 8192 bytes; split indexes its first CR,
   // so the body starts at split+4.
   int split=-1; for(int i=0;i+3<response.Length && i<8192;i++) if(response[i]==13 && response[i+1]==10 && response[i+2]==13 && response[i+3]==10) { split=i; break; }
   if(split<0) throw new IOException("Response headers");
   string[] lines=Encoding.ASCII.GetString(response,0,split).Split(new string[]{"\r\n"},StringSplitOptions.None);
   if(lines[0].StartsWith("HTTP/1.1 429 ") || lines[0].StartsWith("HTTP/1.0 429 ")) throw new TransportBusyException();
   // Any status other than 200 or 429, including redirects, is rejected.
   if(!lines[0].StartsWith("HTTP/1.1 200 ") && !lines[0].StartsWith("HTTP/1.0 200 ")) throw new IOException("Installation response needs verification");
   int length=-1; bool json=false;
   for(int i=1;i<lines.Length;i++) { int colon=lines[i].IndexOf(':'); if(colon<=0) throw new IOException("Header format"); string name=lines[i].Substring(0,colon), value=lines[i].Substring(colon+1).Trim();
     if(name.Equals("Transfer-Encoding",StringComparison.OrdinalIgnoreCase) || name.Equals("Content-Encoding",StringComparison.OrdinalIgnoreCase)) throw new IOException("Encoding rejected");
     // Rejects a second Content-Length, a non-number, or a value of zero or less.
     if(name.Equals("Content-Length",StringComparison.OrdinalIgnoreCase)) { int parsed; if(length!=-1 || !int.TryParse(value,out parsed) || parsed<=0) throw new IOException("Length rejected"); length=parsed; }
     // Requires an exact match, so a value with parameters such as a charset fails, as does a
     // repeated header.
     if(name.Equals("Content-Type",StringComparison.OrdinalIgnoreCase)) { if(json || value!="application/json") throw new IOException("Content type rejected"); json=true; }
   }
   // The body must be exactly the declared length: with split 100 and 250 bytes in total,
   // Content-Length must be 146.
   if(!json || length!=response.Length-split-4) throw new IOException("Truncated or ambiguous response");
   return new UTF8Encoding(false,true).GetString(response,split+4,length);
  }
 }
}
namespace ZenmeNex {
 static class PublicDns
 {
  [StructLayout(LayoutKind.Sequential)] struct Record { internal IntPtr Next; internal IntPtr Name; internal ushort Type; internal ushort DataLength; internal uint Flags; internal uint Ttl; internal uint Reserved; internal uint Address; }
  [DllImport("dnsapi.dll",CharSet=CharSet.Unicode,SetLastError=false)] static extern int DnsQuery_W(string name,ushort type,uint options,IntPtr extra,out IntPtr records,IntPtr reserved);
  [DllImport("dnsapi.dll",CharSet=CharSet.Unicode,SetLastError=false)] static extern void DnsRecordListFree(IntPtr records,int freeType);
  internal static bool IsPublicIpv4(System.Net.IPAddress address) {
   if(address==null || address.AddressFamily!=AddressFamily.InterNetwork) return false;
   byte[] b=address.GetAddressBytes();
   // Rejects the unspecified, private, loopback, shared, link-local, benchmarking, documentation,
   // multicast and reserved IPv4 ranges.
   return !(b[0]==0 || b[0]==10 || b[0]==127 || b[0]>=224 || (b[0]==100 && b[1]>=64 && b[1]<=127) || (b[0]==169 && b[1]==254) || (b[0]==172 && b[1]>=16 && b[1]<=31) || (b[0]==192 && b[1]==168) || (b[0]==198 && (b[1]==18||b[1]==19)) || (b[0]==192 && b[1]==0 && b[2]==0) || (b[0]==192 && b[1]==0 && b[2]==2) || (b[0]==198 && b[1]==51 && b[2]==100) || (b[0]==203 && b[1]==0 && b[2]==113));
  }
  internal static string SelectRecord(IntPtr records) {
   int count=0;
   for(IntPtr next=records;next!=IntPtr.Zero;) {
    // Caps the linked-list walk at 256 records, so a cyclic or huge list cannot loop forever.
    if(++count>256) throw new IOException("DNS record limit");
    Record record=(Record)Marshal.PtrToStructure(next,typeof(Record));
    // Type 1 with 4 data bytes is an A record; GetBytes returns the stored bytes in memory order,
    // and the first public address wins.
    if(record.Type==1 && record.DataLength==4) { var address=new System.Net.IPAddress(BitConverter.GetBytes(record.Address)); if(IsPublicIpv4(address)) return address.ToString(); }
    next=record.Next;
   }
   throw new IOException("Public IXDALIX IPv4 address unavailable");
  }
  static string Query()
  {
   IntPtr records=IntPtr.Zero;
   // The finally frees the record list even when SelectRecord throws.
   try {
    int status=DnsQuery_W("portal.example",1,328u,IntPtr.Zero,out records,IntPtr.Zero);
    if(status!=0) throw new IOException("IXDALIX DNS query failed");
    return SelectRecord(records);
   } finally { if(records!=IntPtr.Zero) DnsRecordListFree(records,1); }
  }
  internal static async System.Threading.Tasks.Task<string> Resolve()
  {
   var query=System.Threading.Tasks.Task.Run(()=>Query());
   var completed=await System.Threading.Tasks.Task.WhenAny(query,System.Threading.Tasks.Task.Delay(4000)).ConfigureAwait(false);
   // After the 4 s deadline the query keeps running; Observe awaits it so that a later fault is
   // swallowed rather than left unobserved.
   if(completed!=query) { Observe(query); throw new IOException("IXDALIX DNS deadline"); }
   return await query.ConfigureAwait(false);
  }
  static async void Observe(System.Threading.Tasks.Task<string> query) { try { await query.ConfigureAwait(false); } catch { } }
 }
}
