/*
 * Extracts a zip archive embedded as a manifest resource into a fresh directory under the machine
 * setup storage root, runs a PowerShell script from it, records progress receipts, then deletes
 * the extracted tree. Run first checks the operation id, administrator role and a publisher check
 * on its own assembly. It then extracts entries through CheckEntrySize and EntryPath and records a
 * SHA-256 hash per written file, and Cleanup later removes exactly those files and their
 * directories. InstallFirstStartChannel is a one-shot anonymous pipe handshake: the parent calls
 * Start then Wait, and the child calls Parse then Confirm to send the single byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
namespace TordaRex {
 internal static class DeviceSetupHost {
  /// <summary>
  /// Limits are 256 MiB (268435456) per entry and 320 MiB (335544320) for the running total, which
  /// must already include this entry; for example, entries of 200 MiB then 150 MiB fail on the
  /// second, since the total reaches 350 MiB.
  /// </summary>
  internal static void CheckEntrySize(long length,long total){
   if(length<0||length>268435456L||total<length||total>335544320L)throw new System.Security.SecurityException("Setup archive size");
  }
  /// <summary>
  /// Names must be 1–200 characters, use only '/' as separator, have no colon or leading slash, and
  /// consist of segments made only of letters, digits, '_', '.' or '-', never "." or "..".
  /// </summary>
  internal static string EntryPath(string root,string name){
   if(String.IsNullOrWhiteSpace(name)||name.Length>200||name.IndexOf('\\')>=0||name.IndexOf(':')>=0||name.StartsWith("/"))throw new System.Security.SecurityException("Setup archive path");
   foreach(string part in name.Split('/')){if(part.Length==0||part=="."||part==".."||!Regex.IsMatch(part,@"\A[A-Za-z0-9_.-]+\z"))throw new System.Security.SecurityException("Setup archive entry");}
   string result=Path.GetFullPath(Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar)));
   // The trailing separator in the prefix stops a sibling such as "payload2" from matching root
   // "payload", and it also rejects a result equal to root itself.
   if(!result.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new System.Security.SecurityException("Setup archive scope");
   return result;
  }
  /// <summary>
  /// Returns 2 for a bad id or script result 2, 5 when not administrator, 4 when the self-check
  /// fails or the resource is absent, 1 for failure or review, and 0 when ready.
  /// </summary>
  internal static int Run(string operationId,string publisher){
   if(!MachineSetupStorage.ValidId(operationId))return 2;
   if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))return 5;
   string directory=null;var files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
   // Only while the script runs is cleanupSafe false; if anything other than cancellation or
   // timeout escapes the script run, the outer catch leaves the extracted files in place.
   bool cleanupSafe=true;
   bool verified=false;
   try{
    string path=Assembly.GetExecutingAssembly().Location;
    // A nonzero exit within 10 s throws before verified is set, so the outer catch returns 4
    // without writing a receipt.
    if(BoundedProcess.Run(path,new[]{"--verify-signature",path,publisher},10000,CancellationToken.None)!=0)throw new System.Security.SecurityException("Setup publisher");
    verified=true;
    // If the named cancel event does not exist, OpenExisting throws after verified is true, so the
    // catch writes "review" and returns 1. The timer polls the event every 100 ms and cancels the
    // 180-second token; ObjectDisposedException is swallowed because a tick can land after
    // disposal.
    using(EventWaitHandle stop=EventWaitHandle.OpenExisting("Local\\TordaRex-Setup-Cancel-"+operationId))
    using(CancellationTokenSource timeout=new CancellationTokenSource(TimeSpan.FromSeconds(180)))
    using(Timer watch=new Timer(delegate{try {if(stop.WaitOne(0))timeout.Cancel();} catch(ObjectDisposedException){}},null,0,100)){
     using(Stream archive=Assembly.GetExecutingAssembly().GetManifestResourceStream("IXDALIX.Start.DeviceSetup.zip")){
      if(archive==null)return 4;
      MachineSetupStorage.WriteReceipt(operationId,"running");
      // A random folder name lets FileMode.CreateNew below succeed without colliding with earlier
      // runs.
      directory=Path.Combine(MachineSetupStorage.Root,"payload-"+Guid.NewGuid().ToString("N"));
      MachineSetupStorage.EnsureDirectory(directory);
      using(ZipArchive zip=new ZipArchive(archive,ZipArchiveMode.Read)){
       if(zip.Entries.Count==0||zip.Entries.Count>100)throw new System.Security.SecurityException("Setup archive count");
       long total=0;
       foreach(ZipArchiveEntry entry in zip.Entries){
        timeout.Token.ThrowIfCancellationRequested();
        // Sizes are checked against declared lengths before any bytes are written.
        total+=entry.Length;CheckEntrySize(entry.Length,total);string target=EntryPath(directory,entry.FullName);
        // Duplicates are matched case-insensitively, so "A.ps1" and "a.ps1" collide.
        MachineSetupStorage.EnsureDirectory(Path.GetDirectoryName(target));if(files.ContainsKey(target))throw new System.Security.SecurityException("Duplicate setup entry");
        using(Stream input=entry.Open())using(FileStream output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
         byte[] buffer=new byte[65536];long written=0;int read;
         // Actual inflated bytes are counted against the declared length, so an entry cannot write
         // more than it declared, and cancellation is checked per 64 KB block.
         while((read=input.Read(buffer,0,buffer.Length))>0){timeout.Token.ThrowIfCancellationRequested();written+=read;if(written>entry.Length)throw new System.Security.SecurityException("Setup entry expanded");output.Write(buffer,0,read);}
         output.Flush(true);
        }
        MachineSetupStorage.ProtectFile(target);
        // Each path maps to its lowercase hex SHA-256, and Cleanup hands this map to
        // RemoveVerifiedPaths.
        using(FileStream stored=File.OpenRead(target))using(SHA256 hash=SHA256.Create())files.Add(target,BitConverter.ToString(hash.ComputeHash(stored)).Replace("-","").ToLowerInvariant());
       }
      }
     // These variables are set in this process's environment before the script launches, so PATH
     // holds only the system, Windows and PowerShell folders.
     string system=Environment.GetFolderPath(Environment.SpecialFolder.System);string powershell=Path.Combine(system,@"WindowsPowerShell\v1.0\powershell.exe");
     Environment.SetEnvironmentVariable("PSModulePath",Path.Combine(Path.GetDirectoryName(powershell),"Modules"));
     Environment.SetEnvironmentVariable("PATH",system+";"+Environment.GetFolderPath(Environment.SpecialFolder.Windows)+";"+Path.GetDirectoryName(powershell));
     Environment.SetEnvironmentVariable("ProgramData",Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
     Environment.SetEnvironmentVariable("ProgramFiles",Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
     Environment.SetEnvironmentVariable("SystemRoot",Environment.GetFolderPath(Environment.SpecialFolder.Windows));
     Environment.SetEnvironmentVariable("WINDIR",Environment.GetFolderPath(Environment.SpecialFolder.Windows));
     cleanupSafe=false;
     int result;
     try {
      // The token carries both the 180-second limit and the cancel event.
      result=BoundedProcess.RunDeviceSetup(powershell,new[]{"-NoProfile","-NonInteractive","-STA","-ExecutionPolicy","RemoteSigned","-File",Path.Combine(directory,"Install-IXDALIX-Machine.ps1"),"-DeviceConfigurationOnly"},timeout.Token);
      cleanupSafe=true;
     } catch (OperationCanceledException) {
      cleanupSafe=true;
      throw;
     } catch (TimeoutException) {
      cleanupSafe=true;
      throw;
     }
     Cleanup(directory,files);
     // Cleanup runs first, and clearing directory stops the catch from cleaning again; a result of
     // 0 or 2 is recorded as "pending", any other result as "review".
     directory=null;MachineSetupStorage.WriteReceipt(operationId,result==0||result==2?"pending":"review");
     if(result==2)return 2;
     if(result!=0)return 1;
     // Even a zero exit ends as "review" unless the station inspection reports Ready.
     if(MachineInstallStation.InspectProtected(operationId).State!=StationState.Ready){MachineSetupStorage.WriteReceipt(operationId,"review");return 1;}
     MachineSetupStorage.WriteReceipt(operationId,"ready");return 0;
     }
    }
   }catch{if(!verified)return 4;try{if(cleanupSafe&&directory!=null)Cleanup(directory,files);}catch{}try{MachineSetupStorage.WriteReceipt(operationId,"review");}catch{}return 1;}
  }
  /// <summary>
  /// Directories are collected between each file and the payload directory and deleted longest path
  /// first. For example, payload\a\b\x.ps1 yields a\b, then a, then payload. Non-recursive Delete
  /// throws if anything unlisted remains.
  /// </summary>
  private static void Cleanup(string directory,IDictionary<string,string> files){
   string scope=Path.GetFullPath(MachineSetupStorage.Root)+Path.DirectorySeparatorChar;
   if(!Path.GetFullPath(directory).StartsWith(scope,StringComparison.OrdinalIgnoreCase))throw new System.Security.SecurityException("Setup cleanup scope");
   foreach(KeyValuePair<string,string> item in files)if(!Path.GetFullPath(item.Key).StartsWith(Path.GetFullPath(directory)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new System.Security.SecurityException("Setup cleanup file scope");
   OwnedProgramRemoval.RemoveVerifiedPaths(files,CancellationToken.None,null);
   var parents=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // Reaching null means the file is not under directory by exact string, which throws before
   // anything is deleted.
   foreach(string path in files.Keys){string parent=Path.GetDirectoryName(path);while(!String.Equals(parent,directory,StringComparison.OrdinalIgnoreCase)){if(parent==null)throw new System.Security.SecurityException("Setup cleanup ancestor");parents.Add(parent);parent=Path.GetDirectoryName(parent);}}
   var ordered=new List<string>(parents);ordered.Sort(delegate(string a,string b){return b.Length.CompareTo(a.Length);});ordered.Add(directory);
   foreach(string tree in ordered){MachineSetupStorage.NoLinks(tree);Directory.Delete(tree,false);}
  }
 }
 /// <summary>
 /// The parent holds the inbound end; its inheritable client handle travels to the child as a
 /// decimal string argument.
 /// </summary>
 internal sealed class InstallFirstStartChannel:IDisposable{
  private readonly AnonymousPipeServerStream pipe=new AnonymousPipeServerStream(PipeDirection.In,HandleInheritability.Inheritable);bool started;
  internal sealed class Request{internal string Handle;internal Version Version;internal string Identity;}
  /// <summary>
  /// With no arguments it returns true and a null request, meaning a normal launch. Otherwise it
  /// needs exactly four arguments: a nonzero digits-only handle within long, a version that
  /// round-trips exactly with at least three parts ("1.2.3" passes, "1.2" and "01.2.3" fail), and
  /// 64 lowercase hex characters.
  /// </summary>
  internal static bool Parse(string[] args,out Request request){request=null;if(args.Length==0)return true;ulong handle;Version version;
   if(args.Length!=4||args[0]!="--install-first-start"||!UInt64.TryParse(args[1],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out handle)||handle==0||handle>long.MaxValue||!Version.TryParse(args[2],out version)||version.Build<0||version.ToString()!=args[2]||!Regex.IsMatch(args[3],@"\A[0-9a-f]{64}\z"))return false;
   request=new Request{Handle=args[1],Version=version,Identity=args[3]};return true;}
  internal System.Diagnostics.Process Start(string executable,string directory,Version version,string identity){
   if(started)throw new InvalidOperationException("First-start channel is single-use");
   string handle=pipe.GetClientHandleAsString();Request request;
   // Running its own arguments through Parse ensures the child will accept them.
   if(version==null||!Parse(new[]{"--install-first-start",handle,version.ToString(),identity},out request))throw new ArgumentException("Invalid first-start request");
   started=true;
   var child=new System.Diagnostics.Process(){StartInfo=new System.Diagnostics.ProcessStartInfo(){FileName=executable,WorkingDirectory=directory,Arguments="--install-first-start "+handle+" "+version+" "+identity,UseShellExecute=false}};
   // Dropping the parent's client handle lets the read end see end-of-stream once the child closes
   // its copy.
   try{if(!child.Start())throw new IOException("First launch failed");pipe.DisposeLocalCopyOfClientHandle();return child;}
   catch{child.Dispose();throw;}
  }
  /// <summary>
  /// Reading Exception marks a faulted read as observed.
  /// </summary>
  private static void Observe(System.Threading.Tasks.Task<int> task){task.ContinueWith(delegate(System.Threading.Tasks.Task<int> t){AggregateException ignored=t.Exception;},System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);}
  /// <summary>
  /// Polls every 25 ms and returns false if the child exits or time runs out first; a read of -1 at
  /// end-of-stream also gives false. The finally disposes the pipe, which ends any pending read.
  /// </summary>
  internal async System.Threading.Tasks.Task<bool> Wait(System.Diagnostics.Process child,CancellationToken cancel,int milliseconds=120000){
   if(!started||child==null)throw new InvalidOperationException("No first-start child");
   if(milliseconds<1||milliseconds>120000)throw new ArgumentOutOfRangeException("milliseconds");
   var read=System.Threading.Tasks.Task.Run(()=>pipe.ReadByte());Observe(read);var timer=System.Diagnostics.Stopwatch.StartNew();
   try {
    while(!read.IsCompleted){
     cancel.ThrowIfCancellationRequested();
     if(child.HasExited||timer.ElapsedMilliseconds>=milliseconds)return false;
     await System.Threading.Tasks.Task.Delay(25,cancel);
    }
    cancel.ThrowIfCancellationRequested();
    return (await read)==1;
   } finally { pipe.Dispose(); }
  }
  /// <summary>
  /// The handle is opened and disposed even when version or identity mismatch, in which case
  /// nothing is written.
  /// </summary>
  internal static bool Confirm(Request request,Version active,string authenticatedIdentity){
   if(request==null)return false;using(var ack=new AnonymousPipeClientStream(PipeDirection.Out,request.Handle)){
    if(request.Version!=active||request.Identity!=authenticatedIdentity)return false;
    try{ack.WriteByte(1);ack.Flush();return true;}catch(IOException){return false;}
   }
  }
  public void Dispose(){pipe.Dispose();}
 }
}
