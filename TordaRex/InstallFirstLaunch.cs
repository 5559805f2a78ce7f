/*
 * Pins the active installed version before running it. LaunchGuard loads release trust, lets
 * VersionActivation recover an active directory, and keeps read handles on every file there while
 * checks run. RuntimeReady runs the pinned executable with --runtime-check. Run pins the
 * directory, confirms it equals the expected one, starts the executable through
 * InstallFirstStartChannel and waits for its acknowledgement before releasing the pins.
 * StationStatus and InstallOutcome are immutable result holders.
 */
namespace TordaRex {
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
internal static class InstallFirstLaunch {
 internal static bool RuntimeReady(string root,string manifestKey,InstallChecks checks,CancellationToken cancel){
  using (new TelroNia.UseLease())
  using (var guard=LaunchGuard.Open(root,manifestKey,checks,cancel))
   return BoundedProcess.Run(Path.Combine(guard.DirectoryPath,"TordaRex.exe"),new[]{"--runtime-check",Path.GetFileName(guard.DirectoryPath)},15000,cancel)==0;
 }
 internal static Task<bool> Run(string root,string directory,string identity,string manifestKey,InstallChecks checks,CancellationToken cancel){
  return Task.Run(delegate () {
   LaunchGuard held=null;
   try {
    using (new TelroNia.UseLease()) {
     held=LaunchGuard.Open(root,manifestKey,checks,cancel);
     if(!String.Equals(Path.GetFullPath(directory),held.DirectoryPath,StringComparison.OrdinalIgnoreCase))throw new IOException("Active version changed before first start");
    }
    cancel.ThrowIfCancellationRequested();
    using(var channel=new InstallFirstStartChannel()){
     // The folder name must parse as a Version or this throws, and the pins stay held until the
     // child acknowledges or Wait gives up.
     using(var child=channel.Start(Path.Combine(directory,"TordaRex.exe"),directory,Version.Parse(Path.GetFileName(directory)),identity))return channel.Wait(child,cancel).GetAwaiter().GetResult();
    }
   } finally { if(held!=null)held.Dispose(); }
  },cancel);
 }
}
public sealed class LaunchGuard:IDisposable {
 public string DirectoryPath { get; private set; }
 private readonly System.Collections.Generic.List<FileStream> held=new System.Collections.Generic.List<FileStream>();
 private LaunchGuard(){}
 public static LaunchGuard Open(string root,string manifestKey,InstallChecks checks,CancellationToken cancel){
  return OpenUsing(root,manifestKey,checks,cancel,DateTime.UtcNow);
 }
 internal static LaunchGuard OpenUsing(string root,string key,IInstallChecks checks,CancellationToken cancel,DateTime now)
 {
  if(checks==null)throw new ArgumentNullException("checks");
  PrivateInstallDirectory.Ensure(root);
  var guard=new LaunchGuard();
  try {
   var trust=ReleaseTrust.Load(root,key,now);
   // The first delegate is true for a version the trust data did not publish or has revoked; the
   // second pins and checks a candidate directory.
   guard.DirectoryPath=VersionActivation.Recover(root,delegate(Version v){return !trust.WasPublished(v)||trust.IsRevoked(v);},delegate(string dir){
    cancel.ThrowIfCancellationRequested();
    PrivateInstallDirectory.Ensure(dir);
    foreach(string file in Directory.GetFileSystemEntries(dir)){
     // Only plain files are accepted; a subdirectory or reparse point throws.
     if((File.GetAttributes(file)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new System.Security.SecurityException("Unexpected launch payload");
     // Opening with FileShare.Read lets others read but not write or delete these files while the
     // guard lives.
     guard.held.Add(new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read));
    }
    return checks.Verify(dir,cancel);
   });
   if(guard.DirectoryPath==null)throw new IOException("TordaRex is not installed");
   cancel.ThrowIfCancellationRequested();
   return guard;
  } catch {
   guard.Dispose();throw;
  }
 }
 /// <summary>
 /// Clearing the list makes a second Dispose harmless.
 /// </summary>
 public void Dispose(){foreach(FileStream stream in held)stream.Dispose();held.Clear();}
}
internal sealed class StationStatus {
 internal readonly StationState State;
 internal readonly string Identity;
 internal StationStatus(StationState state,string identity=null){
  if(!Enum.IsDefined(typeof(StationState),state))throw new ArgumentOutOfRangeException("state");
  // A Ready status must carry a non-blank identity.
  if(state==StationState.Ready&&String.IsNullOrWhiteSpace(identity))throw new ArgumentException("Verified identity required");
  State=state;Identity=identity;
 }
}
internal sealed class InstallOutcome {
 internal readonly string Directory;
 internal readonly InstallOutcomeKind Kind;
 internal InstallOutcome(string directory,InstallOutcomeKind kind){Directory=directory;Kind=kind;}
}
}
