/*
 * Counts of active and waiting jobs against an optional concurrency limit.
 */
namespace SmartScheduler.Core.Execution;

public sealed record JobConcurrencySnapshot(
    bool IsLimitEnabled,
    int MaxConcurrentJobs,
    int ActiveJobs,
    int WaitingJobs);
