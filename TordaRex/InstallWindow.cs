/*
 * Runs an injected install operation from a fixed-size WinForms dialog and reports progress and
 * the result through one status label and the ResultCode property. The public constructor wires in
 * the real pipeline: RunInstallation, ReportError and a TelroNia.UseLease availability probe. It
 * also closes the form after a completed install, while the internal constructor takes
 * caller-supplied delegates. Prepare polls machineAvailable every 300 ms, then runs the operation
 * under a 150-second CancellationTokenSource that it shares with CancelPreparation. It then turns
 * the InstallOutcome kind, or the exception caught, into status text and a code. The running flag
 * stops clicks, Close and window closing from starting a second run or abandoning one in progress.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;
using System.Web.Script.Serialization;
namespace TordaRex {
    internal sealed class InstallWindow : Form {
        /// <summary>
        /// Shown for as long as the availability probe keeps returning false; Prepare re-polls by
        /// itself, which is why the text promises an automatic start.
        /// </summary>
        private const string CloseIxdalix="Zamknij otwarte okna IXDALIX, również okno z linkiem do aktualizacji. Instalacja rozpocznie się automatycznie po ich zamknięciu.";
        private readonly Label status=new Label();
        private readonly Button install=new Button();
        private readonly Button close=new Button();
        private CancellationTokenSource cancel;
        private bool running;
        private bool closeAfterSuccess;
        private readonly Func<CancellationToken, Task<InstallOutcome>> operation;
        private readonly Action<Exception> reportError;
        private readonly Func<Task<bool>> machineAvailable;
        /// <summary>
        /// 0 means completed, 1 an unexpected failure that was reported, 2 cancelled, busy or not
        /// yet run, and 3 prepared but still needing another step. Every run starts at 2.
        /// </summary>
        internal int ResultCode{get;private set;}
        internal string StatusText{get{return status.Text;}}
        /// <summary>
        /// Task.Run keeps the synchronous IsAvailable call off the UI thread. Only this constructor
        /// sets closeAfterSuccess.
        /// </summary>
        public InstallWindow() : this(RunInstallation, ReportError, () => Task.Run(() => TelroNia.UseLease.IsAvailable())) {
            closeAfterSuccess=true;
        }
        internal InstallWindow(Func<CancellationToken, Task<InstallOutcome>> operation,Action<Exception> reportError,Func<Task<bool>> machineAvailable=null) {
            // A null machineAvailable is allowed and is replaced below by a probe that always
            // reports true.
            if(operation==null||reportError==null)throw new ArgumentNullException();
            // The informational version is preferred, and the assembly version is the fallback.
            // The icon is only extracted when the executable path is not UNC.
            this.operation=operation;this.reportError=reportError;ResultCode=2;this.machineAvailable=machineAvailable??(()=>Task.FromResult(true));var version=(AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(typeof(InstallWindow).Assembly,typeof(AssemblyInformationalVersionAttribute));string v=version==null?typeof(InstallWindow).Assembly.GetName().Version.ToString():version.InformationalVersion;Text="TordaRex "+v+" — instalacja";ClientSize=new Size(530,245);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;if(!new Uri(Application.ExecutablePath).IsUnc)Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Controls.Add(new Label(){Text="Przygotuj TordaRex "+v,Left=24,Top=22,Width=480,Height=36,Font=new Font(SystemFonts.MessageBoxFont.FontFamily,16)});
            status.SetBounds(24,70,480,95);status.Text="Pobierz zatwierdzone pliki TordaRex. Jeśli trzeba, Windows poprosi o zgodę administratora na dodanie certyfikatu podpisu IXDALIX.";
            install.Text="Pobierz i przygotuj";install.SetBounds(24,184,230,36);
            close.Text="Zamknij";close.SetBounds(354,184,150,36);Controls.AddRange(new Control[]{status,install,close});
            // While a run is active the Close button acts as Cancel.
            install.Click+=async(s,e)=>await Prepare();close.Click+=(s,e)=>{if(running)CancelPreparation();else Close();};
            // Closing during a run is refused and turned into a cancellation request, so the user
            // has to close again once the run has ended.
            FormClosing+=(s,e)=>{if(running){e.Cancel=true;CancelPreparation();}};
        }
        /// <summary>
        /// Only signals the token. Prepare's catch block writes the final text and sets the code.
        /// </summary>
        internal void CancelPreparation(){if(!running||cancel==null)return;status.Text="Anulowanie i kończenie operacji…";cancel.Cancel();}
        /// <summary>
        /// Publisher trust is ensured before anything else. Every step shares DefaultRoot,
        /// ManifestKey and one InstallChecks instance, which is reused for preparation, runtime
        /// readiness, first launch and checking the maintenance uninstaller.
        /// </summary>
        private static async Task<InstallOutcome> RunInstallation(CancellationToken token){
            await InstallerPublisherTrust.Ensure(token);
            var checks=new InstallChecks(Application.ExecutablePath,EmbeddedReleaseTrust.Publishers(),EmbeddedReleaseTrust.Content())
                .WithReleaseTrust(PrivateInstallDirectory.DefaultRoot,EmbeddedReleaseTrust.ManifestKey);
            Func<CancellationToken,Task<string>> prepare=t=>InstallCoordinator.PrepareAndActivate(PrivateInstallDirectory.DefaultRoot,EmbeddedReleaseTrust.ManifestKey,checks,t);
            MachineInstallStation station=new MachineInstallStation(Application.ExecutablePath,EmbeddedReleaseTrust.Publishers()["TordaRex.exe"],t=>InstallFirstLaunch.RuntimeReady(PrivateInstallDirectory.DefaultRoot,EmbeddedReleaseTrust.ManifestKey,checks,t));
            station.StartRdpAddress=EmbeddedReleaseTrust.StartVpnAddress;
            Func<string,string,CancellationToken,Task<bool>> firstStart=(directory,identity,t)=>InstallFirstLaunch.Run(
                PrivateInstallDirectory.DefaultRoot,directory,identity,EmbeddedReleaseTrust.ManifestKey,checks,t);
            Action<string,CancellationToken> retireBootstrap=(directory,t)=>BootstrapRetirement.Schedule(PrivateInstallDirectory.DefaultRoot,Application.ExecutablePath,
                Path.Combine(PrivateInstallDirectory.DefaultRoot,"Maintenance","TordaRex-Uninstall.exe"),p=>checks.VerifyMaintenance(p,t),t);
            return await new InstallWorkflow(PrivateInstallDirectory.DefaultRoot,prepare,station,firstStart,retireBootstrap,t=>LegacyMachineShortcut.RetireAfterAdmission(Application.ExecutablePath,EmbeddedReleaseTrust.Publishers()["TordaRex.exe"],t)).Run(token);
        }
        private static void ReportError(Exception error) {
            // Overwrites the previous report with only a round-trip UTC timestamp and the
            // exception type name. If writing fails, the exception propagates back to Prepare.
            string root=PrivateInstallDirectory.DefaultRoot;PrivateInstallDirectory.Ensure(root);File.WriteAllText(Path.Combine(root,"install-last-error.txt"),DateTime.UtcNow.ToString("o")+"\r\n"+error.GetType().Name);
        }
        internal async Task Prepare(){
            // The single token source covers both the waiting loop and the operation. If IXDALIX
            // windows stay open for 150 s, Task.Delay throws OperationCanceledException while
            // linkPrompt is still true, and the user gets the waiting-specific message.
            if(running)return;running=true;install.Enabled=false;close.Text="Anuluj";ResultCode=2;cancel=new CancellationTokenSource(TimeSpan.FromSeconds(150));bool linkPrompt=false;
            try{
                while(!await machineAvailable())
                {
                    linkPrompt=true;status.Text=CloseIxdalix;
                    await Task.Delay(300,cancel.Token);
                }
                linkPrompt=false;
                // Catches a timeout that fires after the last successful probe but before the
                // operation starts.
                cancel.Token.ThrowIfCancellationRequested();status.Text="Pobieranie i sprawdzanie zatwierdzonej wersji…";
                InstallOutcome outcome=await operation(cancel.Token);string prepared=outcome==null?null:outcome.Directory;
                // A cancellation that arrives just as the operation returns still discards the
                // outcome and is handled as cancelled.
                cancel.Token.ThrowIfCancellationRequested();
                // A null outcome or a blank directory falls through to the general catch, giving
                // ResultCode 1 and a report.
                if(string.IsNullOrWhiteSpace(prepared))throw new InvalidOperationException("Prepared directory missing");
                // Every recognised kind except Completed keeps code 3, and the relabelled button
                // lets the next click rerun Prepare.
                ResultCode=3;install.Text="Dokończ konfigurację";
                switch(outcome.Kind){
                    case InstallOutcomeKind.Completed:
                        ResultCode=0;
                        status.Text="TordaRex jest gotowy. Instalacja i pierwsze uruchomienie zostały potwierdzone.";
                        break;
                    case InstallOutcomeKind.AdministratorRequired:
                        status.Text="Konfiguracja wymaga zgody administratora. Postęp zachowano. Wybierz Dokończ konfigurację, aby ponowić prośbę o zgodę.";
                        break;
                    case InstallOutcomeKind.PendingApproval:
                        status.Text="Komputer oczekuje na zatwierdzenie. Postęp zachowano; ponowne sprawdzenie nie tworzy nowego zgłoszenia.";
                        install.Text="Sprawdź zatwierdzenie";
                        break;
                    case InstallOutcomeKind.FirstStartRequired:
                        status.Text="Konfiguracja jest gotowa. Dokończ pierwsze logowanie do TordaRex. Instalator pozostaje do potwierdzenia uruchomienia.";
                        break;
                    case InstallOutcomeKind.ReconciliationRequired:
                        status.Text="Wynik poprzedniej konfiguracji wymaga sprawdzenia przez administratora. Zachowano instalator i tożsamość; nie utworzono nowego zgłoszenia.";
                        break;
                    case InstallOutcomeKind.ConfigurationUnavailable:
                        status.Text="Wersja "+Path.GetFileName(prepared)+" i skrót są przygotowane. Nie można potwierdzić zaufania do konfiguratora stanowiska. Zachowaj instalator i skontaktuj się z administratorem.";
                        break;
                    default:
                        // This reaches the general catch (code 1) with the button already
                        // relabelled.
                        throw new InvalidOperationException("Unknown installation outcome");
                }
            }catch(OperationCanceledException){ResultCode=2;
                status.Text=linkPrompt
                    ?"Oczekiwanie zakończone. Zamknij otwarte okna IXDALIX i wybierz Kontynuuj instalację."
                    :"Operacja anulowana lub przekroczyła limit czasu. Instalator pozostaje dostępny.";
                if(linkPrompt)install.Text="Kontynuuj instalację";
            }catch(TelroNia.UseLeaseBusyException){ResultCode=2;
                status.Text="IXDALIX zostało ponownie otwarte. Zamknij jego okna i wybierz Kontynuuj instalację.";
                install.Text="Kontynuuj instalację";
            }catch(Exception error){ResultCode=1;
                status.Text="Nie udało się przygotować TordaRex. Zachowaj instalator. Sprawdź połączenie lub skontaktuj się z administratorem.";
                // A failure to write the report is swallowed and only appended to the status text.
                try{reportError(error);}catch{status.Text+=" Nie udało się zapisać raportu.";}
            }finally{cancel.Dispose();cancel=null;running=false;install.Enabled=true;close.Text="Zamknij";}
            // Closing comes after finally has cleared running; otherwise the FormClosing handler
            // would cancel the close.
            if(ResultCode==0&&closeAfterSuccess)Close();
        }
    }
}
