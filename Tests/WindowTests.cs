using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace TordaRex.Tests
{
    // Both windows in one class, so the forms are never created on two threads at once.
    public class WindowTests
    {
        private const string Prepared = "/tmp/tordarex/versions/1.2.0";

        [Fact]
        public async Task InstallWindowShowsEachOutcomeWithItsResultCode()
        {
            // Each outcome kind needs a text here; the indexer below throws for a kind added to
            // the enum without one.
            var texts = new Dictionary<InstallOutcomeKind, string> {
                [InstallOutcomeKind.Completed] = "TordaRex jest gotowy.",
                [InstallOutcomeKind.AdministratorRequired] = "Konfiguracja wymaga zgody administratora.",
                [InstallOutcomeKind.PendingApproval] = "Komputer oczekuje na zatwierdzenie.",
                [InstallOutcomeKind.FirstStartRequired] = "Dokończ pierwsze logowanie do TordaRex.",
                [InstallOutcomeKind.ReconciliationRequired] = "wymaga sprawdzenia przez administratora",
                [InstallOutcomeKind.ConfigurationUnavailable] = "Wersja 1.2.0 i skrót są przygotowane." };
            // Every enum value is run, so a new kind fails here until it is mapped.
            foreach (InstallOutcomeKind kind in Enum.GetValues(typeof(InstallOutcomeKind)))
                using (var window = new InstallWindow(t => Task.FromResult(new InstallOutcome(Prepared, kind)), e => throw e))
                {
                    await window.Prepare();
                    Assert.Contains(texts[kind], window.StatusText);
                    // Only Completed gives 0; every other outcome, even with the version prepared,
                    // gives 3.
                    Assert.Equal(kind == InstallOutcomeKind.Completed ? 0 : 3, window.ResultCode);
                }
        }

        [Fact]
        public async Task InstallWindowReportsAFailureAndAsksToCloseIxdalixWhenItReopened()
        {
            var failure = new InvalidOperationException("download");
            Exception reported = null;
            // A plain failure goes to the report callback and gives result 1.
            using (var window = new InstallWindow(t => Task.FromException<InstallOutcome>(failure), e => reported = e))
            {
                await window.Prepare();
                Assert.Equal(1, window.ResultCode);
                Assert.Same(failure, reported);
            }
            // A busy lease is not reported as a failure: the status asks to close the reopened
            // program and the result is 2.
            using (var window = new InstallWindow(t => Task.FromException<InstallOutcome>(new TelroNia.UseLeaseBusyException()), e => reported = e))
            {
                // Reset, so the assertion below sees only what this second window reports.
                reported = null;
                await window.Prepare();
                Assert.StartsWith("IXDALIX zostało ponownie otwarte.", window.StatusText);
                Assert.Equal(2, window.ResultCode);
                Assert.Null(reported);
            }
        }

        [Fact]
        public async Task UninstallWindowNamesTheRetainedItemsOrReportsTheFailure()
        {
            // With both flags set, the status must name both retained items while the result stays
            // 0.
            var retained = new UserUninstallResult { UserShortcutRetained = true, UserRegistrationRetained = true };
            using (var window = new UninstallWindow(t => Task.FromResult(retained)))
            {
                await window.Execute();
                Assert.Equal(0, window.ResultCode);
                Assert.StartsWith("Usunięto pliki programu TordaRex.", window.StatusText);
                Assert.Contains("Zmieniony lub nieznany skrót pozostawiono bez zmian.", window.StatusText);
                Assert.Contains("Zmieniony wpis w ustawieniach Windows pozostawiono bez zmian.", window.StatusText);
            }
            // An IOException from the uninstall task gives result 1 and the failure text.
            using (var window = new UninstallWindow(t => Task.FromException<UserUninstallResult>(new System.IO.IOException("locked"))))
            {
                await window.Execute();
                Assert.Equal(1, window.ResultCode);
                Assert.StartsWith("Nie udało się zakończyć odinstalowania.", window.StatusText);
            }
        }
    }
}
