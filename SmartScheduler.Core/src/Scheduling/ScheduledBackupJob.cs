namespace SmartScheduler.Core.Scheduling;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Execution;
using SmartScheduler.Core.Time;

/// <summary>
/// Quartz job that runs one <c>Schedule</c>, identified by <see cref="JobIdKey"/> in the job data map,
/// through the backup job executor.
/// </summary>
[DisallowConcurrentExecution]
public class ScheduledBackupJob : IJob
{
    public const string JobIdKey = "JobId";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ScheduledBackupJob> _logger;

    public ScheduledBackupJob(IServiceScopeFactory scopeFactory, ILogger<ScheduledBackupJob> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        // Without the key there is no schedule to load. The trigger is left as is and this run
        // ends.
        if (!context.JobDetail.JobDataMap.ContainsKey(JobIdKey))
        {
            _logger.LogWarning("ScheduledBackupJob fired without JobId in JobDataMap.");
            return;
        }

        int jobId = context.JobDetail.JobDataMap.GetInt(JobIdKey);

        // Quartz executes jobs on background threads with no child-scope service provider,
        // so we create an explicit scope to avoid "Cannot resolve scoped service from root provider".
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
        // This is a read-only snapshot; the executor receives only the id.
        var schedule = await db.Schedules.AsNoTracking()
            .FirstOrDefaultAsync(s => s.JobId == jobId, context.CancellationToken);

        if (schedule is null)
        {
            _logger.LogWarning("Trigger fired for missing JobId={JobId}", jobId);
            return;
        }
        // A disabled schedule keeps its trigger; each firing simply ends here.
        if (!schedule.IsEnabled)
        {
            _logger.LogDebug("Skipping disabled JobId={JobId}", jobId);
            return;
        }

        var now = DateTime.UtcNow;
        var today = MalaysiaTime.FromUtc(now).DayOfWeek;
        // The weekday of the cron slot this run serves; it can differ from today's around midnight.
        var slotDay = RunDay(schedule, context.Trigger, now);

        // The run is skipped only when neither the MYT weekday nor the slot's weekday is ticked.
        // For example, a 23:59 slot fired at 00:00:30 falls on the next MYT day but serves the
        // previous day; if that day is ticked, it still runs.
        if (!ShouldRunToday(schedule.DaysOfWeek, schedule.IsDaily, today)
            && !ShouldRunToday(schedule.DaysOfWeek, schedule.IsDaily, slotDay))
        {
            _logger.LogDebug("Skipping JobId={JobId} — not scheduled for {Day}", jobId, today);
            return;
        }

        var executor = scope.ServiceProvider.GetRequiredService<BackupJobExecutor>();
        // The due time is passed only when the slot's own weekday is ticked. A run admitted by
        // today's weekday alone gets null.
        DateTime? dueAt = ShouldRunToday(schedule.DaysOfWeek, schedule.IsDaily, slotDay)
            ? DueAt(schedule, context.Trigger, now)
            : null;
        var result = await executor.ExecuteAsync(jobId, context.CancellationToken, null, dueAt);
        if (!result.Success)
            _logger.LogError("JobId={JobId} failed: {Error}", jobId, result.ErrorMessage);
    }
    /// <summary>The weekday of the cron slot this run serves — <see cref="DueAt"/>, weekday only.</summary>
    internal static DayOfWeek RunDay(Schedule schedule, ITrigger trigger, DateTime utcNow)
        => (DueAt(schedule, trigger, utcNow) ?? MalaysiaTime.FromUtc(utcNow)).DayOfWeek;

    /// <summary>
    /// The MYT time of the cron slot this run serves: the fixed time on the current day in the cron's
    /// own zone, moved to the previous day while it is still more than a minute ahead, or to the next
    /// day when that one is at most a minute away. Null for anything but a fixed-time cron schedule.
    /// </summary>
    internal static DateTime? DueAt(Schedule schedule, ITrigger trigger, DateTime utcNow)
    {
        // Non-fixed-time schedules and non-cron triggers get null, and RunDay then falls back to
        // the MYT weekday of now.
        if (schedule.ScheduleType != ScheduleType.FixedTime || schedule.FixedTime is null ||
            trigger is not ICronTrigger cron) return null;
        var wall = MalaysiaTime.FromUtc(utcNow);
        var tolerance = TimeSpan.FromMinutes(1);
        var instant = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), cron.TimeZone);
        var slotDate = instant.Date + schedule.FixedTime.Value.ToTimeSpan();
        // With FixedTime 00:00, at 23:59:30 the next day's 00:00 is 30 s away, so that slot is
        // served. With FixedTime 02:00, at 01:30 today's slot is still 30 min ahead, so
        // yesterday's 02:00 is served.
        if (slotDate - instant > tolerance)
            slotDate = slotDate.AddDays(-1);
        else if (slotDate.AddDays(1) - instant <= tolerance)
            slotDate = slotDate.AddDays(1);
        // Shifting the MYT wall clock by the same gap as in the cron zone returns the slot in MYT,
        // even when the cron zone differs.
        return wall - (instant - slotDate);
    }

    private static bool ShouldRunToday(DaysOfWeekFlags days, bool isDaily, DayOfWeek today)
    {
        if (isDaily) return true;
        DaysOfWeekFlags flag = today switch
        {
            DayOfWeek.Monday => DaysOfWeekFlags.Mon,
            DayOfWeek.Tuesday => DaysOfWeekFlags.Tue,
            DayOfWeek.Wednesday => DaysOfWeekFlags.Wed,
            DayOfWeek.Thursday => DaysOfWeekFlags.Thu,
            DayOfWeek.Friday => DaysOfWeekFlags.Fri,
            DayOfWeek.Saturday => DaysOfWeekFlags.Sat,
            DayOfWeek.Sunday => DaysOfWeekFlags.Sun,
            _ => DaysOfWeekFlags.None,
        };
        return (days & flag) != 0;
    }
}
