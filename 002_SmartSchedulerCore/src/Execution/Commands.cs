namespace SmartScheduler.Core.Execution;

/// <summary>
/// Asks the scheduler to manually run the named job(s) RIGHT NOW, outside
/// their cron schedule. Outcome is fire-and-forget: filter by <see cref="JobId"/>
/// against <see cref="ISchedulerEventBus.RunStarted"/> etc. to observe what happens.
/// </summary>
/// <param name="JobId">DB id of the <c>SchedulerJob</c> row to run.</param>
/// <param name="Name">
/// Human-readable name, used for log messages and to populate
/// <see cref="ExecutionEventArgs.JobName"/>.
/// </param>
public sealed record ManualRunRequest(int JobId, string Name);

/// <summary>
/// Reported back to the caller (e.g. the UI) when the scheduler could not
/// satisfy a manual run request — for example because the job is currently
/// marked <c>IsRunning = true</c> by an in-flight execution.
/// </summary>
public sealed record ManualRunFailure(int JobId, string Name, string Reason, string? NotStartedReason);
