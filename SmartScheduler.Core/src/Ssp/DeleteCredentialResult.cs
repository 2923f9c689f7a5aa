/*
 * Reports a delete outcome, listing by name any schedules that blocked it.
 */
namespace SmartScheduler.Core.Ssp;

public record DeleteCredentialResult(
    bool Deleted,
    bool Blocked,
    IReadOnlyList<string> BlockingScheduleNames);
