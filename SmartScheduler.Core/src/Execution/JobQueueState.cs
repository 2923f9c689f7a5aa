/*
 * Two states for a queued job: waiting or running.
 */
namespace SmartScheduler.Core.Execution;

public enum JobQueueState
{
    Waiting,
    Running
}
