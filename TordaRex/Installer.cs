/*
 * Runs the installer executable: Main either handles one of several single-purpose command-line
 * modes and returns an exit code, or shows the install or uninstall window. InstallWorkflow drives
 * one installation through a fixed order: prepare a version directory, record progress, inspect
 * and possibly configure the device station, perform a first start, verify it, retire the old
 * shortcut, clean up and mark completion. Each phase is written to a small JSON record under the
 * installation root before the step that may be interrupted, and a later run reads that record
 * back. A lock file held for the whole run keeps two runs from overlapping on the same root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TordaRex
{
    #region Self-healing installation workflow
    /// <summary>
    /// Owns the resumable install sequence; every external step is supplied as a delegate or
    /// through the station interface, and the class only orders the steps and checks their results.
    /// </summary>
    internal sealed class InstallWorkflow
    {
        /// <summary>
        /// Normalized once here so the prepared directory can be compared against it textually.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Must return the directory root\versions\&lt;version&gt;, which Run validates strictly.
        /// </summary>
        private readonly Func<CancellationToken,Task<string>> prepare;
        private readonly IInstallStation station;
        /// <summary>
        /// Receives the version directory and the device identity; false means the first start has
        /// not happened yet.
        /// </summary>
        private readonly Func<string,string,CancellationToken,Task<bool>> firstStart;
        private readonly Action<string,CancellationToken> cleanup;
        /// <summary>
        /// Optional; when null the shortcut step is skipped.
        /// </summary>
        private readonly Func<CancellationToken,Task> retireLegacyShortcut;
        /// <summary>
        /// 0 when idle and 1 while Run executes, switched with Interlocked so a second concurrent
        /// call on this instance fails instead of waiting.
        /// </summary>
        private int running;
        internal InstallWorkflow(string root,Func<CancellationToken,Task<string>> prepare,IInstallStation station,Func<string,string,CancellationToken,Task<bool>> firstStart,Action<string,CancellationToken> cleanup,Func<CancellationToken,Task> retireLegacyShortcut=null)
        {
            // Root is not checked here, but Path.GetFullPath below rejects null.
            if(prepare==null||station==null||firstStart==null||cleanup==null) throw new ArgumentNullException();
            this.root=Path.GetFullPath(root);this.prepare=prepare;this.station=station;this.firstStart=firstStart;this.cleanup=cleanup;this.retireLegacyShortcut=retireLegacyShortcut;
        }
        internal async Task<InstallOutcome> Run(CancellationToken cancel)
        {
            // The finally block resets this flag, including when Run throws.
            if(Interlocked.Exchange(ref running,1)!=0) throw new InvalidOperationException("Installation already running");
            FileStream guard=null;
            try
            {
                cancel.ThrowIfCancellationRequested();PrivateInstallDirectory.Ensure(root);
                var lockPath=Path.Combine(root,"install-workflow.lock");
                // A directory or reparse point at the lock path is refused before anything is
                // opened through it.
                if(Directory.Exists(lockPath)||(File.Exists(lockPath)&&(File.GetAttributes(lockPath)&FileAttributes.ReparsePoint)!=0)) throw new SecurityException("Invalid workflow lock");
                // FileShare.None makes another process's attempt to open the same lock fail while
                // this handle is held.
                guard=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
                var dir=await prepare(cancel).ConfigureAwait(false);cancel.ThrowIfCancellationRequested();
                // Example with root C:\R: "C:\R\versions\2.1.0" passes; "2.1" fails because Build
                // is -1; "2.01.0" parses as 2.1.0 but the rebuilt path ends in "2.1.0", so it is
                // refused.
                if(string.IsNullOrWhiteSpace(dir)||!Version.TryParse(Path.GetFileName(dir),out var version)||version.Build<0||!string.Equals(Path.GetFullPath(dir),Path.Combine(root,"versions",version.ToString()),StringComparison.OrdinalIgnoreCase)) throw new SecurityException("Prepared version outside installation");
                // An equal or newer version is accepted; an existing record keeps its OperationId
                // and Phase across runs.
                var record=InstallWorkflowRecord.Read(root);if(record!=null&&record.Version>version) throw new SecurityException("Workflow downgrade");
                if(record==null) record=new InstallWorkflowRecord{Version=version,OperationId=Guid.NewGuid().ToString("N"),Phase="prepared"};
                // Saved before inspecting so the operation id passed to the station is already on
                // disk.
                record.Version=version;record.Save(root,cancel);
                var first=await station.Inspect(record.OperationId,cancel).ConfigureAwait(false);cancel.ThrowIfCancellationRequested();if(first==null) throw new IOException("Missing device inspection");
                if(first.State==StationState.NeedsSetup||first.State==StationState.AdministratorRequired)
                {
                    // NeedsSetup after configuration was already submitted or later means the
                    // earlier request's fate is unknown, so the run stops for reconciliation
                    // instead of configuring twice.
                    if(first.State==StationState.NeedsSetup&&record.Phase!="prepared"&&record.Phase!="administrator-required") return new InstallOutcome(dir,InstallOutcomeKind.ReconciliationRequired);
                    // Recorded before calling Configure so an interrupted submission is visible to
                    // the next run.
                    record.Phase="configuration-submitted";record.Save(root,cancel);
                    var configured=await station.Configure(record.OperationId,cancel).ConfigureAwait(false);cancel.ThrowIfCancellationRequested();if(configured==null) throw new IOException("Missing configuration reply");
                    first=configured;
                    if(configured.State==StationState.Ready)
                    {
                        // A Ready reply is trusted only if a fresh inspection also reports Ready
                        // with the same identity.
                        var expectedIdentity=configured.Identity;
                        var verified=await station.Inspect(record.OperationId,cancel).ConfigureAwait(false);cancel.ThrowIfCancellationRequested();
                        if(verified==null||verified.State!=StationState.Ready||verified.Identity!=expectedIdentity) return new InstallOutcome(dir,InstallOutcomeKind.ReconciliationRequired);
                        first=verified;
                    }
                }
                // first now holds the newest verified state, from the initial inspection or from
                // configuration.
                switch(first.State)
                {
                    case StationState.AdministratorRequired:record.Phase="administrator-required";record.Save(root,cancel);return new InstallOutcome(dir,InstallOutcomeKind.AdministratorRequired);
                    case StationState.PendingApproval:record.Phase="pending-approval";record.Save(root,cancel);return new InstallOutcome(dir,InstallOutcomeKind.PendingApproval);
                    // The phase is deliberately not saved here, so the next run resumes from the
                    // previous phase.
                    case StationState.Unavailable:return new InstallOutcome(dir,InstallOutcomeKind.ConfigurationUnavailable);
                    case StationState.Ready:break;
                    default:return new InstallOutcome(dir,InstallOutcomeKind.ReconciliationRequired);
                }
                // Saved before starting so a crash during first start is recorded.
                record.Phase="first-start-required";record.Save(root,cancel);
                var deviceIdentity=first.Identity;
                var started=await firstStart(dir,deviceIdentity,cancel).ConfigureAwait(false);cancel.ThrowIfCancellationRequested();
                // The phase stays first-start-required, so a later run retries the first start.
                if(!started) return new InstallOutcome(dir,InstallOutcomeKind.FirstStartRequired);
                var verifiedPostStart=await station.InspectAfterFirstStart(record.OperationId,cancel).ConfigureAwait(false);cancel.ThrowIfCancellationRequested();
                // The identity must equal the one handed to firstStart, not merely any Ready
                // device.
                if(verifiedPostStart==null||verifiedPostStart.State!=StationState.Ready||verifiedPostStart.Identity!=deviceIdentity) return new InstallOutcome(dir,InstallOutcomeKind.ReconciliationRequired);
                if(retireLegacyShortcut!=null) await retireLegacyShortcut(cancel).ConfigureAwait(false);
                // If cleanup throws, the record remains at first-start-required rather than
                // complete.
                cancel.ThrowIfCancellationRequested();cleanup(dir,cancel);cancel.ThrowIfCancellationRequested();
                record.Phase="complete";record.Save(root,cancel);return new InstallOutcome(dir,InstallOutcomeKind.Completed);
            }
            finally{if(guard!=null)guard.Dispose();Interlocked.Exchange(ref running,0);}
        }
    }
    /// <summary>
    /// Persisted progress of a single installation: the version, an operation id reused across runs
    /// and the current phase name.
    /// </summary>
    internal sealed class InstallWorkflowRecord
    {
        internal Version Version;internal string OperationId;internal string Phase;
        /// <summary>
        /// Read rejects any phase not in this list; Save writes Phase without checking it.
        /// </summary>
        static readonly string[] Phases={"prepared","configuration-submitted","administrator-required","pending-approval","first-start-required","complete"};
        /// <summary>
        /// Re-creates the root and refuses a directory or reparse point at the record path on every
        /// call.
        /// </summary>
        static string At(string root){PrivateInstallDirectory.Ensure(root);var p=Path.Combine(root,"install-workflow.json");if(Directory.Exists(p)||(File.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)) throw new SecurityException("Invalid workflow record path");return p;}
        internal static InstallWorkflowRecord Read(string root)
        {
            var p=At(root);if(!File.Exists(p)) return null;
            using(var stream=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // Caps the file at 4096 bytes before any parsing.
                if(stream.Length>4096) throw new SecurityException("Workflow record too large");
                // Throws on invalid UTF-8 instead of substituting characters; byte-order-mark
                // detection is off.
                using(var reader=new StreamReader(stream,new UTF8Encoding(false,true),false))
                {
                    var v=new JavaScriptSerializer{MaxJsonLength=4096,RecursionLimit=4}.DeserializeObject(reader.ReadToEnd()) as Dictionary<string,object>;
                    Version version;Guid operation;
                    // Needs exactly the four keys. The version must round-trip: "1.2.3" passes,
                    // "1.02.3" fails the ToString comparison, "1.2" fails Build<0. The operation
                    // id must be 32 hex digits without dashes and not all zeros.
                    if(v==null||v.Count!=4||!v.ContainsKey("format")||!object.Equals(v["format"],"tordarex-install-workflow/1")||!v.ContainsKey("version")||!Version.TryParse(v["version"] as string,out version)||version.Build<0||version.ToString()!=v["version"] as string||!v.ContainsKey("operationId")||!Guid.TryParseExact(v["operationId"] as string,"N",out operation)||operation==Guid.Empty||!v.ContainsKey("phase")||Array.IndexOf(Phases,v["phase"] as string)<0) throw new SecurityException("Invalid workflow record");
                    return new InstallWorkflowRecord{Version=version,OperationId=operation.ToString("N"),Phase=(string)v["phase"]};
                }
            }
        }
        internal void Save(string root,CancellationToken cancel)
        {
            // A uniquely named temporary file next to the record, so a partial write never touches
            // the real file.
            var p=At(root);var temp=p+"." + Guid.NewGuid().ToString("N") + ".tmp";var created=false;
            try
            {
                cancel.ThrowIfCancellationRequested();
                var bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"format","tordarex-install-workflow/1"},{"version",Version.ToString()},{"operationId",OperationId},{"phase",Phase}}));
                // CreateNew refuses an existing file; Flush(true) pushes the bytes to disk before
                // the swap.
                using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){created=true;stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
                // The path is checked again right before the temporary file takes its place.
                cancel.ThrowIfCancellationRequested();At(root);
                // File.Replace swaps over an existing record; Move is used for the first save.
                if(File.Exists(p))File.Replace(temp,p,null);else File.Move(temp,p);
            }
            finally{if(created&&File.Exists(temp))File.Delete(temp);}            
        }
    }
    #endregion


    /// <summary>
    /// Entry point that maps command-line arguments to one mode and returns its exit code.
    /// </summary>
    internal static class InstallBootstrap
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Enable strong cryptography and let the operating system choose the TLS version.
            AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto",false);
            AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions",false);
            // Exit code 0 when verification returns, 1 for any exception.
            if(args.Length==3&&args[0]=="--verify-signature")
            {
                try{Authenticode.Verify(args[1],args[2]);return 0;}catch{return 1;}
            }
            if(args.Length==1&&args[0]=="--trust-publisher")
                return InstallerPublisherTrust.RunElevated();
            // Each elevated or device mode receives the embedded publisher entry for TordaRex.exe.
            if(args.Length==2&&args[0]=="--configure-device")
                return DeviceSetupHost.Run(args[1],EmbeddedReleaseTrust.Publishers()["TordaRex.exe"]);
            if(args.Length==1&&args[0]=="--retire-launch-shortcut")
                return LegacyMachineShortcut.RunElevated(EmbeddedReleaseTrust.Publishers()["TordaRex.exe"]);
            bool uninstall=args.Length==1&&args[0]=="--uninstall";
            // Exit code 2 for any argument combination not matched above.
            if(args.Length!=0&&!uninstall)return 2;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if(uninstall)
            {
                using(var window=new UninstallWindow())
                {
                    Application.Run(window);
                    // The window sets ResultCode before closing; it becomes the process exit code.
                    return window.ResultCode;
                }
            }
            using(var window=new InstallWindow())
            {
                Application.Run(window);
                return window.ResultCode;
            }
        }
    }
}
