namespace TordaRex {
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
internal interface IInstallChecks {
 bool Verify(string directory,CancellationToken cancel);
 bool Probe(string directory,Version expected,CancellationToken cancel);
}
internal interface IInstallStation {
 Task<StationStatus> Inspect(string operationId,CancellationToken cancel);
 Task<StationStatus> Configure(string operationId,CancellationToken cancel);
 Task<StationStatus> InspectAfterFirstStart(string operationId,CancellationToken cancel);
}
/// <summary>
/// Completion reads this registry before any install stage begins, and each prepare path reads it
/// again.
/// </summary>
internal interface IUserUninstallRegistry {
 IDictionary<string,object> Read();
 void Set(string name,object value);
 bool DeleteMatching(IDictionary<string,object> expected);
}
/// <summary>
/// Missing is an alias that shares NeedsSetup's underlying value, so the two are indistinguishable
/// at runtime and cannot both be case labels in one switch.
/// </summary>
internal enum StationState { NeedsSetup, AdministratorRequired, PendingApproval, Unavailable, Ready, Running, ReconciliationRequired, Missing=NeedsSetup }
internal enum InstallOutcomeKind { Completed, AdministratorRequired, PendingApproval, FirstStartRequired, ReconciliationRequired, ConfigurationUnavailable }
}
