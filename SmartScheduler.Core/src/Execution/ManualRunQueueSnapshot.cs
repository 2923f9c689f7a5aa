using System.Collections.Concurrent;

namespace SmartScheduler.Core.Execution;

/// <summary>
/// Snapshot of the manual run queue: progress, running state, current job and failures.
/// </summary>
public sealed record ManualRunQueueSnapshot(int BatchId, bool IsRunning, bool IsStopping, bool WasStopped,
    int Total, int Done, int Succeeded, int Failed, int Dropped, int Waiting,
    int? CurrentJobId, string? CurrentName, bool WaitingForSlot,
    IReadOnlyList<ManualRunFailure> Failures);
