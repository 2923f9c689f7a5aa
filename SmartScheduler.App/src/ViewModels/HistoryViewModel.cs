/*
 * Backs the History page: RefreshAsync loads the newest execution logs in a fresh database scope,
 * overlays each row's upload text and percent from the shared UploadProgressTracker, and rebuilds
 * Runs while keeping the selected row by LogId. A DispatcherTimer started in the constructor
 * checks every two seconds. It calls RefreshAsync only when auto-refresh is on and either a shown
 * row is still live or the highest LogId differs from the one last shown. Clear hands the cleanup
 * to LogRetentionService after a confirmation, then raises HistoryCleared and refreshes. Export
 * asks for filters and a file, queries the matching logs and passes them to HistoryReportExporter.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SmartScheduler.App.Services;
using SmartScheduler.App.Views;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Execution;
using SmartScheduler.Core.Preferences;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;

namespace SmartScheduler.App.ViewModels;

/// <summary>
/// The History page: the newest execution logs (running rows show live upload progress),
/// Refresh and auto-refresh, Clear (the log retention cleanup, run now) and Export to Excel or PDF.
/// </summary>
public partial class HistoryViewModel : ObservableObject
{
    /// <summary>
    /// Cap on rows loaded per refresh. Older logs stay in the database and are reachable only
    /// through Export, whose query has no cap.
    /// </summary>
    private const int RowsShown = 500;
    /// <summary>
    /// Each tick costs one MAX query. A full reload happens only when something changed.
    /// </summary>
    private static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromSeconds(2);

    private readonly IServiceScopeFactoryAdapter _scopes;
    private readonly UploadProgressTracker _progressTracker;
    private readonly UiPreferences _preferences;
    private readonly HistoryReportExporter _exporter;
    private readonly ILogger<HistoryViewModel> _logger;
    private readonly DispatcherTimer _autoRefreshTimer;
    /// <summary>
    /// Highest LogId at the last successful refresh. It is null before the first refresh or when
    /// the table is empty. Ticks compare it with the current maximum to notice new runs, even ones
    /// beyond the 500 rows shown.
    /// </summary>
    private long? _shownLatestLogId;
    /// <summary>
    /// True when the last refresh showed at least one live row, so ticks keep reloading until every
    /// shown row has finished.
    /// </summary>
    private bool _hasLiveRows;

    /// <summary>Raised after Clear removed rows, so the Dashboard can refresh.</summary>
    public event EventHandler? HistoryCleared;

    /// <summary>
    /// Replaced wholesale on each refresh with detached AsNoTracking rows that carry their Job.
    /// </summary>
    public ObservableCollection<ExecutionLog> Runs { get; } = new();

    [ObservableProperty] private ExecutionLog? selectedRun;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusText = "Not yet refreshed";

    public HistoryViewModel(
        IServiceScopeFactoryAdapter scopes,
        UploadProgressTracker progressTracker,
        UiPreferences preferences,
        HistoryReportExporter exporter,
        ILogger<HistoryViewModel> logger)
    {
        _scopes = scopes;
        _progressTracker = progressTracker;
        _preferences = preferences;
        _exporter = exporter;
        _logger = logger;
        // Background priority lets ticks wait behind input and rendering. The timer raises Tick on
        // the dispatcher of the thread that creates it.
        _autoRefreshTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = AutoRefreshInterval };
        // The handler is fire-and-forget, so OnAutoRefreshTickAsync catches its own errors and
        // nothing has to reach a caller here.
        _autoRefreshTimer.Tick += async (_, _) => await OnAutoRefreshTickAsync();
        // Nothing in this class stops the timer; ticks simply return while the auto-refresh
        // preference is off.
        _autoRefreshTimer.Start();
    }

    /// <summary>A row still in progress: the run itself, its upload, or live progress in the tracker.</summary>
    public static bool IsLiveRunningRow(ExecutionLog log, UploadProgressTracker tracker) =>
        log.Status == ExecutionStatus.Running
        || log.UploadStatus == UploadStatus.Uploading
        || tracker.IsLive(log.LogId);

    /// <summary>Everything recorded for one run, one fact a line, for the details dialog.</summary>
    public static string FormatLogDetails(ExecutionLog log)
    {
        var text = new StringBuilder();
        // Skips null values and values whose text is blank, so missing facts drop out instead of
        // showing an empty label. For example, a run that made no zip shows neither zip line.
        void Line(string label, object? value)
        {
            if (value is not null && !string.IsNullOrWhiteSpace(value.ToString()))
                text.AppendLine($"{label}: {value}");
        }

        Line("Log", $"#{log.LogId}");
        // Uses the exporter's row helper, so the details dialog and the reports name the schedule
        // the same way.
        Line("Schedule", HistoryReportExporter.HistoryReportRow.GetScheduleName(log));
        Line("Server", log.ServerName);
        Line("Database", log.DatabaseName);
        Line("Started", log.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        // CompletedAt is null while a run is going; the null-conditional passes null and the line
        // is left out.
        Line("Completed", log.CompletedAt?.ToString("yyyy-MM-dd HH:mm:ss"));
        Line("Duration (s)", log.DurationSeconds);
        Line("Status", log.Status);
        Line("Failure stage", log.FailureStage);
        Line("Backup file", log.BackupFilePath);
        Line("Backup size (bytes)", log.BackupFileSizeBytes);
        Line("Zip file", log.ZipFilePath);
        Line("Zip size (bytes)", log.ZipFileSizeBytes);
        Line("Upload", log.UploadStatus);
        Line("SSP file", log.SspFileId);
        Line("Upload error", log.UploadError);
        Line("Weekday copy error", log.WeekdayCopyError);
        Line("Error", log.ErrorMessage);
        // TrimEnd removes the newline left by the last AppendLine.
        return text.ToString().TrimEnd();
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Re-entry guard: a refresh requested while one runs returns at once rather than queueing.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.GetRequiredService<SchedulerDbContext>();
            // Maximum over the whole table, not only the shown rows. The cast to long? makes an
            // empty table give null instead of throwing.
            var latestLogId = await db.ExecutionLogs.MaxAsync(l => (long?)l.LogId);
            // Newest 500 by StartedAt. Include loads Job so the schedule name is still readable
            // after the scope is disposed.
            var rows = await db.ExecutionLogs
                .AsNoTracking()
                .Include(l => l.Job)
                .OrderByDescending(l => l.StartedAt)
                .Take(RowsShown)
                .ToListAsync();

            // The live upload text comes from the tracker while an upload runs, else from the row.
            foreach (var log in rows)
            {
                var progress = _progressTracker.Get(log.LogId);
                log.UploadDisplayText = UploadProgressTracker.FormatDisplayText(progress, log.UploadStatus);
                log.UploadProgressPercent = UploadProgressTracker.GetPercent(progress);
                log.HasLiveUploadProgress = UploadProgressTracker.HasLiveProgress(progress, log.UploadStatus);
            }

            // Selection is restored by LogId because every refresh brings new objects. A selected
            // row that fell out of the 500 leaves SelectedRun null.
            var selectedId = SelectedRun?.LogId;
            Runs.Clear();
            foreach (var log in rows) Runs.Add(log);
            SelectedRun = Runs.FirstOrDefault(l => l.LogId == selectedId);

            // Taken from the tracker at this moment; it decides whether later ticks reload even
            // without a new LogId.
            _hasLiveRows = rows.Any(l => IsLiveRunningRow(l, _progressTracker));
            // Stored only after a successful load, so after a failed refresh the next tick still
            // sees a difference and tries again.
            _shownLatestLogId = latestLogId;
            StatusText = $"{rows.Count} runs shown — refreshed {MalaysiaTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "History refresh failed.");
            // Failures are logged and shown only in StatusText, with no dialog.
            StatusText = "Refresh failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Refreshes while auto-refresh is on and a row is live or a new run was logged (DB only).
    /// </summary>
    private async Task OnAutoRefreshTickAsync()
    {
        // IsBusy is set only by RefreshAsync, so a tick never overlaps a refresh.
        if (IsBusy || !_preferences.AutoRefreshEnabled) return;
        try
        {
            long? latestLogId;
            // Cheap MAX query in its own scope. The scope is disposed before RefreshAsync opens
            // another.
            using (var scope = _scopes.CreateScope())
                latestLogId = await scope.GetRequiredService<SchedulerDbContext>().ExecutionLogs.MaxAsync(l => (long?)l.LogId);
            // Example: the last refresh stored 120 and showed nothing live, then a new run inserts
            // 121. Since 121 != 120, the page reloads. With no new run and no live rows, the tick
            // ends here.
            if (_hasLiveRows || latestLogId != _shownLatestLogId)
                await RefreshAsync();
        }
        catch (Exception ex)
        {
            // Debug level only, because a lasting fault repeats this every two seconds.
            _logger.LogDebug(ex, "History auto-refresh tick failed.");
        }
    }

    [RelayCommand]
    private void ShowDetails()
    {
        // Does nothing without a selection. The owner passed to the dialog may be null when there
        // is no main window.
        if (SelectedRun is not { } log) return;
        ErrorDetailsDialog.Show(
            Application.Current?.MainWindow,
            $"Execution log #{log.LogId}",
            $"{log.StartedAt:yyyy-MM-dd HH:mm:ss}  •  {log.DatabaseName}  •  {log.Status}",
            FormatLogDetails(log));
    }

    /// <summary>
    /// Runs the log retention cleanup now: rows older than the retention period set in Settings
    /// go (running and uploading rows stay).
    /// </summary>
    [RelayCommand]
    private async Task ClearAsync()
    {
        if (IsBusy) return;
        try
        {
            using var scope = _scopes.CreateScope();
            var retention = scope.GetRequiredService<LogRetentionService>();
            // The retention settings come from the same service and scope that then runs the
            // cleanup.
            var settings = await retention.LoadAsync();
            // With automatic cleanup off there is no retention period to apply, so Clear explains
            // where to set one and stops.
            if (!settings.AutoCleanupEnabled)
            {
                MessageBox.Show(
                    "Log retention is set to keep execution logs forever, so Clear has nothing to remove.\n\n" +
                    "Choose how many days to keep under Settings → Log retention, then use Clear.",
                    "Clear history", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(
                    $"Delete the execution logs older than {settings.RetentionDays} days now?\n\n" +
                    "Runs still in progress are kept.",
                    "Clear history", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // LogRetentionService decides which rows go and returns how many it deleted; a count
            // of 1 gets the singular wording.
            var deleted = await retention.RunCleanupNowAsync();
            StatusText = deleted == 1 ? "1 record cleared." : $"{deleted} records cleared.";
            HistoryCleared?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "History clear failed.");
            MessageBox.Show("Could not clear the history:\n\n" + ex.Message,
                "Clear history", MessageBoxButton.OK, MessageBoxImage.Error);
            // A failed clear skips the refresh. Declining the confirmation returns earlier too, so
            // only a completed cleanup reloads.
            return;
        }
        // Outside the try block, so the scope above is already disposed. RefreshAsync handles its
        // own errors.
        await RefreshAsync();
    }

    /// <summary>
    /// Asks for the report's filters and file, writes the Excel or PDF report and shows where it went.
    /// </summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        // The owner may be null; the save dialog is then shown without one, as below.
        var owner = Application.Current?.MainWindow;
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.GetRequiredService<SchedulerDbContext>();
            // Only JobId and Name are read, sorted by name, for the dialog's schedule filter.
            var schedules = await db.Schedules.AsNoTracking()
                .OrderBy(s => s.Name)
                .Select(s => new ExportHistoryDialog.ScheduleChoice(s.JobId, s.Name))
                .ToListAsync();

            var dialog = new ExportHistoryDialog(schedules) { Owner = owner };
            // Cancelling, or OK without a selection, ends the export silently.
            if (dialog.ShowDialog() != true || dialog.Selection is not { } selection) return;

            var pdf = selection.Format == ExportHistoryDialog.ReportFormat.Pdf;
            var save = new SaveFileDialog
            {
                Title = "Save History report",
                FileName = $"SmartScheduler-History-{MalaysiaTime.Now:yyyyMMdd-HHmm}" + (pdf ? ".pdf" : ".xlsx"),
                Filter = pdf ? "PDF document (*.pdf)|*.pdf" : "Excel workbook (*.xlsx)|*.xlsx",
            };
            // ShowDialog(owner) needs a window, so the parameterless overload is used when there
            // is no main window.
            if ((owner is null ? save.ShowDialog() : save.ShowDialog(owner)) != true) return;

            // Runs after both dialogs, on the scope's context.
            var logs = await QueryForExport(db, selection).ToListAsync();
            await _exporter.ExportAsync(save.FileName, logs,
                new HistoryReportContext(selection.StatusLabel, selection.ScheduleLabel, selection.DateRangeLabel));

            ExportSuccessDialog.ShowResult(owner, logs.Count, selection.FormatLabel, selection.StatusLabel,
                selection.ScheduleLabel, selection.DateRangeLabel, save.FileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "History export failed.");
            MessageBox.Show("Could not export the history:\n\n" + ex.Message,
                "Export history", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds one database query; each filter is added only when the selection sets it.
    /// </summary>
    private static IQueryable<ExecutionLog> QueryForExport(SchedulerDbContext db, ExportHistoryDialog.ExportSelection selection)
    {
        var query = db.ExecutionLogs.AsNoTracking().Include(l => l.Job).AsQueryable();
        if (selection.JobId is int jobId) query = query.Where(l => l.JobId == jobId);
        // Start is inclusive and end is exclusive. For a one-day range from midnight to the next
        // midnight, a run at 23:59:59 is in and one at the next 00:00:00 is out.
        if (selection.StartInclusive is DateTime start) query = query.Where(l => l.StartedAt >= start);
        if (selection.EndExclusive is DateTime end) query = query.Where(l => l.StartedAt < end);
        // Issues covers Failed and SuccessWithError. Any other scope leaves the status unfiltered,
        // so Running and Skipped rows are included.
        query = selection.Status switch
        {
            ExportHistoryDialog.StatusScope.Issues => query.Where(l =>
                l.Status == ExecutionStatus.Failed || l.Status == ExecutionStatus.SuccessWithError),
            ExportHistoryDialog.StatusScope.Failed => query.Where(l => l.Status == ExecutionStatus.Failed),
            ExportHistoryDialog.StatusScope.Success => query.Where(l => l.Status == ExecutionStatus.Success),
            _ => query,
        };
        // Newest first, the same order as the page.
        return query.OrderByDescending(l => l.StartedAt);
    }
}
