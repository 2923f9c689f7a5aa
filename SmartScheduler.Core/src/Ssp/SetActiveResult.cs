/*
 * Reports an activation change, listing by name any schedules that blocked it.
 */
namespace SmartScheduler.Core.Ssp;

public record SetActiveResult(
    bool Saved,
    bool Blocked,
    IReadOnlyList<string> BlockingScheduleNames);
