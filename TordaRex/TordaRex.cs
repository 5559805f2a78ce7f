/*
 * Establishes Windows trust for the installer's own self-signed signing certificate and removes a
 * per-user installation through a small WinForms dialog. Ensure asks a child run of the executable
 * (--verify-signature) whether its signature is accepted. If it is not, Ensure checks the embedded
 * signer against the pinned hash and relaunches elevated with --trust-publisher, where RunElevated
 * enrolls the certificate through Apply. UninstallWindow runs an uninstall operation, by default
 * UserUninstall.RemoveCurrent, and maps its outcome to ResultCode 0, 1 or 2. RemoveAt merges the
 * owned inventory and the shortcut plan into one path map before any removal starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;

namespace TordaRex {
    internal static class InstallerPublisherTrust {
        /// <summary>
        /// Visits Root, then TrustedPublisher, and adds to a store only when exists reports the
        /// certificate absent; verify then runs once. If anything throws, only the stores this call
        /// added to are removed. For example, with Root present, TrustedPublisher absent and verify
        /// failing, TrustedPublisher alone is undone.
        /// </summary>
        internal static void Apply(Func<StoreName,bool> exists, Action<StoreName> add, Action<StoreName> remove, Action verify) {
            List<StoreName> changed = new List<StoreName>();
            try {
                // Each store is recorded in changed before add is called, so a store whose add
                // failed partway is still rolled back.
                foreach(StoreName name in new[]{StoreName.Root,StoreName.TrustedPublisher}) if(exists(name)) continue;
                else { changed.Add(name); add(name); }
                verify(); return;
            } catch {
                // Every recorded store gets a removal attempt; only the last removal failure is
                // kept, and it replaces the original exception.
                Exception compensation = null;
                foreach(StoreName name in changed) try { remove(name); } catch(Exception ex) { compensation = ex; }
                if(compensation != null) throw new IOException("Publisher rollback unconfirmed", compensation);
                throw;
            }
        }
        /// <summary>
        /// Produces the SHA-256 of the raw certificate bytes as 64 lowercase hex characters without
        /// dashes, matching the exact-string comparison against the pin.
        /// </summary>
        internal static string CertificatePin(X509Certificate2 certificate) {
            using(SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(certificate.RawData)).Replace("-","").ToLowerInvariant();
        }
        internal static void RequirePublisher(X509Certificate2 certificate, string pin) {
            // Rejects a certificate that holds a private key, does not hash to the pin, or is not
            // self-issued by exact Subject/Issuer string equality.
            if(certificate.HasPrivateKey || CertificatePin(certificate)!=pin || certificate.Subject!=certificate.Issuer) throw new System.Security.SecurityException("Unexpected private publisher certificate");
            // A certificate with no enhanced key usage extension, or one lacking the code-signing
            // OID, leaves codeSigning false and is rejected below.
            bool codeSigning=false; foreach(X509Extension extension in certificate.Extensions) { X509EnhancedKeyUsageExtension usage=extension as X509EnhancedKeyUsageExtension; if(usage!=null) foreach(Oid oid in usage.EnhancedKeyUsages) if(oid.Value=="1.3.6.1.5.5.7.3.3") codeSigning=true; }
            // Validity is compared in UTC; a NotAfter exactly equal to now counts as expired.
            if(!codeSigning || certificate.NotBefore.ToUniversalTime()>DateTime.UtcNow || certificate.NotAfter.ToUniversalTime()<=DateTime.UtcNow) throw new System.Security.SecurityException("Publisher certificate purpose or validity");
        }
        internal static async Task Ensure(CancellationToken token) {
            string own = Assembly.GetExecutingAssembly().Location; string pin = EmbeddedReleaseTrust.Publishers()["TordaRex.exe"];
            // The own executable stays open with FileShare.Read through verification, elevation
            // and re-verification, so other opens for writing or deletion are refused meanwhile.
            using(FileStream verified=new FileStream(own,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                // Exit status 0 means the signature is already accepted, so no elevation prompt is
                // shown.
                int status = await Task.Run(()=>BoundedProcess.Run(own,new[]{"--verify-signature",own,pin},15000,token));
                if(status==0) return;
                // The signer is pinned and checked before elevating, so the prompt is raised only
                // for the expected publisher.
                using(X509Certificate2 certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(own))) RequirePublisher(certificate,pin);
                token.ThrowIfCancellationRequested();
                Process child;
                // Native error 1223 is the Win32 cancelled code raised when the elevation prompt
                // is declined; it surfaces as an OperationCanceledException.
                try { child=Process.Start(new ProcessStartInfo(own,"--trust-publisher"){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden}); }
                catch(Win32Exception ex) { if(ex.NativeErrorCode==1223) throw new OperationCanceledException("Publisher approval cancelled"); throw; }
                using(Process started=child) {
                    if(started==null) throw new IOException("Publisher preparation not started");
                    // The token is not observed during this 45-second wait; a timeout becomes an
                    // IOException, not a cancellation.
                    if(!await Task.Run(()=>started.WaitForExit(45000))) throw new IOException("Publisher preparation completion unconfirmed");
                    if(started.ExitCode!=0) throw new System.Security.SecurityException("Publisher preparation failed");
                }
                token.ThrowIfCancellationRequested();
                // Trust counts as established only if a fresh signature check passes after the
                // elevated child exits with 0.
                status=await Task.Run(()=>BoundedProcess.Run(own,new[]{"--verify-signature",own,pin},15000,token));
                if(status!=0) throw new System.Security.SecurityException("Publisher trust not confirmed");
            }
        }
        /// <summary>
        /// Returns 5 without administrator membership, 0 on success, and 1 on any exception,
        /// including a failed rollback from Apply.
        /// </summary>
        internal static int RunElevated() {
            if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 5;
            string own=Assembly.GetExecutingAssembly().Location; string pin=EmbeddedReleaseTrust.Publishers()["TordaRex.exe"];
            try {
                using(TelroNia.UseLease lease=new TelroNia.UseLease()) using(FileStream verified=new FileStream(own,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                    using(X509Certificate2 certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(own))) {
                        RequirePublisher(certificate,pin);
                        // Presence is judged by thumbprint in the LocalMachine store. The verify
                        // step bounds the child with a 20-second token and a 15000 ms limit, and a
                        // non-zero status triggers Apply's rollback.
                        Apply(name=>{ using(X509Store store=new X509Store(name,StoreLocation.LocalMachine)) { store.Open(OpenFlags.ReadOnly); return store.Certificates.Find(X509FindType.FindByThumbprint,certificate.Thumbprint,false).Count>0; } },
                        name=>{ using(X509Store store=new X509Store(name,StoreLocation.LocalMachine)) { store.Open(OpenFlags.ReadWrite); store.Add(certificate); } },
                        name=>{ using(X509Store store=new X509Store(name,StoreLocation.LocalMachine)) { store.Open(OpenFlags.ReadWrite); store.Remove(certificate); } },
                        ()=>{ using(CancellationTokenSource timed=new CancellationTokenSource(TimeSpan.FromSeconds(20))) if(BoundedProcess.Run(own,new[]{"--verify-signature",own,pin},15000,timed.Token)!=0) throw new System.Security.SecurityException("Installer signature rejected after publisher enrollment"); });
                    }
                }
                return 0;
            } catch { return 1; }
        }
    }

    internal sealed class UninstallWindow : Form {
        private readonly Label status=new Label(); private readonly Button remove=new Button(), close=new Button();
        private readonly Func<CancellationToken,Task<UserUninstallResult>> operation;
        /// <summary>
        /// running blocks reentry while an operation is in flight; complete blocks a second run
        /// after success.
        /// </summary>
        private CancellationTokenSource cancel; private bool running, complete;
        internal int ResultCode{get;private set;}
        internal string StatusText{get{return status.Text;}}
        /// <summary>
        /// The token is also given to Task.Run, so a cancellation before the work starts yields a
        /// cancelled task.
        /// </summary>
        public UninstallWindow() : this(token=>Task.Run(()=>UserUninstall.RemoveCurrent(token),token)) {}
        internal UninstallWindow(Func<CancellationToken,Task<UserUninstallResult>> operation) {
            if(operation==null) throw new ArgumentNullException("operation"); this.operation=operation;
            // ResultCode starts at 1, so closing the window without a successful run reports
            // failure.
            ResultCode=1; Text="Usuń TordaRex"; ClientSize=new Size(550,260); StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false;
            Controls.Add(new Label{Text="Odinstaluj TordaRex",Left=24,Top=22,Width=500,Height=36,Font=new Font(SystemFonts.MessageBoxFont.FontFamily,16)});
            status.SetBounds(24,72,500,110); status.Text="Usunięte zostaną pliki programu i jego skrót dla tego użytkownika Windows. Certyfikat komputera, VPN i prywatne pliki pozostaną zachowane. Zamknij TordaRex przed kontynuowaniem.";
            remove.Text="Usuń TordaRex"; remove.SetBounds(24,202,230,36); close.Text="Zamknij"; close.SetBounds(374,202,150,36);
            Controls.AddRange(new Control[]{status,remove,close});
            // While running, the close button only requests cancellation; otherwise it closes the
            // form.
            remove.Click+=async(s,e)=>await Execute(); close.Click+=(s,e)=>{ if(running) cancel.Cancel(); else Close(); };
            // Closing is vetoed while running; after cancellation Execute's finally clears
            // running, and the next close proceeds.
            FormClosing+=(s,e)=>{ if(running){ e.Cancel=true; cancel.Cancel(); status.Text="Kończenie operacji…"; } };
        }
        internal async Task Execute() {
            if(running||complete) return;
            // The 120-second timeout also surfaces as OperationCanceledException, giving
            // ResultCode 2 rather than 1.
            running=true; remove.Enabled=false; close.Text="Anuluj"; cancel=new CancellationTokenSource(TimeSpan.FromSeconds(120));
            try {
                status.Text="Sprawdzanie i usuwanie plików TordaRex…"; UserUninstallResult result=await operation(cancel.Token);
                complete=true; ResultCode=0; status.Text="Usunięto pliki programu TordaRex. Zachowano narzędzie odinstalowania i dane instalacji, certyfikat komputera, VPN oraz prywatne pliki.";
                // The retained-shortcut and retained-registration notes are appended to the
                // success text, not shown in place of it.
                if(result.UserShortcutRetained) status.Text+=" Zmieniony lub nieznany skrót pozostawiono bez zmian.";
                if(result.UserRegistrationRetained) status.Text+=" Zmieniony wpis w ustawieniach Windows pozostawiono bez zmian.";
            } catch(OperationCanceledException) { ResultCode=2; status.Text="Operacja została przerwana. Część plików mogła zostać usunięta. Możesz ponowić odinstalowanie."; }
            catch(Exception) { ResultCode=1; status.Text="Nie udało się zakończyć odinstalowania. Zamknij TordaRex i spróbuj ponownie. Jeśli problem pozostanie, skontaktuj się z administratorem."; }
            finally { cancel.Dispose(); cancel=null; running=false; remove.Enabled=!complete; close.Text="Zamknij"; }
        }
    }

    /// <summary>
    /// UserShortcutRetained is set by RemoveAt, and UserRegistrationRetained is set afterwards by
    /// RemoveRegisteredAt.
    /// </summary>
    public sealed class UserUninstallResult { public int RemovedFiles{get;internal set;} public bool UserShortcutRetained{get;internal set;} public bool UserRegistrationRetained{get;internal set;} }
    public static class UserUninstall {
        public static UserUninstallResult RemoveCurrent(CancellationToken cancel) {
            // Refuses to run when the current token is in the Administrators role.
            if(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new InvalidOperationException("Run without elevation");
            using(new TelroNia.UseLease()) return RemoveRegisteredAt(PrivateInstallDirectory.DefaultRoot,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),cancel,null,new WindowsUserUninstallRegistry());
        }
        internal static UserUninstallResult RemoveRegisteredAt(string root,string desktop,CancellationToken cancel,Action afterPreflight,IUserUninstallRegistry registry) {
            // The registration is removed only after RemoveAt returns; if file removal throws, the
            // registry is never touched. A false result from Remove sets UserRegistrationRetained.
            if(registry==null) throw new ArgumentNullException("registry"); UserUninstallResult result=RemoveAt(root,desktop,cancel,afterPreflight); result.UserRegistrationRetained=!UserUninstallRegistry.Remove(root,registry); return result;
        }
        internal static UserUninstallResult RemoveAt(string root,string desktop,CancellationToken cancel,Action afterPreflight) {
            // The path is normalized and the install verified before the cancellation-free checks
            // and any inventory work.
            root=Path.GetFullPath(root); cancel.ThrowIfCancellationRequested(); UserInstallInventory.VerifyRemoval(root);
            if(File.Exists(Path.Combine(root,"Launcher","launcher-transaction.json"))) throw new System.Security.SecurityException("Finish interrupted launcher installation before removal");
            // The map is case-insensitive and built with Add, so an owned path or shortcut path
            // appearing twice throws before anything is removed.
            Dictionary<string,string> inventory=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); foreach(KeyValuePair<string,string> entry in UserInstallInventory.OwnedEntries(root)) inventory.Add(UserInstallInventory.OwnedPath(root,entry.Key),entry.Value);
            bool desktopShortcutRetained; foreach(KeyValuePair<string,string> entry in UserShortcut.RemovalPlanAt(root,desktop,out desktopShortcutRetained)) inventory.Add(entry.Key,entry.Value);
            // CompleteRemoval runs only after RemoveVerifiedPaths returns normally; RemovedFiles
            // is the count it reports.
            int count=OwnedProgramRemoval.RemoveVerifiedPaths(inventory,cancel,afterPreflight); UserInstallInventory.CompleteRemoval(root); return new UserUninstallResult{RemovedFiles=count,UserShortcutRetained=desktopShortcutRetained};
        }
    }
}
