using Quartz;
using Quartz.Impl.Matchers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Scheduling;

/// <summary>
/// Hosts the Quartz scheduler for the whole app and keeps it doing one thing:
/// backing up every enabled schedule on time. It reads the database only to
/// (re)load schedules.
///
/// StartAsync runs a first sync and then starts a background loop that re-syncs
/// every SyncInterval; StopAsync cancels that loop. Pause/resume and the
/// paused-state event are small helpers used by the App ("Pause everything" in
/// the tray); they don't manage durable settings.
/// </summary>
public class SchedulerHost : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Jobs and triggers are matched, scanned and removed only within this group.
    /// </summary>
    private const string Group = "smartscheduler";            // Quartz key group for every job/trigger
    private readonly ISchedulerFactory _schedulerFactory;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SchedulerOptions _options;
    private readonly ILogger<SchedulerHost> _logger;
    private CancellationTokenSource? _loopCts;
    private Task? _backgroundLoop;
    /// <summary>When everything was last paused by the tray. Fixed-time runs that
    /// come due inside this window are skipped by ResumeAllAsync instead of firing a
    /// stale backup right after the user resumes.</summary>
    private DateTimeOffset? _pausedAtUtc;

    /// <summary>True while PauseAllAsync holds everything until resumed.</summary>
    public bool IsPaused { get; private set; }

    /// <summary>Fired after the paused state changes (true = just paused, false = just
    /// resumed) so the tray and dashboard can reflect it. The handler may run on the
    /// scheduler's thread — subscribers marshal to the UI thread themselves.</summary>
    public event EventHandler<bool>? PausedStateChanged;

    // One operation at a time across sync / pause / resume (see PauseAllAsync).
    private readonly SemaphoreSlim _schedulerGate = new(1, 1);

    public SchedulerHost(ISchedulerFactory schedulerFactory, IServiceScopeFactory scopeFactory,
        IOptions<SchedulerOptions> options, ILogger<SchedulerHost> logger)
    {
        _schedulerFactory = schedulerFactory;
        _scopeFactory = scopeFactory;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Hold every job until <see cref="ResumeAllAsync"/>. Already-running backups
    /// finish; nothing new fires.
    ///
    /// Quartz's own PauseAll holds only the jobs and triggers that existed at that
    /// moment, and every SyncSchedulesAsync may re-add triggers through plain
    /// ScheduleJob calls — which replaces a paused trigger with a fresh, unpaused
    /// one. The host therefore tracks the paused flag, and the sync re-applies the
    /// pause while it is set.
    /// </summary>
    public async Task PauseAllAsync(CancellationToken ct = default)
    {
        // Serialize with the sync loop and resume — a paused-wiped-by-a-concurrent-sync
        // window, or two operations racing each other, would otherwise be possible.
        await _schedulerGate.WaitAsync(ct);
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler(ct);
            await scheduler.PauseAll(ct);
            // The ??= keeps the first pause time, so pausing again while paused doesn't shrink the
            // window the resume skip pass covers.
            _pausedAtUtc ??= DateTimeOffset.UtcNow;
            IsPaused = true;                  // set before raising so handlers see it
            // Raised while the gate is still held, so a handler that blocks on PauseAllAsync,
            // ResumeAllAsync or SyncSchedulesAsync waits forever.
            PausedStateChanged?.Invoke(this, true);
            _logger.LogInformation("Scheduler paused — no jobs will fire until resumed.");
        }
        finally
        {
            _schedulerGate.Release();
        }
    }

    /// <summary>
    /// Release every hold and clear the flag. Fixed-time runs that came due while
    /// paused are first moved to their next time, then the scheduler is resumed.
    /// </summary>
    public async Task ResumeAllAsync(CancellationToken ct = default)
    {
        await _schedulerGate.WaitAsync(ct);
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler(ct);
            // The skip pass runs BEFORE the jobs are released, so a stale run can't
            // fire first. A skip-pass failure stays non-fatal — resume must still
            // release jobs.
            try
            {
                // With no recorded pause time the window starts now, so almost nothing counts as
                // due during it.
                await SkipRunsDueDuringPauseAsync(scheduler, _pausedAtUtc ?? DateTimeOffset.UtcNow, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not skip the runs that came due during the pause; resuming anyway.");
            }
            // If ResumeAll throws, _pausedAtUtc and IsPaused stay set. A retry then reuses the
            // same pause window, and later syncs keep re-pausing.
            await scheduler.ResumeAll(ct);
            _pausedAtUtc = null;
            IsPaused = false;
            PausedStateChanged?.Invoke(this, false);
            _logger.LogInformation("Scheduler resumed.");
        }
        finally
        {
            _schedulerGate.Release();
        }
    }

    /// <summary>Run a first sync, then start the background loop that keeps the
    /// scheduler in sync. Returns once the first sync has completed.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        // The first sync runs before the loop exists. A DB read failure is only logged, but a
        // scheduler error here fails StartAsync and no loop starts.
        await SyncSchedulesAsync(ct);
        // Linked to the start token, so cancelling either that token or _loopCts in StopAsync ends
        // the loop.
        _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _backgroundLoop = Task.Run(() => RunSyncLoopAsync(_loopCts.Token));
    }

    /// <summary>Stop the background loop. Returns once the loop has ended or `ct`
    /// ends, whichever comes first, so the host can stop quickly when exiting.</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        // A cancelled ct only completes the WhenAny wait without throwing, so the loop may still
        // be finishing when this returns.
        _loopCts?.Cancel();
        if (_backgroundLoop is not null)
            await Task.WhenAny(_backgroundLoop, Task.Delay(Timeout.Infinite, ct));
    }

    // Releases the loop's cancellation source and the gate; the scheduler itself
    // belongs to the factory and is not disposed here.
    public ValueTask DisposeAsync()
    {
        // This does not wait for the loop; cancelling it is StopAsync's job.
        _loopCts?.Dispose();
        _schedulerGate.Dispose();
        return ValueTask.CompletedTask;
    }

    // ---------- schedule (re)loading ----------

    /// <summary>
    /// Reconcile Quartz with the Schedules table: every enabled schedule gets a
    /// job + trigger built from its ScheduleType; jobs that no longer exist
    /// (deleted or disabled) are removed. Schedules that can't be scheduled (a
    /// fixed-time schedule with no time, or an interval schedule with no interval)
    /// are skipped.
    /// </summary>
    public async Task SyncSchedulesAsync(CancellationToken ct)
    {
        // One operation at a time — the sync loop, PauseAllAsync and ResumeAllAsync all
        // take this gate, so a pause sync can't interleave itself into a resume.
        await _schedulerGate.WaitAsync(ct);
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler(ct);
            await SyncUnderGateAsync(scheduler, ct);
        }
        finally
        {
            _schedulerGate.Release();
        }
    }

    /// <summary>
    /// First step of ResumeAllAsync, run before the scheduler is resumed: every
    /// fixed-time trigger whose next fire time falls inside the pause window is
    /// rescheduled with the same cron and time zone, so it moves on to its next
    /// future time instead of firing the old window as a fresh backup.
    /// </summary>
    private async Task SkipRunsDueDuringPauseAsync(IScheduler scheduler, DateTimeOffset pausedAtUtc, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var skipped = 0;
        foreach (var key in await scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals(Group), ct))
        {
            var existing = await scheduler.GetTrigger(key, ct);
            // Only cron (fixed-time) triggers are moved. Interval triggers fire under their own
            // misfire handling.
            if (existing is not ICronTrigger cron || cron.CronExpressionString is null)
                continue;
            var next = existing.GetNextFireTimeUtc();
            // Example: paused at 08:00 with a daily 09:00 run, resumed at 12:00. The next fire,
            // 09:00, falls inside the window, so the rebuilt trigger next fires tomorrow at 09:00.
            if (next is null || next.Value < pausedAtUtc || next.Value > now)
                continue;                       // not due inside the pause window — untouched
            // The trigger keeps the same key and job but starts now, so Quartz computes the first
            // fire after now and the overdue one is dropped.
            var skip = TriggerBuilder.Create()
                .WithIdentity(key)
                .ForJob(existing.JobKey)
                .StartNow()
                .WithCronSchedule(cron.CronExpressionString, b =>
                    b.InTimeZone(cron.TimeZone).WithMisfireHandlingInstructionFireAndProceed())
                .Build();
            await scheduler.RescheduleJob(key, skip, ct);
            skipped++;
        }
        if (skipped > 0)
        {
            _logger.LogInformation(
                "Resume: {Count} fixed-time run(s) that came due during the pause moved to their next time.", skipped);
        }
    }

    /// <summary>The reconcile body — callers hold _schedulerGate. Triggers that are
    /// still correct are left alone; only missing, changed (different time or
    /// interval), or deleted schedules are touched.</summary>
    private async Task SyncUnderGateAsync(IScheduler scheduler, CancellationToken ct)
    {
        // A new scope per sync gives each pass its own DbContext.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
        List<Schedule> schedules;
        try
        {
            schedules = await db.Schedules.AsNoTracking().Where(s => s.IsEnabled).ToListAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not load schedules from DB during sync.");
            // Returning before the removal pass means a failed read never deletes jobs, and
            // existing triggers keep running as they were.
            return;
        }

        var registered = 0; var changed = 0; var skipped = 0;
        var keep = new HashSet<JobKey>();
        foreach (var schedule in schedules)
        {
            // Keys come from JobId alone and must match TryBuildTrigger and BuildJobDetail. Rows
            // sharing a JobId overwrite each other.
            var triggerKey = new TriggerKey($"trigger-{schedule.JobId}", Group);
            var existing = await scheduler.GetTrigger(triggerKey, ct);
            if (existing is not null && await IsUpToDateAsync(scheduler, existing, schedule, ct))
            {
                keep.Add(existing.JobKey);
                registered++;
                continue;
            }

            // The job and its trigger are stored together below, so no synced
            // schedule can end up with a trigger but no job, or a job but no trigger.
            DateTimeOffset? intervalStart = null;
            // The "is var" pattern only names the interval; that clause is always true once
            // IntervalHours is positive.
            if (schedule.ScheduleType == ScheduleType.EveryNHours
                && schedule.IntervalHours is > 0
                && TimeSpan.FromHours((double)schedule.IntervalHours.Value) is var interval)
            {
                // When the existing trigger already repeats on the same interval and
                // still has a future fire pending, that fire is kept as the start so
                // the cadence continues. Otherwise the start is the LastRun-anchored
                // time from CalculateNextIntervalStart.
                var firesOldInterval = existing is ISimpleTrigger st && st.RepeatInterval == interval
                    ? st.GetNextFireTimeUtc() : null;
                // Example: a 6-hour interval with a pending fire at 14:00 and now 12:00 keeps the
                // start at 14:00 rather than LastRun + 6 hours.
                intervalStart = firesOldInterval is { } pending && pending > DateTimeOffset.UtcNow
                    ? pending
                    : CalculateNextIntervalStart(schedule);
            }
            // The job is not added to keep, so a schedule whose trigger can't be built also loses
            // any job it already had in the removal pass.
            var trigger = TryBuildTrigger(schedule, intervalStart);
            if (trigger is null)
            {
                _logger.LogWarning("Schedule JobId={JobId} skipped — could not build trigger.", schedule.JobId);
                skipped++;
                continue;
            }

            var jobDetail = BuildJobDetail(schedule);
            // With replace: true, the stored job and its trigger are overwritten under the same
            // keys in one call.
            await scheduler.ScheduleJob(jobDetail, [trigger], replace: true, ct);
            keep.Add(jobDetail.Key);
            registered++;
            changed++;
        }

        // Remove jobs that are no longer enabled / don't have a schedule row.
        var removed = 0;
        // Only this group is scanned, so jobs in other groups are never removed.
        foreach (var key in await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(Group), ct))
        {
            if (keep.Contains(key)) continue;
            await scheduler.DeleteJob(key, ct);
            removed++;
        }

        // Re-apply the pause: triggers rebuilt above start out running, and nothing
        // should start while the scheduler is held paused.
        if (IsPaused)
            await scheduler.PauseAll(ct);

        _logger.LogInformation("Scheduler sync done — {Registered} registered ({Changed} added or changed, {Removed} removed), {Skipped} skipped, Paused={Paused}.",
            registered, changed, removed, skipped, IsPaused);
    }

    /// <summary>
    /// True when the stored job already matches the schedule, so the sync loop can
    /// leave its trigger's next fire time alone instead of resetting it on every
    /// cycle (which would drift a fixed-time backup past its hour forever).
    /// </summary>
    private static async Task<bool> IsUpToDateAsync(IScheduler scheduler, ITrigger existing, Schedule schedule, CancellationToken ct)
    {
        var state = await scheduler.GetTriggerState(existing.Key, ct);
        // None = gone; Error/Complete = dead. Such a trigger is rebuilt so the
        // schedule keeps firing.
        if (state is TriggerState.None or TriggerState.Error or TriggerState.Complete)
            return false;

        switch (schedule.ScheduleType)
        {
            case ScheduleType.FixedTime when schedule.FixedTime is not null:
                // BuildCron is deterministic, so an unchanged FixedTime always yields the same
                // string and compares equal.
                if (existing is not ICronTrigger cron
                    || cron.CronExpressionString != BuildCron(schedule))   // edited, or wasn't cron/fixed-time before
                    return false;
                var nextFixed = existing.GetNextFireTimeUtc();
                if (nextFixed is null)
                    return false;   // cron never fires again — schedule needs a rebuild
                var nowFixed = DateTimeOffset.UtcNow;
                // An overdue fire is left alone unless the trigger is blocked.
                if (nextFixed.Value <= nowFixed)
                    return state is not TriggerState.Blocked;
                // The stored trigger's time zone is used, so the expected fire is computed in the
                // zone the trigger actually runs in.
                var cronExpression = new CronExpression(BuildCron(schedule))
                {
                    TimeZone = cron.TimeZone,
                };
                var expectedFixedNext = cronExpression.GetNextValidTimeAfter(nowFixed);
                // A pending fire later than the cron's next time means a run was skipped. Example:
                // daily 02:00, now 01:00, stored next 02:00 tomorrow, expected 02:00 today, so it
                // is rebuilt.
                return expectedFixedNext is not null && nextFixed.Value <= expectedFixedNext.Value;
            // Only the interval is compared, not the start, so a new LastRunAt alone never resets
            // a running cadence.
            case ScheduleType.EveryNHours
                when schedule.IntervalHours is > 0
                     && existing is ISimpleTrigger simple
                     && simple.RepeatInterval == TimeSpan.FromHours((double)schedule.IntervalHours!.Value):
                return true;
        }
        // Other types, and rows missing their time or interval, land here. The rebuild then yields
        // no trigger and the row is skipped.
        return false;
    }

    private async Task RunSyncLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first because StartAsync already ran a sync.
                await Task.Delay(_options.SyncInterval, ct);
                if (ct.IsCancellationRequested) break;
                await SyncSchedulesAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, including a cancellation not caused by ct, is logged and the
                // loop waits for the next interval.
                _logger.LogError(ex, "Scheduler sync failed; will retry on the next interval.");
            }
        }
    }

    // ---------- job / trigger construction ----------

    private static IJobDetail BuildJobDetail(Schedule schedule) =>
        JobBuilder.Create<ScheduledBackupJob>()
            .WithIdentity($"job-{schedule.JobId}", Group)
            .UsingJobData(ScheduledBackupJob.JobIdKey, schedule.JobId)   // the job looks the rest up from the DB at fire time
            .Build();

    /// <summary>
    /// A schedule whose trigger can't be built (a fixed-time schedule without a
    /// time, an interval schedule without a positive interval, or any other type)
    /// returns null instead of throwing, so one bad row can't abort the whole sync.
    /// Fixed-time misfire handling is fire-and-proceed: a backup that was due while
    /// the app was closed runs once as soon as the scheduler next starts.
    /// intervalOverrideStart, when given, replaces the interval trigger's computed
    /// start time.
    /// </summary>
    private static ITrigger? TryBuildTrigger(Schedule schedule, DateTimeOffset? intervalOverrideStart = null)
    {
        // This must be the same key format that SyncUnderGateAsync looks up.
        var triggerKey = new TriggerKey($"trigger-{schedule.JobId}", Group);
        // No time zone is set on the cron, so it runs in Quartz's default, the machine's local
        // zone. StartNow makes the first fire the next matching time.
        return schedule.ScheduleType switch
        {
            ScheduleType.FixedTime when schedule.FixedTime is not null =>
                TriggerBuilder.Create()
                    .WithIdentity(triggerKey)
                    .WithCronSchedule(BuildCron(schedule), b => b.WithMisfireHandlingInstructionFireAndProceed())
                    .StartNow()
                    .Build(),

            ScheduleType.EveryNHours when schedule.IntervalHours is > 0 =>
                TriggerBuilder.Create()
                    .WithIdentity(triggerKey)
                    .WithSimpleSchedule(b => b
                        .WithInterval(TimeSpan.FromHours((double)schedule.IntervalHours!.Value))
                        .RepeatForever())
                    .StartAt(intervalOverrideStart ?? CalculateNextIntervalStart(schedule))
                    .Build(),

            _ => null,
        };
    }

    /// <summary>
    /// Builds the interval trigger's start: LastRun + interval (Malaysia time,
    /// UTC+8) when that's still ahead, otherwise now.
    /// </summary>
    private static DateTimeOffset CalculateNextIntervalStart(Schedule schedule)
    {
        var now = DateTimeOffset.UtcNow;
        // With no last run or no positive interval, the trigger starts now and fires straight
        // away.
        if (schedule.IntervalHours is not > 0 || schedule.LastRunAt is null)
            return now;
        // LastRunAt is read as a Malaysia wall-clock time and compared with MalaysiaTime.Now.
        var next = schedule.LastRunAt.Value + TimeSpan.FromHours((double)schedule.IntervalHours.Value);
        if (next <= MalaysiaTime.Now)
            return now;
        // SpecifyKind Unspecified lets the +08:00 offset apply whatever the Kind, without the
        // constructor rejecting it. Example: LastRunAt 10:00 with 6 hours gives 16:00 +08:00,
        // which is 08:00 UTC.
        return new DateTimeOffset(DateTime.SpecifyKind(next, DateTimeKind.Unspecified), MalaysiaTime.Offset).ToUniversalTime();
    }

    /// <summary>
    /// Fixed time becomes a cron: second 0, the schedule's minute and hour,
    /// every day.
    /// </summary>
    private static string BuildCron(Schedule schedule)
    {
        // Callers check that FixedTime is not null before calling.
        var time = schedule.FixedTime!.Value;
        // Example: 02:30 gives "0 30 2 * * ?". Quartz needs ? in day-of-week when day-of-month is
        // *.
        return $"0 {time.Minute} {time.Hour} * * ?";
    }
}
