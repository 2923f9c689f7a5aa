namespace SmartScheduler.Core.Execution;

/// <summary>
/// Asks the scheduler to manually run the named job(s) RIGHT NOW, outside
/// their cron schedule. Outcome is fire-and-forget: filter by <see cref="JobId"/>
/// against the snapshots of <see cref="ManualRunQueue.StateChanged"/> to observe what happens.
/// </summary>
/// <param name="JobId">DB id of the <c>Schedule</c> row to run.</param>
/// <param name="Name">
/// Human-readable name, used for log messages and to populate
/// <see cref="ManualRunQueueSnapshot.CurrentName"/>.
/// </param>
public sealed record ManualRunRequest(int JobId, string Name);

/// <summary>
/// Reported back to the caller (e.g. the UI) when the scheduler could not
/// satisfy a manual run request — for example because the job's earlier run is
/// still going (<see cref="JobConcurrencyCoordinator.IsJobRunning"/>).
/// </summary>
public sealed record ManualRunFailure(int JobId, string Name, string Reason, string? NotStartedReason);
