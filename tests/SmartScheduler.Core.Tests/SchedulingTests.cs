/*
 * Runs schedules end to end through CoreHost. Some tests let the started host's SchedulerHost sync
 * schedules into Quartz and then wait for a real cron minute. Others call
 * BackupJobExecutor.RunAsync or ManualRunQueue directly, with the host not started. Results are
 * read back from execution log rows, the reloaded schedule, files on disk, env.Portal and
 * env.Mail. Tests that wait on the clock sit in classes of their own, since xUnit runs separate
 * classes in parallel by default. With no licence set up, scheduled and queued runs are recorded
 * as Skipped with the licence's message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl.Matchers;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Execution;
using SmartScheduler.Core.Licensing;
using SmartScheduler.Core.Scheduling;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Tests;

/// <summary>Schedules run by the scheduler on time, through Quartz and ScheduledBackupJob.</summary>
public sealed class ScheduledRunTests : IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// One SqlServerStandInFixture serves every test in the class, and each test starts its own
    /// CoreHost on it.
    /// </summary>
    private readonly SqlServerStandInFixture _sql;
    public ScheduledRunTests(SqlServerStandInFixture sql) => _sql = sql;

    /// <summary>The local minute the cron fires at: 10 to 70 seconds from now.</summary>
    internal static TimeOnly NextFireMinute() => TimeOnly.FromDateTime(DateTime.Now.AddSeconds(70));

    [Fact]
    public async Task Without_a_licence_a_due_schedule_fires_but_is_only_recorded_as_skipped()
    {
        // The host is started here, so the hosted scheduler is running and can fire the trigger.
        await using var env = await CoreHost.StartAsync(_sql);
        var schedule = await env.AddScheduleAsync("Nightly", s =>
        {
            // A fixed time 10 to 70 seconds ahead lets the cron fire within the 100-second wait
            // below.
            s.FixedTime = NextFireMinute();
            (s.CompressionType, s.UploadToSsp, s.SspCredentialId) = (CompressionType.Zip, true, env.CredentialId);
        });
        // The schedule was added after the host started, so a sync is needed to register its
        // trigger with Quartz.
        await env.Get<SchedulerHost>().SyncSchedulesAsync(default);

        // Waits up to 100 seconds for the run's log row to reach a finished status.
        var run = await env.FinishedRunAsync(schedule.JobId, TimeSpan.FromSeconds(100));

        // The skip is checked against the licence service's current state, so the expected text
        // comes from the same source as the run's error.
        var licence = env.Get<ILicenseService>().Current;
        Assert.False(licence.IsRunAllowed);
        Assert.Equal((ExecutionStatus.Skipped, licence.DisplayMessage), (run.Status, run.ErrorMessage));
        // The skipped firing leaves exactly one log row, and no backup folder, upload or mail.
        Assert.Single(await env.LogsAsync(schedule.JobId));
        Assert.False(Directory.Exists(Path.Combine(env.Folder, "bak")));
        Assert.Empty(env.Portal.Files);
        var after = await env.ReloadAsync(schedule.JobId);
        // A skipped run leaves LastStatus and LastRunAt untouched.
        Assert.Equal((null, null), (after.LastStatus, after.LastRunAt));
        Assert.Equal(0, env.Mail.ReceivedEmailCount);
    }

    [Fact]
    public async Task Backup_run_keeps_the_weekday_copy_verifies_zips_uploads_and_leaves_a_success_row()
    {
        // The executor is called directly below, so no Quartz trigger is needed and the host stays
        // unstarted.
        await using var env = await CoreHost.StartAsync(_sql, startHost: false);
        var schedule = await env.AddScheduleAsync("Nightly", s =>
        {
            (s.IsDaily, s.OrganizeByDay, s.DailyCopyDays, s.VerifyBackupAfterCreation) = (true, true, DaysOfWeekFlags.All, true);
            (s.CompressionType, s.UploadToSsp, s.SspCredentialId) = (CompressionType.Zip, true, env.CredentialId);
        });

        // The call goes through the executor's own scope, as a scheduled run would, and returns
        // the result with the log id and paths.
        var result = await env.InScopeAsync<BackupJobExecutor, BackupExecutionResult>(e => e.RunAsync(schedule.JobId, default, null, null));

        Assert.True(result.Success, result.ErrorMessage);
        var run = Assert.Single(await env.LogsAsync(schedule.JobId));
        Assert.Equal(ExecutionStatus.Success, run.Status);
        // The file on disk must exist and match the size recorded in the log row.
        Assert.True(File.Exists(run.BackupFilePath) && new FileInfo(run.BackupFilePath!).Length == run.BackupFileSizeBytes);
        // The weekday copy path is built from the schedule, the main backup path and the run's
        // start time. The copy must be byte for byte the same.
        var copy = BackupPathBuilder.BuildWeekdayCopyPath(schedule, run.BackupFilePath!, run.StartedAt);
        Assert.Equal(File.ReadAllBytes(run.BackupFilePath!), File.ReadAllBytes(copy));
        Assert.True(File.Exists(run.ZipFilePath));
        var uploaded = Assert.Single(env.Portal.Files);
        // The zip reaches the portal as "Sales.zip", and the log's SspFileId equals the portal
        // file's hash.
        Assert.Equal(("Sales.zip", UploadStatus.Success, uploaded.Hash), (uploaded.Name, run.UploadStatus, run.SspFileId));
        Assert.Equal(File.ReadAllBytes(run.ZipFilePath!), File.ReadAllBytes(uploaded.Path));
        // A successful run puts the schedule back to Idle.
        Assert.Equal(JobStatus.Idle, (await env.ReloadAsync(schedule.JobId)).LastStatus);
        Assert.Equal(0, env.Mail.ReceivedEmailCount);
    }

    [Fact]
    public async Task Failing_backup_records_the_error_marks_the_schedule_failed_and_mails_one_alert()
    {
        // The host is started here, unlike the other direct runs in this class.
        await using var env = await CoreHost.StartAsync(_sql);
        var schedule = await env.AddScheduleAsync("Gone", s => s.DatabaseName = "NoSuchDb");

        // "NoSuchDb" is not a database on the server, so the backup fails on the server side.
        var result = await env.InScopeAsync<BackupJobExecutor, BackupExecutionResult>(e => e.RunAsync(schedule.JobId, default, null, null));

        var run = Assert.Single(await env.LogsAsync(schedule.JobId));
        // The result's LogId points at the same row the log query returns.
        Assert.Equal((false, ExecutionStatus.Failed, run.LogId), (result.Success, run.Status, result.LogId!.Value));
        Assert.Contains("Database 'NoSuchDb' does not exist", run.ErrorMessage);
        // No backup file is left behind after the failure.
        Assert.False(File.Exists(run.BackupFilePath));
        var after = await env.ReloadAsync(schedule.JobId);
        Assert.Equal((JobStatus.Failed, run.ErrorMessage), (after.LastStatus, after.LastErrorMessage));
        // Exactly one alert is sent. It names the schedule in the subject and the database in the
        // body.
        var mail = Assert.Single(env.Mail.ReceivedEmail);
        Assert.Contains("Gone", mail.Subject);
        Assert.Contains("NoSuchDb", mail.MessageParts[0].BodyData);
    }

    [Fact]
    public async Task Upload_folder_schedule_uploads_the_matching_files_and_deletes_them_when_asked()
    {
        await using var env = await CoreHost.StartAsync(_sql, startHost: false);
        // The source folder lives under the host's own folder, so each test gets a fresh one.
        var source = Directory.CreateDirectory(Path.Combine(env.Folder, "outbox")).FullName;
        File.WriteAllText(Path.Combine(source, "a.csv"), "one");
        // "b.csv" sits in the subfolder "Evening", to show that matching goes into subfolders.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(source, "Evening")).FullName, "b.csv"), "two");
        // "skip.txt" does not match "*.csv", so it must be neither uploaded nor deleted.
        File.WriteAllText(Path.Combine(source, "skip.txt"), "three");
        var schedule = await env.AddScheduleAsync("Outbox", s =>
        {
            (s.JobKind, s.SourceFolderPath, s.FilePattern, s.DeleteAfterUpload) = (JobKind.UploadFolder, source, "*.csv", true);
            (s.UploadToSsp, s.SspCredentialId) = (true, env.CredentialId);
        });

        // Runs once, directly, without Quartz.
        var result = await env.InScopeAsync<BackupJobExecutor, BackupExecutionResult>(e => e.RunAsync(schedule.JobId, default, null, null));

        Assert.True(result.Success, result.ErrorMessage);
        // Both csv files are uploaded, including the one in the subfolder. The names are sorted
        // because upload order is not checked.
        Assert.Equal(["a.csv", "b.csv"], env.Portal.Files.Select(f => f.Name).Order());
        // Only "skip.txt" is left anywhere under the source. GetFiles lists files only, so the
        // empty "Evening" folder doesn't count.
        Assert.Equal(["skip.txt"], Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        Assert.Equal(UploadStatus.Success, Assert.Single(await env.LogsAsync(schedule.JobId)).UploadStatus);
    }
}

/// <summary>A day that is not ticked (its own class, so its wait for the cron minute runs beside the other tests).</summary>
public sealed class SkippedDayTests : IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// The class holds one slow test so it can run beside the others.
    /// </summary>
    private readonly SqlServerStandInFixture _sql;
    public SkippedDayTests(SqlServerStandInFixture sql) => _sql = sql;

    [Fact]
    public async Task A_firing_on_a_day_that_is_not_ticked_is_skipped()
    {
        // The host is started so Quartz fires the trigger.
        await using var env = await CoreHost.StartAsync(_sql);
        // Three days ahead: neither today nor the day a slot near midnight serves.
        var otherDay = BackupPathBuilder.DayFlag(MalaysiaTime.Now.AddDays(3).DayOfWeek);
        // The schedule is ticked only for that other day, with a fire time within the next 70
        // seconds.
        var schedule = await env.AddScheduleAsync("Other day only", s => (s.DaysOfWeek, s.FixedTime) = (otherDay, ScheduledRunTests.NextFireMinute()));
        var scheduler = await env.Get<ISchedulerFactory>().GetScheduler();
        await env.Get<SchedulerHost>().SyncSchedulesAsync(default);
        // Triggers are keyed "trigger-{JobId}" in the group "smartscheduler".
        var trigger = new TriggerKey($"trigger-{schedule.JobId}", "smartscheduler");

        // Polls every 500 ms, up to 200 times (about 100 seconds), until Quartz records a previous
        // fire time.
        for (var i = 0; i < 200 && (await scheduler.GetTrigger(trigger))!.GetPreviousFireTimeUtc() is null; i++) await Task.Delay(500);
        // The extra second and the wait for no executing jobs let the fired job finish before
        // anything is checked.
        await Task.Delay(1000);
        while ((await scheduler.GetCurrentlyExecutingJobs()).Count > 0) await Task.Delay(200);

        // The trigger fired, yet it left no log row and no status: an unticked day is skipped
        // without a trace.
        Assert.NotNull((await scheduler.GetTrigger(trigger))!.GetPreviousFireTimeUtc());
        Assert.Empty(await env.LogsAsync(schedule.JobId));
        Assert.Null((await env.ReloadAsync(schedule.JobId)).LastStatus);
    }
}

/// <summary>Pause all holds the triggers (their own class, so its wait runs beside the other tests).</summary>
public sealed class PauseResumeTests : IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// The class holds one slow test so it can run beside the others.
    /// </summary>
    private readonly SqlServerStandInFixture _sql;
    public PauseResumeTests(SqlServerStandInFixture sql) => _sql = sql;

    [Fact]
    public async Task Pause_holds_every_trigger_resume_releases_them_and_a_slot_missed_while_paused_is_skipped()
    {
        // The host is started so the triggers are live while paused and resumed.
        await using var env = await CoreHost.StartAsync(_sql);
        // An EveryNHours schedule with 6 hours and no fixed time becomes a simple trigger
        // repeating every 6 hours.
        var interval = await env.AddScheduleAsync("Every 6 hours", s => (s.ScheduleType, s.FixedTime, s.IntervalHours) = (ScheduleType.EveryNHours, null, 6m));
        var fixedTime = await env.AddScheduleAsync("Soon", s => s.FixedTime = ScheduledRunTests.NextFireMinute());
        var host = env.Get<SchedulerHost>();
        var scheduler = await env.Get<ISchedulerFactory>().GetScheduler();
        await host.SyncSchedulesAsync(default);
        // The keys are read after the sync, so they include both triggers.
        var keys = await scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals("smartscheduler"));
        // The cast works only because interval schedules are registered as simple triggers.
        var intervalTrigger = (ISimpleTrigger)(await scheduler.GetTrigger(new TriggerKey($"trigger-{interval.JobId}", "smartscheduler")))!;
        Assert.Equal(TimeSpan.FromHours(6), intervalTrigger.RepeatInterval);

        // PauseAllAsync must put every key into the Paused state.
        await host.PauseAllAsync();
        Assert.All(keys, k => Assert.Equal(TriggerState.Paused, scheduler.GetTriggerState(k).Result));
        // The fixed-time trigger's next fire time is taken while paused. The loop waits until 2
        // seconds past it, so that slot is missed.
        var due = (await scheduler.GetTrigger(new TriggerKey($"trigger-{fixedTime.JobId}", "smartscheduler")))!.GetNextFireTimeUtc()!.Value;
        while (DateTimeOffset.UtcNow < due.AddSeconds(2)) await Task.Delay(500);
        // After the resume, the 2-second delay gives Quartz time to fire the missed slot, if it
        // would.
        await host.ResumeAllAsync();
        await Task.Delay(2000);

        Assert.All(keys, k => Assert.Equal(TriggerState.Normal, scheduler.GetTriggerState(k).Result));
        // No log row means the slot missed while paused was not run late after the resume.
        Assert.Empty(await env.LogsAsync(fixedTime.JobId));
        var next = (await scheduler.GetTrigger(new TriggerKey($"trigger-{fixedTime.JobId}", "smartscheduler")))!.GetNextFireTimeUtc();
        // A next fire time more than 23 hours after the missed slot means the trigger moved on to
        // the next day's run.
        Assert.True(next > due.AddHours(23));
    }
}

/// <summary>Run now: one schedule, or several through the queue behind the concurrency limit.</summary>
public sealed class RunNowTests : IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// The class holds run-now tests so they can run beside the others.
    /// </summary>
    private readonly SqlServerStandInFixture _sql;
    public RunNowTests(SqlServerStandInFixture sql) => _sql = sql;

    [Fact]
    public async Task A_run_waits_for_a_free_slot_under_the_limit_then_backs_up()
    {
        // The host is not started. The run goes through the executor and the queue directly.
        await using var env = await CoreHost.StartAsync(_sql, startHost: false);
        var schedule = await env.AddScheduleAsync("Manual");
        var concurrency = env.Get<JobConcurrencyCoordinator>();
        // Turns the limit on with room for only one job.
        await concurrency.SaveAsync(true, 1);
        var states = new Reports<JobQueueState>();

        // Taking the only slot forces the next run to wait. The returned handle gives the slot
        // back when disposed.
        var busy = await concurrency.AcquireAsync(0);
        // Not awaited, so the run starts while the slot is still held.
        var running = env.InScopeAsync<BackupJobExecutor, BackupExecutionResult>(e => e.RunAsync(schedule.JobId, default, states, null));
        // While waiting, the coordinator counts one waiting job, and no log row exists yet.
        await WaitUntilAsync(() => concurrency.Snapshot.WaitingJobs == 1);
        Assert.Empty(await env.LogsAsync(schedule.JobId));
        // Releasing the slot lets the waiting run go on to back up.
        busy.Dispose();
        var result = await running;

        Assert.True(result.Success, result.ErrorMessage);
        // Progress reports Waiting first, then Running.
        Assert.Equal([JobQueueState.Waiting, JobQueueState.Running], states.Values);
        Assert.Equal(new FileInfo(result.BackupFilePath!).Length, result.BackupSizeBytes);
        Assert.Equal(ExecutionStatus.Success, Assert.Single(await env.LogsAsync(schedule.JobId)).Status);
    }

    [Fact]
    public async Task Queue_runs_each_schedule_in_turn_and_stop_drops_the_waiting_ones()
    {
        await using var env = await CoreHost.StartAsync(_sql, startHost: false);
        var first = await env.AddScheduleAsync("First");
        var second = await env.AddScheduleAsync("Second");
        var third = await env.AddScheduleAsync("Third");
        // Stop is called from StateChanged, so it takes effect while the second schedule is
        // current.
        var queue = env.Get<ManualRunQueue>();
        // Stop is pressed while the second one is the current run.
        queue.StateChanged += (_, s) => { if (s.CurrentJobId == second.JobId && !s.IsStopping) queue.Stop(); };

        // The three schedules are queued in this order and run one at a time.
        queue.Enqueue([new(first.JobId, first.Name), new(second.JobId, second.Name), new(third.JobId, third.Name)]);
        // Completion finishes when the queue is done or stopped.
        await queue.Completion;

        // Without a licence each run that starts is recorded as skipped, with the licence's text.
        var message = env.Get<ILicenseService>().Current.DisplayMessage;
        // Each started schedule has exactly one row, and the lower LogId shows the first ran
        // before the second.
        var firstRun = Assert.Single(await env.LogsAsync(first.JobId));
        var secondRun = Assert.Single(await env.LogsAsync(second.JobId));
        Assert.True(firstRun.LogId < secondRun.LogId);
        Assert.All([firstRun, secondRun], r => Assert.Equal((ExecutionStatus.Skipped, message), (r.Status, r.ErrorMessage)));
        // The third schedule was dropped by Stop before it started, so it has no log row.
        Assert.Empty(await env.LogsAsync(third.JobId));
        var done = queue.Snapshot;
        // The two skipped runs count as failures and the third as dropped, with the queue marked
        // as stopped.
        Assert.Equal((true, 2, 1), (done.WasStopped, done.Failed, done.Dropped));
        // Each failure's reason is the licence message.
        Assert.All(done.Failures, f => Assert.Equal(message, f.Reason));
    }

    /// <summary>
    /// Polls the condition up to 100 times, 100 ms apart (about 10 seconds).
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        // Asserts again after the loop, so a timeout fails the test instead of passing silently.
        Assert.True(condition());
    }
}

/// <summary>Settings → simultaneous jobs and history retention, and the background cleanup.</summary>
public sealed class ExecutionSettingsTests : IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// Covers the settings for simultaneous jobs and history retention, and the background cleanup.
    /// </summary>
    private readonly SqlServerStandInFixture _sql;
    public ExecutionSettingsTests(SqlServerStandInFixture sql) => _sql = sql;

    [Fact]
    public void Every_service_the_core_registers_resolves()
    {
        // Builds a full host from AddSmartSchedulerCore without starting it.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Services.AddSmartSchedulerCore("Data Source=unused.db", _sql.ConnectionString);
        // ValidateOnBuild makes Build fail on any registration that cannot be built.
        // ValidateScopes also rejects scoped services taken from the root provider.
        builder.ConfigureContainer(new DefaultServiceProviderFactory(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true }));
        // Build runs the validation, and disposing right away keeps any hosted service from
        // starting.
        builder.Build().Dispose();
    }

    [Fact]
    public async Task Simultaneous_jobs_limit_is_saved_from_1_to_5_and_6_is_refused()
    {
        await using var env = await CoreHost.StartAsync(_sql, startHost: false);
        var concurrency = env.Get<JobConcurrencyCoordinator>();

        // 5 is the top of the allowed range, so it is saved.
        await concurrency.SaveAsync(true, 5);
        // 6 is out of range and throws before anything changes.
        var refused = await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => concurrency.SaveAsync(true, 6));

        // StartsWith is used because ArgumentOutOfRangeException adds the parameter name after the
        // message.
        Assert.StartsWith("Maximum simultaneous jobs must be between 1 and 5.", refused.Message);
        Assert.Equal((true, 5), (concurrency.Snapshot.IsLimitEnabled, concurrency.Snapshot.MaxConcurrentJobs));
        // A new coordinator built from the same scope factory reads the limit back from storage,
        // which shows that 5 was stored and not just kept in memory.
        var reread = new JobConcurrencyCoordinator(env.Get<IServiceScopeFactory>(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<JobConcurrencyCoordinator>.Instance);
        Assert.Equal(5, (await reread.LoadAsync()).MaxConcurrentJobs);
    }

    [Fact]
    public async Task Background_cleanup_deletes_history_older_than_the_kept_days_but_not_running_rows()
    {
        await using var env = await CoreHost.StartAsync(_sql, startHost: false);
        // 40 days back is beyond the 30-day retention set below.
        var old = MalaysiaTime.Now.AddDays(-40);
        await env.InScopeAsync<SchedulerDbContext>(async db =>
        {
            // One old finished row, one old Running row and one recent row. Only the first should
            // go.
            db.ExecutionLogs.AddRange(
                new ExecutionLog { DatabaseName = "old", StartedAt = old, Status = ExecutionStatus.Success },
                new ExecutionLog { DatabaseName = "old running", StartedAt = old, Status = ExecutionStatus.Running },
                new ExecutionLog { DatabaseName = "recent", StartedAt = MalaysiaTime.Now.AddDays(-2), Status = ExecutionStatus.Failed });
            await db.SaveChangesAsync();
        });
        // Before a retention period is saved, cleanup deletes nothing and returns 0.
        Assert.Equal(0, await env.InScopeAsync<LogRetentionService, int>(r => r.RunCleanupNowAsync()));
        // Keeps history for 30 days.
        await env.InScopeAsync<LogRetentionService>(r => r.SaveRetentionDaysAsync(30));

        // Starting the host starts the background cleanup.
        await env.Host.StartAsync();
        string?[] left = [];
        // Polls every 500 ms, up to 40 times (about 20 seconds), until two rows remain.
        for (var i = 0; i < 40 && left.Length != 2; i++)
        {
            await Task.Delay(500);
            left = await env.InScopeAsync<SchedulerDbContext, string?[]>(db => db.ExecutionLogs.Select(l => l.DatabaseName).ToArrayAsync());
        }

        // The old Running row stays even though it is older than the limit. Only the old finished
        // row is gone.
        Assert.Equal(["old running", "recent"], left.Order());
    }
}
