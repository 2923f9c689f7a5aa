/*
 * Backs the dashboard page: each refresh opens its own service scope, reads schedules and
 * execution logs from SchedulerDbContext, and rebuilds the headline counters, the daily run-trend
 * bars, the status donut, the schedule-health cards and the Recent Runs list. A
 * Background-priority DispatcherTimer polls two cheap queries (any running job, newest LogId) and
 * only triggers a refresh when something changed or a job or upload retry is live. IsBusy keeps
 * refreshes from overlapping, and _analyticsRefreshPending holds a request that arrives
 * mid-refresh so it runs once the current one finishes. Selecting a schedule-health card rebuilds
 * the duration and size charts from that job's logs, and the upload retry command reports through
 * the shared UploadProgressTracker and a details dialog.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.App.Views;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Execution;
using SmartScheduler.Core.Preferences;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;

namespace SmartScheduler.App.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Every refresh, tick and retry creates and disposes its own scope, so no DbContext instance
    /// outlives a single operation.
    /// </summary>
    private readonly IServiceScopeFactoryAdapter _scopes;
    // SSP upload progress tracker is shared between scheduler (which
    // reports into it) and dashboard (which reads from it) so the Live Activity
    // panel can show a live RunningUploading progress bar.
    private readonly UploadProgressTracker _progressTracker;
    /// <summary>
    /// Timer interval while a job is running or an upload retry is active; the tick switches
    /// between this and IdleRefresh.
    /// </summary>
    private static readonly TimeSpan FastRefresh = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan IdleRefresh = TimeSpan.FromSeconds(2);
    private readonly UiPreferences _preferences;
    private readonly ILogger<DashboardViewModel> _logger;
    /// <summary>
    /// Index 2 (14 days) is the default wherever a stored or selected range is missing, and the
    /// 30-day entry gets its own success-rate label in UpdateTrendRangePresentation.
    /// </summary>
    private static readonly DashboardRangeOption[] RangeOptions =
    [
        new("3 days", 3),
        new("7 days", 7),
        new("14 days", 14),
        new("1 month", 30)
    ];

    public IReadOnlyList<DashboardRangeOption> TrendRangeOptions => RangeOptions;

    /// <summary>
    /// These four counters are only recomputed on a refresh that includes analytics; a live tick
    /// during a running job leaves them at their last values.
    /// </summary>
    [ObservableProperty] private int totalJobs;
    [ObservableProperty] private int enabledJobs;
    [ObservableProperty] private int runsToday;
    [ObservableProperty] private int issuesToday;

    // Guard flag prevents a second refresh being started while
    // one is already in progress. Without this, rapid button clicks or a slow SSP
    // response can stack up simultaneous queries that overwrite each other's results.
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Besides blocking a second retry, this flag switches the timer to FastRefresh and forces a
    /// refresh on every tick until the retry ends.
    /// </summary>
    [ObservableProperty] private bool isRetryingUpload;
    /// <summary>
    /// Changing this property rebuilds DurationTrend and SizeTrend from the selected card's
    /// RecentLogs.
    /// </summary>
    [ObservableProperty] private DashboardScheduleHealth? selectedScheduleHealth;
    [ObservableProperty] private bool hasDurationTrend;
    [ObservableProperty] private bool hasSizeTrend;
    /// <summary>
    /// The donut fields below are all written together by RebuildStatusDistribution and describe
    /// the selected range with Skipped runs left out.
    /// </summary>
    [ObservableProperty] private int statusDistributionTotal;
    [ObservableProperty] private int trendSuccessCount;
    [ObservableProperty] private int trendPartialCount;
    [ObservableProperty] private int trendFailedCount;
    [ObservableProperty] private bool hasStatusDistribution;
    /// <summary>
    /// Set at the end of each successful refresh; the tick also refreshes while this is still true,
    /// so the first tick after a job finishes runs one more refresh that clears the running badge.
    /// </summary>
    [ObservableProperty] private bool isAnyJobRunning;

    // AUTO-REFRESH: keep the Dashboard's live numbers current without requiring a
    // manual refresh or focus-clicking.
    private readonly DispatcherTimer _autoRefreshTimer;
    /// <summary>
    /// Separate from IsBusy because the tick runs two queries before RefreshCoreAsync sets IsBusy,
    /// and the timer can fire again while those awaits are pending.
    /// </summary>
    private bool _autoRefreshInFlight;
    /// <summary>
    /// Set when a refresh is asked for while one is running; RefreshCoreAsync consumes it in its
    /// finally block and starts a full refresh.
    /// </summary>
    private bool _analyticsRefreshPending;
    /// <summary>
    /// Newest LogId seen by the last successful refresh, null when the log table was empty; the
    /// tick compares against it to skip refreshes when no log was added.
    /// </summary>
    private long? _shownLatestLogId;

    /// <summary>
    /// This initial value is replaced in the constructor by the stored preference.
    /// </summary>
    [ObservableProperty]
    private DashboardRangeOption selectedTrendRange = RangeOptions[2];

    /// <summary>
    /// Runs on every user change of the range: the titles update at once, the choice is saved
    /// without awaiting, and the data reload either starts now or waits for the running refresh.
    /// </summary>
    partial void OnSelectedTrendRangeChanged(DashboardRangeOption value)
    {
        UpdateTrendRangePresentation(value);
        // Not awaited; PersistTrendRangeAsync catches and logs its own failures, so a save error
        // never reaches the UI.
        _ = PersistTrendRangeAsync(value.Days);

        if (IsBusy)
            _analyticsRefreshPending = true;
        else
            _ = RefreshAsync();
    }

    /// <summary>
    /// A null selection passes an empty list, which clears both metric charts and sets their Has
    /// flags to false.
    /// </summary>
    partial void OnSelectedScheduleHealthChanged(DashboardScheduleHealth? value)
    {
        RebuildMetricTrends(value?.RecentLogs ?? Array.Empty<ExecutionLog>());
    }

    /// <summary>
    /// These defaults match the 14-day option and are overwritten by UpdateTrendRangePresentation
    /// in the constructor.
    /// </summary>
    [ObservableProperty] private string trendRangeTitle = "Run health — last 14 days";
    [ObservableProperty] private string trendSuccessRateLabel = "14-day success rate";
    [ObservableProperty] private string trendSuccessRate = "—";
    [ObservableProperty] private double trendChartMinWidth = 620;
    [ObservableProperty] private string lastSyncStatus = "Not yet refreshed";
    [ObservableProperty] private string statusDistributionSummary = "No completed runs in the selected range.";

    // Recent Runs is held in an ObservableCollection so VirtualizingStackPanel
    // can recycle row visuals.
    public ObservableCollection<ExecutionLog> RecentRuns { get; } = new();
    public ObservableCollection<DashboardTrendPoint> RunTrend { get; } = new();
    public ObservableCollection<DashboardScheduleHealth> ScheduleHealth { get; } = new();
    public ObservableCollection<DashboardMetricPoint> DurationTrend { get; } = new();
    public ObservableCollection<DashboardMetricPoint> SizeTrend { get; } = new();
    public ObservableCollection<DashboardDonutSegment> StatusDistribution { get; } = new();

    /// <summary>
    /// Loads the saved range, starts the auto-refresh timer and kicks off the first load without
    /// waiting for it.
    /// </summary>
    public DashboardViewModel(
        IServiceScopeFactoryAdapter scopes,
        UploadProgressTracker progressTracker,
        UiPreferences preferences,
        ILogger<DashboardViewModel> logger)
    {
        _scopes = scopes;
        _progressTracker = progressTracker;
        _preferences = preferences;
        _logger = logger;
        // Assigns the backing field directly, so OnSelectedTrendRangeChanged does not run: the
        // value is not saved back and no extra refresh is started. A stored day count that matches
        // no option falls back to 14 days.
        selectedTrendRange = RangeOptions.FirstOrDefault(x => x.Days == preferences.DashboardRangeDays) ?? RangeOptions[2];
        // Needed because the change hook was bypassed above, so the titles would otherwise keep
        // their field defaults.
        UpdateTrendRangePresentation(selectedTrendRange);
        // Background priority lets input and rendering run ahead of the tick on the dispatcher.
        _autoRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            // Fast while a job is running or upload is retrying; slow when idle.
            Interval = IdleRefresh
        };
        // The handler is an async lambda, so any exception escaping it would have no caller to
        // catch it; OnAutoRefreshTickAsync catches everything itself.
        _autoRefreshTimer.Tick += async (_, _) => await OnAutoRefreshTickAsync();
        _autoRefreshTimer.Start();
        // Fire-and-forget: the constructor returns before data arrives, and RefreshCoreAsync
        // reports its own failures through LastSyncStatus.
        _ = RefreshAsync();
    }

    /// <summary>
    /// One auto-refresh tick. Skips when a refresh is already in flight, when the
    /// view is currently busy, when auto-refresh is turned off, or when nothing has
    /// changed since the last refresh (checked via a cheap MAX(LogId) query). When
    /// there IS a change it runs a refresh, driven by a UI-thread DispatcherTimer.
    /// DB-only — does NOT touch the network.
    /// </summary>
    private async Task OnAutoRefreshTickAsync()
    {
        // Skipping here, before any query, keeps ticks from queueing up behind a slow refresh.
        if (_autoRefreshInFlight || IsBusy) return;
        _autoRefreshInFlight = true;
        try
        {
            using var scope = _scopes.CreateScope();
            // The preference is read from a fresh scope on each tick, so toggling auto-refresh
            // takes effect on the next tick; this early return still clears the in-flight flag in
            // finally.
            if (!scope.GetRequiredService<UiPreferences>().AutoRefreshEnabled) return;
            var db = scope.GetRequiredService<SchedulerDbContext>();
            // Fast detector: any running job forces a refresh every tick so the
            // running badge, upload progress bar, and auto-retry countdown update
            // live. When nothing is running a single latest-LogId comparison skips
            // the dashboard refresh unless something changed.
            var anyRunning = await db.Schedules.AsNoTracking()
                .AnyAsync(s => s.LastStatus == JobStatus.Running);
            // Casting to long? makes MaxAsync return null on an empty table instead of throwing.
            var latestLogId = await db.ExecutionLogs.MaxAsync(l => (long?)l.LogId);

            // Example: no job running and no retry gives a 2 s interval; as soon as a tick sees a
            // running job it drops to 500 ms.
            var interval = anyRunning || IsRetryingUpload ? FastRefresh : IdleRefresh;
            if (_autoRefreshTimer.Interval != interval) _autoRefreshTimer.Interval = interval;
            // Skips only when everything is idle and the newest LogId matches the one last shown,
            // e.g. 412 both times; a new log (413) or any live activity forces a refresh.
            if (!anyRunning && !IsAnyJobRunning && !IsRetryingUpload && latestLogId == _shownLatestLogId) return;

            // While a job runs only the Recent Runs and live state reload, so the 500 ms ticks
            // avoid the heavier aggregate and history queries.
            await RefreshCoreAsync(includeAnalytics: !anyRunning);
        }
        catch (Exception ex)
        {
            // Never let a background refresh tick crash the UI — log and move on.
            _logger.LogDebug(ex, "Dashboard auto-refresh tick failed.");
        }
        finally
        {
            _autoRefreshInFlight = false;
        }
    }

    /// <summary>
    /// The command and manual entry point always rebuild the analytics as well.
    /// </summary>
    [RelayCommand]
    public Task RefreshAsync() => RefreshCoreAsync(includeAnalytics: true);

    /// <summary>
    /// Reactive entry point used when a log is added OUTSIDE this page's own
    /// timer — e.g. a manual "Run Now" on the Schedules page or a watcher-driven
    /// automated run — so the Dashboard stays in sync without the user having to
    /// navigate to another page and back. If a refresh is already in flight,
    /// remembers the request and runs once it settles rather than dropping it.
    /// </summary>
    public void RequestRefresh()
    {
        // Queues instead of dropping, since RefreshCoreAsync would return immediately while IsBusy
        // is set.
        if (IsBusy)
        {
            _analyticsRefreshPending = true;
            return;
        }
        _ = RefreshAsync();
    }

    private async Task RefreshCoreAsync(bool includeAnalytics)
    {
        // The check and the set have no await between them, so a second caller on the dispatcher
        // sees IsBusy already true.
        if (IsBusy) return;
        IsBusy = true;

        try
        {
            // The scope and its DbContext are disposed when this try block ends, including when a
            // query throws.
            using var scope = _scopes.CreateScope();
            var db = scope.GetRequiredService<SchedulerDbContext>();

            // Fast sentinel: is any job currently in flight? If yes, this guarantees
            // a refresh this tick so the Live Activity badges / progress bar update.
            var anyRunning = await db.Schedules.AsNoTracking()
                .AnyAsync(s => s.LastStatus == JobStatus.Running);

            // Fast sentinel: the newest log id overall — changes whenever ANY job
            // (manual, scheduled, or a reactive watcher-driven run) finishes.
            var latestLogId = await db.ExecutionLogs.MaxAsync(l => (long?)l.LogId);

            // While a job is running, a live tick skips the aggregates and only
            // refreshes the recent runs below.
            if (includeAnalytics || !anyRunning)
            {
                // Ordered by name so the health rows have a stable base order before
                // RebuildScheduleHealth re-sorts them.
                var schedules = await db.Schedules
                    .AsNoTracking()
                    .OrderBy(s => s.Name)
                    .ToListAsync();

                // TotalJobs and EnabledJobs come from the same schedule list, so the two always
                // agree.
                TotalJobs = schedules.Count;
                EnabledJobs = schedules.Count(s => s.IsEnabled);

                var today = MalaysiaTime.Today;
                var trendDays = SelectedTrendRange.Days;
                // The window counts today as its first day: for 14 days trendStart is today minus
                // 13 days, giving 14 calendar buckets ending today.
                var trendStart = today.AddDays(1 - trendDays);
                // Only (StartedAt, Status) is read here, so selecting those two
                // columns keeps the rows transferred for the range small.
                var trendRows = await db.ExecutionLogs
                    .AsNoTracking()
                    .Where(l => l.StartedAt >= trendStart)
                    .Select(l => new { l.StartedAt, l.Status })
                    .ToListAsync();

                // RunsToday counts every status, Skipped included, while IssuesToday counts only
                // Failed and SuccessWithError.
                RunsToday = trendRows.Count(l => l.StartedAt >= today);
                IssuesToday = trendRows.Count(l => l.StartedAt >= today &&
                                                   (l.Status == ExecutionStatus.Failed ||
                                                    l.Status == ExecutionStatus.SuccessWithError));
                // Skipped runs are left out of the success rate; any other status besides the
                // three counted below stays in the denominator. Example: 8 success, 1 partial, 1
                // failed and 2 skipped give 10 rows and "80%".
                var recentTrendRows = trendRows.Where(l => l.Status != ExecutionStatus.Skipped).ToList();
                var headlineSuccess = recentTrendRows.Count(l => l.Status == ExecutionStatus.Success);
                var headlinePartial = recentTrendRows.Count(l => l.Status == ExecutionStatus.SuccessWithError);
                var headlineFailed = recentTrendRows.Count(l => l.Status == ExecutionStatus.Failed);
                // The "0.#" format keeps one decimal only when needed, e.g. 2 of 3 shows "66.7%"
                // and 4 of 4 shows "100%".
                TrendSuccessRate = recentTrendRows.Count == 0
                    ? "—"
                    : $"{headlineSuccess * 100.0 / recentTrendRows.Count:0.#}%";

                // The donut uses the same counts as the headline rate, so the two stay consistent.
                RebuildStatusDistribution(headlineSuccess, headlinePartial, headlineFailed);

                // Builds one bucket per calendar day, including days with no runs, by matching
                // StartedAt.Date to each day; every day scans the full row list.
                var trendByDate = Enumerable.Range(0, trendDays)
                    .Select(offset => new
                    {
                        Date = trendStart.AddDays(offset),
                        Logs = trendRows.Where(l => l.StartedAt.Date == trendStart.AddDays(offset)).ToList()
                    })
                    .Select(d => new
                    {
                        d.Date,
                        Success = d.Logs.Count(l => l.Status == ExecutionStatus.Success),
                        Partial = d.Logs.Count(l => l.Status == ExecutionStatus.SuccessWithError),
                        Failed = d.Logs.Count(l => l.Status == ExecutionStatus.Failed)
                    })
                    .ToList();

                // Heights are percentages of the busiest day, floored at 1 so an empty range does
                // not divide by zero. Example: busiest day 20 runs, a day with 5 successes gets a
                // 25 success bar.
                var maxDailyRuns = Math.Max(1, trendByDate.Max(d => d.Success + d.Partial + d.Failed));
                RunTrend.Clear();
                foreach (var day in trendByDate)
                {
                    // Each point is rebuilt from scratch; the label is the short day/month and the
                    // last argument is the hover text with raw counts.
                    RunTrend.Add(new DashboardTrendPoint(
                        day.Date.ToString("dd/MM"),
                        day.Success * 100.0 / maxDailyRuns,
                        day.Partial * 100.0 / maxDailyRuns,
                        day.Failed * 100.0 / maxDailyRuns,
                        $"{day.Date:ddd, dd MMM}: {day.Success} success, {day.Partial} partial, {day.Failed} failed"));
                }

                // Schedule health and metric trends need the per-job log history, so a
                // dedicated query feeds BOTH the schedule-health cards AND the metric
                // trend charts below from the same log set.
                var healthHistory = await db.ExecutionLogs
                    .AsNoTracking()
                    .Where(l => l.JobId != null)
                    .OrderByDescending(l => l.StartedAt)
                    .Take(2000)
                    .ToListAsync();
                // This also resets SelectedScheduleHealth, which in turn rebuilds the metric
                // charts for the selected job.
                RebuildScheduleHealth(schedules, healthHistory);
            }

            // Recent runs feeds the Recent Runs + Live Activity panels below. It always
            // includes Job so the name column can show the schedule's name.
            var recentRuns = await db.ExecutionLogs
                .AsNoTracking()
                .Include(l => l.Job)
                .OrderByDescending(l => l.StartedAt)
                .Take(15)
                .ToListAsync();

            // AsNoTracking entities carry no live UI state. Populate the transient UI
            // strings here and refresh them for every row on each tick, re-deriving
            // them from the tracker so the display always catches up.
            foreach (var log in recentRuns)
            {
                // Tracker state is keyed by LogId and may have no entry for a row; the formatting
                // helpers receive both the entry and the stored status, so each row gets its text
                // from live progress or the saved columns.
                var entry = _progressTracker.Get(log.LogId);
                log.UploadDisplayText = UploadProgressTracker.FormatDisplayText(entry, log.UploadStatus);
                log.UploadProgressPercent = UploadProgressTracker.GetPercent(entry);
                log.HasLiveUploadProgress = UploadProgressTracker.HasLiveProgress(entry, log.UploadStatus);
                // Retry eligibility is recomputed on every refresh, so a row's retry button
                // follows the log's current state.
                log.CanRetryUpload = BackupRetryService.CanRetry(log);
                // The zip and backup display strings are refreshed in the same way as
                // UploadDisplayText above, from the tracker entry when one exists and
                // from the DB byte columns otherwise.
                log.ZipDisplayText = UploadProgressTracker.FormatZipDisplayText(_progressTracker.GetZip(log.LogId), log.ZipFileSizeBytes);
                log.BackupDisplayText = UploadProgressTracker.FormatBackupDisplayText(_progressTracker.GetBackup(log.LogId), log.BackupFileSizeBytes);
            }

            // Clearing and refilling the same collection keeps the bound list instance, so the
            // view's recycled rows are reused.
            RecentRuns.Clear();
            foreach (var log in recentRuns) RecentRuns.Add(log);

            // Live Activity computed from data we already fetch
            IsAnyJobRunning = anyRunning || recentRuns.Any(r => HistoryViewModel.IsLiveRunningRow(r, _progressTracker));
            // Recorded only on a successful refresh; after a failure the old value stays, so the
            // next tick sees a difference and tries again.
            _shownLatestLogId = latestLogId;

            // Times come from MalaysiaTime, like the day boundaries used for the counters.
            LastSyncStatus = IsAnyJobRunning
                ? $"Refreshed {MalaysiaTime.Now:HH:mm:ss} — a job is currently running (auto-refresh on)."
                : $"Refreshed {MalaysiaTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the footer gets a one-line version from
            // ShortenError.
            _logger.LogError(ex, "Dashboard refresh failed.");
            LastSyncStatus = "Refresh failed: " + ShortenError(ex);
        }
        finally
        {
            // IsBusy is cleared before the pending check, otherwise the queued RefreshAsync would
            // see the flag and return at once.
            IsBusy = false;
            if (_analyticsRefreshPending)
            {
                _analyticsRefreshPending = false;
                // A queued request always runs as a full refresh with analytics, whichever caller
                // asked for it.
                _ = RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Bound per row, with the row's LogId as the parameter.
    /// </summary>
    [RelayCommand]
    private void ShowLogDetails(long logId)
    {
        // Falls back to the health cards' latest logs because a card may point at a log that is no
        // longer among the 15 recent runs; an unknown id does nothing.
        var log = RecentRuns.FirstOrDefault(l => l.LogId == logId)
             ?? ScheduleHealth.Select(h => h.LatestLog).FirstOrDefault(l => l?.LogId == logId);
        if (log is null) return;

        // The header line combines start time, database name and status; the body text comes from
        // HistoryViewModel.FormatLogDetails.
        var details =
            $"{log.StartedAt:yyyy-MM-dd HH:mm:ss}  •  {log.DatabaseName}  •  {log.Status}";

        // The dialog is parented to the main window when one exists.
        ErrorDetailsDialog.Show(
            System.Windows.Application.Current?.MainWindow,
            $"Execution log #{log.LogId}",
            details,
            HistoryViewModel.FormatLogDetails(log));
    }

    /// <summary>
    /// Retry an SSP upload-phase failure (backup already safely on disk).
    /// Shows a popup with full details when the retry fails.
    /// </summary>
    [RelayCommand]
    private async Task RetryUploadAsync(long logId)
    {
        // Refused while a refresh or another retry is running, and for non-positive ids.
        if (IsBusy || IsRetryingUpload || logId <= 0) return;

        // Setting this also switches the auto-refresh timer to the fast interval until the retry
        // ends.
        IsRetryingUpload = true;
        LastSyncStatus = $"Retrying upload for log #{logId}...";

        try
        {
            using var scope = _scopes.CreateScope();
            var retry = scope.GetRequiredService<BackupRetryService>();
            var result = await retry.RetryUploadAsync(logId);

            // A failed result without an exception shows the service's message in the footer and
            // its full text in the dialog.
            if (!result.Success)
            {
                LastSyncStatus = $"Retry failed for log #{logId}: {result.ErrorMessage}";
                ErrorDetailsDialog.Show(
                    System.Windows.Application.Current?.MainWindow,
                    $"Upload retry failed for log #{logId}",
                    "Full error from SSP — Copy below to share with R&D, or hover the Error column for the same text.",
                    result.ErrorMessage ?? "(no error message)");
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown here are shown in full with the stack trace, as opposed to the
            // service's own failure message above.
            _logger.LogError(ex, "Dashboard retry upload threw");
            LastSyncStatus = $"Retry crashed: {ex.Message}";
            ErrorDetailsDialog.Show(
                System.Windows.Application.Current?.MainWindow,
                "Unexpected error during retry",
                "An exception was thrown locally before / after talking to SSP.",
                ex.ToString());
        }
        finally
        {
            // The flag is cleared before the reload so the UI shows the retry as finished, then a
            // full refresh is requested so the row reflects the retry outcome.
            IsRetryingUpload = false;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Reduces an exception message to at most 120 characters: first non-empty line, then the text
    /// before its first dot. Example: "Timeout expired. The operation..." becomes "Timeout
    /// expired"; longer text keeps 117 characters plus "...".
    /// </summary>
    private static string ShortenError(Exception ex)
    {
        // Dashboard footer shows a single-line status.
        var firstLine = (ex.Message ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim() ?? "Unknown error";
        var firstSentence = firstLine.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim() ?? firstLine;
        return firstSentence.Length > 120 ? firstSentence[..117] + "..." : firstSentence;
    }

    /// <summary>
    /// Updates only the captions and chart width; the data is reloaded separately by the caller.
    /// </summary>
    private void UpdateTrendRangePresentation(DashboardRangeOption value)
    {
        TrendRangeTitle = $"Run health — last {value.Label}";
        TrendSuccessRateLabel = value.Days == 30 ? "1-month success rate" : $"{value.Days}-day success rate";
        // Each day gets 32 px with a 620 px floor: 14 days gives 448 and stays at 620, while 30
        // days gives 960.
        TrendChartMinWidth = Math.Max(620, value.Days * 32);
    }

    /// <summary>
    /// Failures are logged as warnings and swallowed, so the chosen range still applies for this
    /// session even when it cannot be saved.
    /// </summary>
    private async Task PersistTrendRangeAsync(int days)
    {
        try { await _preferences.SetDashboardRangeDaysAsync(days); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not persist Dashboard statistics range."); }
    }

    /// <summary>
    /// Sets the counts, total and summary text, then builds one donut slice per non-zero status.
    /// </summary>
    private void RebuildStatusDistribution(int success, int partial, int failed)
    {
        StatusDistribution.Clear();
        TrendSuccessCount = success;
        TrendPartialCount = partial;
        TrendFailedCount = failed;
        StatusDistributionTotal = success + partial + failed;
        HasStatusDistribution = StatusDistributionTotal > 0;
        StatusDistributionSummary = HasStatusDistribution
            ? $"{StatusDistributionTotal} completed runs: {success} success, {partial} partial, {failed} failed."
            : "No completed runs in the selected range.";
        // With a zero total there are no slices and no division by the total below.
        if (!HasStatusDistribution) return;

        var segments = new[]
        {
            (Label: "Success", Count: success, Brush: "#2D9B5E"),
            (Label: "Partial", Count: partial, Brush: "#B58A0B"),
            (Label: "Failed", Count: failed, Brush: "#C0392B")
        };
        // Angles are measured clockwise from the positive x axis in screen space, so -90 starts
        // the first slice at the top.
        var start = -90d;
        // Zero-count statuses are skipped so no empty arc is drawn.
        foreach (var s in segments.Where(s => s.Count > 0))
        {
            // Example: 6 success, 2 partial and 2 failed give sweeps of 216, 72 and 72 degrees,
            // starting at -90, 126 and 198.
            var sweep = s.Count * 360d / StatusDistributionTotal;
            var percent = s.Count * 100d / StatusDistributionTotal;
            StatusDistribution.Add(new DashboardDonutSegment(
                s.Label,
                s.Count,
                s.Brush,
                CreateDonutSegment(start, sweep),
                $"{s.Label}: {s.Count} ({percent:0.#}%)"));
            start += sweep;
        }
    }

    /// <summary>
    /// Returns a frozen ring slice centred at (56, 56) with radii 48 and 29, so the donut fits a
    /// 112-unit square with a 19-unit band.
    /// </summary>
    private static Geometry CreateDonutSegment(double startAngle, double sweepAngle)
    {
        const double outer = 48d;
        const double inner = 29d;
        var center = new Point(56, 56);

        // An arc whose start and end points coincide draws nothing, so a single-status donut is
        // built as the difference of two circles; the threshold allows for rounding in the sweep
        // sum.
        if (sweepAngle >= 359.999)
        {
            var ring = new CombinedGeometry(GeometryCombineMode.Exclude,
                new EllipseGeometry(center, outer, outer),
                new EllipseGeometry(center, inner, inner));
            ring.Freeze();
            return ring;
        }

        var end = startAngle + sweepAngle;
        var outerStart = PointOnCircle(center, outer, startAngle);
        var outerEnd = PointOnCircle(center, outer, end);
        var innerEnd = PointOnCircle(center, inner, end);
        var innerStart = PointOnCircle(center, inner, startAngle);
        // ArcTo takes the shorter arc between two points unless the large-arc flag is set, so
        // sweeps over 180 degrees need it.
        var large = sweepAngle > 180;

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure runs clockwise along the outer arc, crosses to the inner radius, returns
            // counterclockwise along the inner arc, and closing the figure draws the second
            // straight edge.
            context.BeginFigure(outerStart, isFilled: true, isClosed: true);
            context.ArcTo(outerEnd, new Size(outer, outer), 0, large, SweepDirection.Clockwise, true, false);
            context.LineTo(innerEnd, true, false);
            context.ArcTo(innerStart, new Size(inner, inner), 0, large, SweepDirection.Counterclockwise, true, false);
        }
        // Freezing makes the geometry immutable, which lets WPF share it without change tracking.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// With y growing downwards on screen, increasing the angle moves the point clockwise.
    /// </summary>
    private static Point PointOnCircle(Point center, double radius, double angleDegrees)
    {
        var radians = angleDegrees * Math.PI / 180d;
        return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }

    /// <summary>
    /// Rebuilds one health card per schedule from the shared log history and keeps the previously
    /// selected job selected where possible.
    /// </summary>
    private void RebuildScheduleHealth(IReadOnlyList<Schedule> schedules, IReadOnlyList<ExecutionLog> logs)
    {
        // The JobId is captured before the collection is cleared so the selection can be restored
        // on the new row objects.
        var selectedJobId = SelectedScheduleHealth?.JobId;
        var now = MalaysiaTime.Now;
        var rows = new List<DashboardScheduleHealth>(schedules.Count);
        foreach (var schedule in schedules)
        {
            // A job whose logs are all older than the 2000 newest loaded logs gets an empty list
            // and shows no last run, size or trend.
            var jobLogs = logs.Where(l => l.JobId == schedule.JobId).OrderByDescending(l => l.StartedAt).ToList();
            var latest = jobLogs.FirstOrDefault();
            var latestIssue = jobLogs.FirstOrDefault(IsIssue);
            // Counts issues walking from newest to oldest until the first Success; Skipped runs
            // are passed over. Example: Failed, Skipped, SuccessWithError, Success, Failed gives
            // 2.
            var consecutiveIssues = 0;
            foreach (var log in jobLogs)
            {
                if (log.Status == ExecutionStatus.Skipped) continue;
                if (log.Status == ExecutionStatus.Success) break;
                if (IsIssue(log)) consecutiveIssues++;
            }

            // Averages up to the 10 most recent successful runs that recorded a duration; with
            // none the average is null.
            var recentDurations = jobLogs
                .Where(l => l.Status == ExecutionStatus.Success && l.DurationSeconds.HasValue)
                .Take(10)
                .Select(l => l.DurationSeconds!.Value)
                .ToList();

            // LatestSizeBytes prefers the zip size and falls back to the backup size of the newest
            // log.
            rows.Add(new DashboardScheduleHealth
            {
                JobId = schedule.JobId,
                Name = schedule.Name,
                IsEnabled = schedule.IsEnabled,
                LastStatus = schedule.LastStatus,
                LastRunAt = schedule.LastRunAt,
                LastSuccessAt = jobLogs.FirstOrDefault(l => l.Status == ExecutionStatus.Success)?.CompletedAt,
                EstimatedNextRunAt = EstimateNextRun(schedule, now),
                AverageDurationSeconds = recentDurations.Count == 0 ? null : recentDurations.Average(),
                LatestSizeBytes = latest?.ZipFileSizeBytes ?? latest?.BackupFileSizeBytes,
                LatestFailureStage = latestIssue?.FailureStage,
                LatestError = latestIssue?.ErrorMessage,
                ConsecutiveIssues = consecutiveIssues,
                LatestLog = latest,
                RecentLogs = jobLogs
            });
        }

        // Order: cards needing attention first, then running jobs, then enabled ones, and finally
        // by name.
        rows = rows
            .OrderByDescending(r => r.NeedsAttention)
            .ThenByDescending(r => r.LastStatus == JobStatus.Running)
            .ThenByDescending(r => r.IsEnabled)
            .ThenBy(r => r.Name)
            .ToList();

        ScheduleHealth.Clear();
        foreach (var row in rows) ScheduleHealth.Add(row);

        // Falls back to the first card when the previous job is gone, or null when there are no
        // schedules; setting the property triggers RebuildMetricTrends through its change hook
        // when the value changes.
        SelectedScheduleHealth = ScheduleHealth.FirstOrDefault(r => r.JobId == selectedJobId)
            ?? ScheduleHealth.FirstOrDefault();
    }

    /// <summary>
    /// Both charts use the 10 newest successful runs, re-sorted oldest first so time reads left to
    /// right.
    /// </summary>
    private void RebuildMetricTrends(IReadOnlyList<ExecutionLog> logs)
    {
        var ordered = logs.Where(l => l.Status == ExecutionStatus.Success).OrderByDescending(l => l.StartedAt).Take(10)
            .OrderBy(l => l.StartedAt).ToList();

        DurationTrend.Clear();
        var durationRows = ordered.Where(l => l.DurationSeconds.HasValue).ToList();
        // Bars scale to a 68-unit height against the longest run with a 4-unit minimum. Example:
        // max 300 s, a 30 s run is 6.8 high and a 10 s run is raised to 4.
        var maxDuration = Math.Max(1, durationRows.Select(l => l.DurationSeconds!.Value).DefaultIfEmpty(1).Max());
        foreach (var log in durationRows)
        {
            var seconds = log.DurationSeconds!.Value;
            DurationTrend.Add(new DashboardMetricPoint(
                log.StartedAt.ToString("dd/MM\nHH:mm"),
                FormatCompactDuration(seconds),
                Math.Max(4, seconds * 68d / maxDuration),
                $"{log.StartedAt:dd MMM HH:mm}: {FormatDuration(seconds)}"));
        }
        HasDurationTrend = DurationTrend.Count > 0;

        SizeTrend.Clear();
        // Uses the zip size when present, else the backup size; rows with no size or a negative
        // size are dropped from this chart only.
        var sizeRows = ordered
            .Select(l => new { Log = l, Bytes = l.ZipFileSizeBytes ?? l.BackupFileSizeBytes })
            .Where(x => x.Bytes.HasValue && x.Bytes.Value >= 0)
            .ToList();
        // Same 68-unit scaling and 4-unit floor as the duration chart, with the maximum floored at
        // 1 byte.
        var maxSize = Math.Max(1L, sizeRows.Select(x => x.Bytes!.Value).DefaultIfEmpty(1L).Max());
        foreach (var row in sizeRows)
        {
            SizeTrend.Add(new DashboardMetricPoint(
                row.Log.StartedAt.ToString("dd/MM\nHH:mm"),
                FormatBytes(row.Bytes!.Value),
                Math.Max(4, row.Bytes!.Value * 68d / maxSize),
                $"{row.Log.StartedAt:dd MMM HH:mm}: {FormatBytes(row.Bytes!.Value)}"));
        }
        HasSizeTrend = SizeTrend.Count > 0;
    }

    /// <summary>
    /// A null log counts as no issue.
    /// </summary>
    private static bool IsIssue(ExecutionLog? log) => log?.Status is ExecutionStatus.Failed or ExecutionStatus.SuccessWithError;

    /// <summary>
    /// Returns null for disabled schedules and unsupported or incomplete settings. Interval
    /// schedules that never ran are due now; otherwise the interval is added until it passes now.
    /// Example: last run 08:00, 6 h, now 21:00 gives 02:00 the next day.
    /// </summary>
    private static DateTime? EstimateNextRun(Schedule schedule, DateTime now)
    {
        if (!schedule.IsEnabled) return null;
        if (schedule.ScheduleType == ScheduleType.EveryNHours && schedule.IntervalHours is > 0)
        {
            var interval = TimeSpan.FromHours((double)schedule.IntervalHours.Value);
            if (schedule.LastRunAt is null) return now;
            var next = schedule.LastRunAt.Value + interval;
            while (next <= now) next += interval;
            return next;
        }

        // Fixed-time schedules look at today and the next 7 days and return the first slot later
        // than now on an allowed day; no allowed day in that span gives null.
        if (schedule.ScheduleType != ScheduleType.FixedTime || schedule.FixedTime is null) return null;
        for (var offset = 0; offset <= 7; offset++)
        {
            var date = now.Date.AddDays(offset);
            var candidate = date.Add(schedule.FixedTime.Value.ToTimeSpan());
            if (candidate <= now) continue;
            if (RunsOnDay(schedule, candidate.DayOfWeek)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// IsDaily overrides the DaysOfWeek flags; otherwise the day's flag must be set in the mask.
    /// </summary>
    private static bool RunsOnDay(Schedule schedule, DayOfWeek day)
    {
        if (schedule.IsDaily) return true;
        var flag = day switch
        {
            DayOfWeek.Monday => DaysOfWeekFlags.Mon,
            DayOfWeek.Tuesday => DaysOfWeekFlags.Tue,
            DayOfWeek.Wednesday => DaysOfWeekFlags.Wed,
            DayOfWeek.Thursday => DaysOfWeekFlags.Thu,
            DayOfWeek.Friday => DaysOfWeekFlags.Fri,
            DayOfWeek.Saturday => DaysOfWeekFlags.Sat,
            DayOfWeek.Sunday => DaysOfWeekFlags.Sun,
            _ => DaysOfWeekFlags.None
        };
        return (schedule.DaysOfWeek & flag) != DaysOfWeekFlags.None;
    }

    /// <summary>
    /// Hours come from integer division because the TimeSpan mm:ss part drops them. Example: 3725
    /// gives "01:02:05", 45 gives "45s".
    /// </summary>
    private static string FormatDuration(int seconds) =>
        seconds >= 60 ? $"{seconds / 3600:00}:{TimeSpan.FromSeconds(seconds):mm\\:ss}" : $"{seconds}s";

    /// <summary>
    /// Example: 125 gives "2m 05s" and 3725 gives "1h 02m"; totals beyond a day keep counting
    /// hours.
    /// </summary>
    private static string FormatCompactDuration(int seconds)
    {
        var span = TimeSpan.FromSeconds(seconds);
        if (seconds < 60) return $"{seconds}s";
        if (seconds < 3600) return $"{span.Minutes}m {span.Seconds:D2}s";
        return $"{(int)span.TotalHours}h {span.Minutes:D2}m";
    }

    /// <summary>
    /// Uses 1024-based units with up to two decimals for GB and one below. Example: 1536 gives "1.5
    /// KB", 500 gives "500 B".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1024L * 1024 * 1024 ? $"{bytes / 1024d / 1024 / 1024:0.##} GB" :
        bytes >= 1024L * 1024 ? $"{bytes / 1024d / 1024:0.#} MB" :
        bytes >= 1024L ? $"{bytes / 1024d:0.#} KB" : $"{bytes} B";
}
