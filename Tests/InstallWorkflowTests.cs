/*
 * Drives InstallWorkflow against a scripted station to check which outcome, recorded phase and
 * cleanup follow from each station answer. The helper supplies a prepared directory and a
 * first-start callback. It also supplies a cleanup callback and reports back whether that callback
 * was called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TordaRex.Tests
{
    // The device side as scripted replies: Inspect answers in turn, then repeats its last reply.
    internal sealed class ScriptedStation : IInstallStation
    {
        private readonly Queue<StationStatus> inspections;
        private readonly StationStatus configured, afterStart;
        /// <summary>
        /// Counts Configure calls so tests can check that configuration ran exactly once.
        /// </summary>
        internal int Configurations;
        internal ScriptedStation(StationStatus configured, StationStatus afterStart, params StationStatus[] inspections)
        {
            this.configured = configured; this.afterStart = afterStart; this.inspections = new Queue<StationStatus>(inspections);
        }
        public Task<StationStatus> Inspect(string operationId, CancellationToken cancel)
        {
            // With one reply left, the reply is peeked rather than dequeued. With (Missing,
            // Ready), the first Inspect gives Missing and every later one gives Ready. Building
            // the station with no inspections makes Peek throw.
            return Task.FromResult(inspections.Count > 1 ? inspections.Dequeue() : inspections.Peek());
        }
        public Task<StationStatus> Configure(string operationId, CancellationToken cancel) { Configurations++; return Task.FromResult(configured); }
        public Task<StationStatus> InspectAfterFirstStart(string operationId, CancellationToken cancel) { return Task.FromResult(afterStart); }
    }

    public class InstallWorkflowTests
    {
        /// <summary>
        /// Identities are 64 characters long; Other differs from Identity so a mismatch after first
        /// start can be forced.
        /// </summary>
        private static readonly string Identity = new string('a', 64), Other = new string('b', 64);
        private static readonly StationStatus Ready = new StationStatus(StationState.Ready, Identity);

        private static async Task<(InstallOutcome, bool)> Run(TestRoot root, IInstallStation station, bool started = true, string prepared = "versions/1.2.0")
        {
            Directory.CreateDirectory(root[prepared]);
            bool cleaned = false;
            // The first-start callback reports success only when started is true and it is given
            // Identity.
            var outcome = await new InstallWorkflow(root.Path, t => Task.FromResult(root[prepared]), station,
                (dir, identity, t) => Task.FromResult(started && identity == Identity), (dir, t) => cleaned = true).Run(CancellationToken.None);
            // A run through elsewhere/1.2.0 throws before reaching this check, so only accepted
            // runs assert the canonical directory.
            Assert.Equal(root["versions/1.2.0"], outcome.Directory);
            return (outcome, cleaned);
        }

        [Fact]
        public async Task FreshMachineIsConfiguredStartedCleanedUpAndRecordedComplete()
        {
            using (var root = new TestRoot())
            {
                // Missing comes first, then Ready, so the workflow configures once and sees Ready
                // afterwards.
                var station = new ScriptedStation(Ready, Ready, new StationStatus(StationState.Missing), Ready);
                var (outcome, cleaned) = await Run(root, station);
                Assert.Equal(InstallOutcomeKind.Completed, outcome.Kind);
                Assert.True(cleaned);
                Assert.Equal(1, station.Configurations);
                Assert.Equal("complete", InstallWorkflowRecord.Read(root.Path).Phase);
            }
        }

        [Fact]
        public async Task StationsThatCannotBeReadyStopWithTheirOutcomeAndRecordedPhase()
        {
            // An unavailable station leaves the phase at prepared, unlike the other two, which
            // record a phase of their own.
            var cases = new[] {
                (StationState.PendingApproval, InstallOutcomeKind.PendingApproval, "pending-approval"),
                (StationState.AdministratorRequired, InstallOutcomeKind.AdministratorRequired, "administrator-required"),
                (StationState.Unavailable, InstallOutcomeKind.ConfigurationUnavailable, "prepared") };
            foreach (var (state, kind, phase) in cases)
                using (var root = new TestRoot())
                {
                    var status = new StationStatus(state);
                    // Configure and every Inspect return the same status, so these stations never
                    // become ready.
                    var (outcome, cleaned) = await Run(root, new ScriptedStation(status, Ready, status));
                    Assert.Equal(kind, outcome.Kind);
                    Assert.False(cleaned);
                    Assert.Equal(phase, InstallWorkflowRecord.Read(root.Path).Phase);
                }
        }

        [Fact]
        public async Task FirstStartMustBeConfirmedBySameIdentity()
        {
            // In the second case first start is reported done, but the station then names a
            // different identity, which needs reconciliation.
            var cases = new[] {
                (false, Ready, InstallOutcomeKind.FirstStartRequired),
                (true, new StationStatus(StationState.Ready, Other), InstallOutcomeKind.ReconciliationRequired) };
            foreach (var (started, after, kind) in cases)
                using (var root = new TestRoot())
                {
                    var (outcome, cleaned) = await Run(root, new ScriptedStation(Ready, after, Ready), started);
                    Assert.Equal(kind, outcome.Kind);
                    Assert.False(cleaned);
                    // Either way the record stays at first-start-required and cleanup is not run.
                    Assert.Equal("first-start-required", InstallWorkflowRecord.Read(root.Path).Phase);
                }
        }

        [Fact]
        public async Task PreparedDirectoryOutsideVersionsIsRefused()
        {
            using (var root = new TestRoot())
            {
                await Assert.ThrowsAsync<SecurityException>(() => Run(root, new ScriptedStation(Ready, Ready, Ready), true, "elsewhere/1.2.0"));
                // A refused directory leaves no workflow record at all.
                Assert.Null(InstallWorkflowRecord.Read(root.Path));
            }
        }
    }
}
