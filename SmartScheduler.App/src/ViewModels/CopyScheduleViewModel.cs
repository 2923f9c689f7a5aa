/*
 * Loads one existing database-backup schedule as a read-only snapshot and lists the other
 * databases on its SQL Server connection as tickable rows. On save, it creates a clone of the
 * snapshot for each ticked row in one save call, then asks the scheduler host to re-sync.
 * LoadAsync fills `_source`, `_existingNames` and `_schedulesPerDatabase`, and AddTarget and
 * SaveAsync depend on them, so LoadAsync must run first. The `_suppressRowChange` flag lets the
 * SelectAll box and the row checkboxes update each other without looping. Computed properties such
 * as CanSave have no backing field, so every change they depend on must go through
 * NotifySelectionChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Scheduling;

namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Backs <c>CopyScheduleWindow</c>. Given one existing schedule, it lists the
/// databases on the same SQL Server and lets the user tick several — each tick
/// becomes a new <see cref="Schedule"/> that is a copy of the source with
/// <see cref="Schedule.DatabaseName"/> swapped.
/// </summary>
/// <remarks>
/// The copies are real schedules, so <see cref="SchedulerHost.SyncSchedulesAsync"/>
/// picks them up like any other schedule.
/// </remarks>
public partial class CopyScheduleViewModel : ObservableObject
{
    /// <summary>
    /// Each load or save opens its own scope, so the DbContext and the services it resolves live
    /// only for that one operation.
    /// </summary>
    private readonly IServiceScopeFactoryAdapter _scopes;
    private readonly ILogger<CopyScheduleViewModel> _logger;

    /// <summary>
    /// Stays null until LoadAsync finds a backup schedule; while it is null, SaveAsync does nothing
    /// and AddTarget proposes the bare database name.
    /// </summary>
    private Schedule? _source;

    [ObservableProperty] private string title = "Copy schedule to other databases";
    [ObservableProperty] private string sourceName = "";
    [ObservableProperty] private string sourceDatabase = "";
    [ObservableProperty] private string sourceServer = "";
    [ObservableProperty] private string sourceSummary = "";
    /// <summary>
    /// Set only at load; the rewrite option in SaveAsync takes effect only when this is true.
    /// </summary>
    [ObservableProperty] private bool folderMentionsSourceDatabase;
    [ObservableProperty] private bool replaceDatabaseNameInFolder = true;
    /// <summary>e.g. "D:\SQLBackups\Sales  →  D:\SQLBackups\Payroll".</summary>
    [ObservableProperty] private string folderExample = "";
    [ObservableProperty] private string manualDatabaseName = "";
    [ObservableProperty] private bool selectAll;
    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isLoaded;
    [ObservableProperty] private bool isSuccess;
    [ObservableProperty] private int createdCount;

    /// <summary>
    /// Holds the names of all schedules on every server, read at load time; it seeds the per-save
    /// list of taken names and is not refreshed after a save.
    /// </summary>
    private List<string> _existingNames = new();
    /// <summary>
    /// Keys ignore case, so "Sales" and "sales" share one count, and a database with no entry
    /// counts as zero in AddTarget.
    /// </summary>
    private Dictionary<string, int> _schedulesPerDatabase =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One row per database, in the order they appear in the dialog.</summary>
    public ObservableCollection<CopyTargetRowViewModel> Targets { get; } = new();

    /// <summary>Guards against <see cref="SelectAll"/> and the rows re-triggering each other.</summary>
    private bool _suppressRowChange;

    /// <summary>
    /// Recounted on every read, so the UI only sees a new value when NotifySelectionChanged raises
    /// it.
    /// </summary>
    public int SelectedCount => Targets.Count(t => t.IsSelected);

    public bool CanSave => IsLoaded && !IsBusy && SelectedCount > 0;

    /// <summary>Shows the "nothing found" note in place of a list.</summary>
    public bool HasNoTargets => IsLoaded && Targets.Count == 0;

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    /// <summary>
    /// For example, 0 ticked rows give "Create copies", 1 gives "Create 1 copy", and 3 give "Create
    /// 3 copies".
    /// </summary>
    public string SaveButtonText => SelectedCount switch
    {
        0 => "Create copies",
        1 => "Create 1 copy",
        var count => $"Create {count} copies",
    };

    /// <summary>
    /// Raised both after a successful save and by Cancel; only the save path sets IsSuccess first.
    /// </summary>
    public event EventHandler? RequestClose;

    public CopyScheduleViewModel(IServiceScopeFactoryAdapter scopes, ILogger<CopyScheduleViewModel> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>Load the source schedule and the databases that can be copied to.</summary>
    public async Task LoadAsync(int sourceJobId)
    {
        // Setting IsBusy also runs OnIsBusyChanged, which refreshes CanSave so the save button
        // stays disabled while loading.
        IsBusy = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var context = scope.GetRequiredService<SchedulerDbContext>();

            // The credential is included so Summarize can show its name; the snapshot is never
            // updated here, so tracking is not needed.
            _source = await context.Schedules.AsNoTracking()
                .Include(s => s.SspCredential)
                .FirstOrDefaultAsync(s => s.JobId == sourceJobId);

            // These early returns leave IsLoaded false, so CanSave and HasNoTargets both stay
            // false and only the error shows.
            if (_source is null)
            {
                SetError($"Schedule {sourceJobId} was not found.");
                return;
            }
            if (_source.JobKind != JobKind.BackupDatabase)
            {
                SetError("Only database backup schedules can be copied to other databases.");
                return;
            }

            // Only three columns of every schedule are read, enough for name clashes and
            // per-database counts.
            var existing = await context.Schedules.AsNoTracking()
                .Select(s => new { s.Name, s.DatabaseName, s.SqlConnectionId })
                .ToListAsync();

            _existingNames = existing.Select(a => a.Name).ToList();
            // How many schedules already back each database up — shown in the list
            // so duplicates are obvious. Only the source's SQL Server is counted.
            _schedulesPerDatabase = existing
                .Where(a => !string.IsNullOrWhiteSpace(a.DatabaseName) &&
                            a.SqlConnectionId == _source.SqlConnectionId)
                .GroupBy(a => a.DatabaseName!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            Title = $"Copy '{_source.Name}' to other databases";
            SourceName = _source.Name;
            SourceDatabase = _source.DatabaseName ?? "";
            SourceSummary = Summarize(_source);
            FolderMentionsSourceDatabase =
                ScheduleCloner.FolderMentionsDatabase(_source.BackupPath, _source.DatabaseName);
            // The preview always uses the rewriting variant with a placeholder name, whatever the
            // checkbox says; it is left empty when the folder does not mention the database.
            FolderExample = FolderMentionsSourceDatabase
                ? $"{_source.BackupPath}  →  {ScheduleCloner.DeriveBackupPath(_source.BackupPath, _source.DatabaseName, "<new database>", replaceDatabaseName: true)}"
                : "";

            var connections = scope.GetRequiredService<SqlServerConnectionService>();
            var resolved = await connections.ResolveAsync(_source.SqlConnectionId);
            // The server name is shown even when the connection cannot be used; a null
            // ConnectionString is what marks the failure.
            SourceServer = resolved.ServerName;

            List<string> databases;
            // An unusable connection still lets the dialog load with an empty list and a warning,
            // so a database name can be typed in by hand.
            if (resolved.ConnectionString is null)
            {
                databases = new List<string>();
                SetWarning((resolved.Error ?? "This SQL Server cannot be used.") +
                           " You can still type a database name below.");
            }
            else
            {
                // The inner catch turns a listing failure into a warning; without it, the outer
                // catch would leave IsLoaded false and block manual entry.
                try
                {
                    var helper = scope.GetRequiredService<SqlServerHelper>();
                    databases = await helper.ListUserDatabasesAsync(resolved.ConnectionString);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not list databases for the copy dialog.");
                    databases = new List<string>();
                    SetWarning("Could not read the database list from SQL Server. " +
                               "You can still type a database name below.");
                }
            }

            // Clearing first detaches the old row handlers and resets SelectAll, so calling
            // LoadAsync again does not duplicate rows.
            ClearTargets();
            // The source database is dropped ignoring case, and the rest are sorted ignoring case.
            foreach (var database in databases
                         .Where(d => !d.Equals(_source.DatabaseName, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                AddTarget(database, selected: false);
            }
            // HasNoTargets is computed, so it is raised by hand here; setting IsLoaded itself
            // refreshes CanSave through OnIsLoadedChanged.
            IsLoaded = true;
            OnPropertyChanged(nameof(HasNoTargets));
        }
        catch (Exception ex)
        {
            // Catches failures from the context query or from resolving the connection; the dialog
            // stays unloaded with an error status.
            _logger.LogError(ex, "Copy dialog failed to load schedule {JobId}.", sourceJobId);
            SetError("Could not load the schedule: " + DescribeException(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void AddManualDatabase()
    {
        var name = ManualDatabaseName.Trim();
        if (name.Length == 0)
        {
            return;
        }
        // The check against the source database runs only once a source is loaded; before that,
        // any non-blank name is accepted.
        if (_source is not null && name.Equals(_source.DatabaseName, StringComparison.OrdinalIgnoreCase))
        {
            SetWarning($"'{name}' is the database this schedule already backs up.");
            return;
        }

        // A name already in the list is ticked rather than added twice.
        var existing = Targets.FirstOrDefault(t => t.DatabaseName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // Ticking the existing row runs OnRowPropertyChanged, which updates SelectAll and the
            // counts.
            existing.IsSelected = true;
        }
        else
        {
            AddTarget(name, selected: true);
        }

        // The input and any earlier warning are cleared only when a row was ticked or added.
        ManualDatabaseName = "";
        ClearStatus();
        OnPropertyChanged(nameof(HasNoTargets));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The IsBusy check stops a second save from starting while one is still running.
        if (_source is null || IsBusy)
        {
            return;
        }

        // The ticked rows are captured before any await, so rows ticked during the save do not
        // join this batch.
        var selected = Targets.Where(t => t.IsSelected).ToList();
        if (selected.Count == 0)
        {
            SetWarning("Tick at least one database.");
            return;
        }

        IsBusy = true;
        ClearStatus();
        try
        {
            using var scope = _scopes.CreateScope();
            var context = scope.GetRequiredService<SchedulerDbContext>();

            // Grows as copies are added so two copies in one batch cannot share a name.
            var taken = new List<string>(_existingNames);
            // The folder is rewritten only when it names the source database and the option is
            // still on; otherwise the checkbox has no effect.
            var rewrite = FolderMentionsSourceDatabase && ReplaceDatabaseNameInFolder;

            foreach (var target in selected)
            {
                // Each copy is stamped with the Windows user name and the current UTC time, and
                // the taken list passed in is extended with each returned name before the next
                // clone.
                var copy = ScheduleCloner.CloneForDatabase(
                    _source, target.DatabaseName, Environment.UserName,
                    DateTime.UtcNow, rewrite, taken);
                taken.Add(copy.Name);
                // Add only stages each copy; nothing reaches the database until the single
                // SaveChangesAsync call, which by default wraps all inserts in one transaction.
                context.Schedules.Add(copy);
            }

            await context.SaveChangesAsync();
            // CreatedCount is set only after the save succeeded and equals the number of ticked
            // rows.
            CreatedCount = selected.Count;

            // The copies are saved even if Quartz cannot re-sync; the next
            // periodic sync picks them up.
            try
            {
                var host = scope.GetRequiredService<SchedulerHost>();
                await host.SyncSchedulesAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Quartz re-sync after copy failed; will pick up at next periodic sync.");
            }

            // IsSuccess is set before RequestClose so a handler can tell a save apart from a
            // cancel.
            IsSuccess = true;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with the rows still ticked, so the user can retry;
            // the retry reuses the same snapshot of existing names.
            _logger.LogError(ex, "Copying schedule {JobId} failed.", _source.JobId);
            SetError("Could not create the copies: " + DescribeException(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// When the flag is set, the change came from a row or from ClearTargets, so the rows are left
    /// alone. Otherwise every row is set while the flag stops each row from recomputing SelectAll,
    /// and the counts are raised once at the end.
    /// </summary>
    partial void OnSelectAllChanged(bool value)
    {
        if (_suppressRowChange)
        {
            return;
        }
        _suppressRowChange = true;
        try
        {
            foreach (var target in Targets)
            {
                target.IsSelected = value;
            }
        }
        finally
        {
            _suppressRowChange = false;
            NotifySelectionChanged();
        }
    }

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    /// <summary>
    /// Busy and loaded both feed CanSave, so a change to either refreshes the selection-derived
    /// properties.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => NotifySelectionChanged();

    partial void OnIsLoadedChanged(bool value) => NotifySelectionChanged();

    /// <summary>
    /// Only IsSelected changes count. SelectAll becomes true only when the list is non-empty and
    /// every row is ticked; for example, unticking one of three rows clears SelectAll, and the flag
    /// stops that from unticking the other two.
    /// </summary>
    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CopyTargetRowViewModel.IsSelected))
        {
            return;
        }
        if (_suppressRowChange)
        {
            return;
        }
        _suppressRowChange = true;
        try
        {
            var all = Targets.Count > 0 && Targets.All(r => r.IsSelected);
            if (SelectAll != all)
            {
                SelectAll = all;
            }
        }
        finally
        {
            _suppressRowChange = false;
        }
        NotifySelectionChanged();
    }

    private void AddTarget(string databaseName, bool selected)
    {
        // This is the number of schedules that already back up this database on the source server,
        // or 0 when there are none.
        var existing = _schedulesPerDatabase.TryGetValue(databaseName, out var count) ? count : 0;
        var proposed = _source is null
            ? databaseName
            : ScheduleCloner.DeriveName(_source.Name, _source.DatabaseName, databaseName);

        var row = new CopyTargetRowViewModel(databaseName, existing, proposed);
        // The handler is attached here and detached in ClearTargets.
        row.PropertyChanged += OnRowPropertyChanged;
        Targets.Add(row);

        // Ticking after adding lets the row handler recompute SelectAll; for example, adding a
        // ticked row to a list where every other row is ticked turns SelectAll on.
        if (selected)
        {
            row.IsSelected = true;
        }
        NotifySelectionChanged();
    }

    private void ClearTargets()
    {
        // Handlers are detached before clearing, so removed rows no longer call back into this
        // view model.
        foreach (var row in Targets)
        {
            row.PropertyChanged -= OnRowPropertyChanged;
        }
        Targets.Clear();
        // The flag makes OnSelectAllChanged return at once, so resetting the box does not loop
        // over the rows.
        _suppressRowChange = true;
        try
        {
            SelectAll = false;
        }
        finally
        {
            _suppressRowChange = false;
        }
        NotifySelectionChanged();
    }

    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(SaveButtonText));
    }

    private void SetError(string message)
    {
        // SetError and SetWarning differ only in StatusIsError, which decides how the status line
        // is styled.
        StatusIsError = true;
        StatusMessage = message;
    }

    private void SetWarning(string message)
    {
        StatusIsError = false;
        StatusMessage = message;
    }

    private void ClearStatus()
    {
        StatusIsError = false;
        StatusMessage = "";
    }

    /// <summary>One-line description of a schedule.</summary>
    private static string Summarize(Schedule s)
    {
        // For example, a fixed 02:00 weekday schedule with no compression, no verify and no upload
        // reads "Weekdays at 02:00  ·  No ZIP  ·  No SSP upload".
        var parts = new List<string> { DescribeTiming(s) };

        parts.Add(s.CompressionType != CompressionType.None ? "ZIP after backup" : "No ZIP");
        if (s.VerifyBackupAfterCreation)
        {
            parts.Add("Verify backup");
        }
        if (s.UploadToSsp)
        {
            var ssp = s.SspCredential is null ? "Upload to SSP" : $"Upload to SSP ({s.SspCredential.Name})";
            // Retention days are added only when OverwriteWeekly is set; otherwise only the
            // credential name is shown.
            if (s.OverwriteWeekly)
            {
                ssp += $", keep {s.OverwriteRetentionDays} days";
            }
            parts.Add(ssp);
        }
        else
        {
            parts.Add("No SSP upload");
        }
        if (!s.IsEnabled)
        {
            parts.Add("Inactive");
        }

        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// The order of this array sets the order of DayNames, with Monday first and Sunday last.
    /// </summary>
    private static readonly DaysOfWeekFlags[] SingleDays =
        [DaysOfWeekFlags.Mon, DaysOfWeekFlags.Tue, DaysOfWeekFlags.Wed, DaysOfWeekFlags.Thu,
         DaysOfWeekFlags.Fri, DaysOfWeekFlags.Sat, DaysOfWeekFlags.Sun];

    /// <summary>The days set in the mask, Monday first, e.g. "Mon, Wed"; "" when none is set.</summary>
    private static string DayNames(DaysOfWeekFlags days) =>
        string.Join(", ", SingleDays.Where(d => (days & d) != 0));

    private static string DescribeTiming(Schedule s)
    {
        string days;
        // A daily flag or a full week both read "Every day"; the kept-copies suffix appears only
        // for daily schedules with OrganizeByDay and at least one copy day.
        if (s.IsDaily || s.DaysOfWeek == DaysOfWeekFlags.All)
        {
            days = "Every day";
            if (s.IsDaily && s.OrganizeByDay && s.DailyCopyDays != DaysOfWeekFlags.None)
            {
                days += $" (copies kept on {DayNames(s.DailyCopyDays)})";
            }
        }
        else if (s.DaysOfWeek == DaysOfWeekFlags.Weekdays)
        {
            days = "Weekdays";
        }
        else if (s.DaysOfWeek == DaysOfWeekFlags.Weekend)
        {
            days = "Weekends";
        }
        else
        {
            // A mask of Tue, Thu and Sat gives "Tue, Thu, Sat"; an empty mask gives "" and then
            // falls through to the fallback text below.
            days = DayNames(s.DaysOfWeek);
            if (days.Length == 0)
            {
                days = "No days selected";
            }
        }

        // A missing fixed time shows as "--:--". An interval schedule shows up to two decimals, so
        // 1.5 gives "every 1.5 hour(s)" and a null interval gives 0.
        return s.ScheduleType != ScheduleType.EveryNHours
            ? $"{days} at {s.FixedTime?.ToString("HH:mm") ?? "--:--"}"
            : $"{days}, every {s.IntervalHours.GetValueOrDefault():0.##} hour(s)";
    }

    /// <summary>Joins up to four distinct messages from the inner-exception chain.</summary>
    private static string DescribeException(Exception ex)
    {
        var parts = new List<string>();
        // The loop stops at four messages or at the end of the chain; a blank message or one
        // already seen is skipped, so a wrapper that repeats its inner message shows it only once.
        for (Exception? e = ex; e is not null && parts.Count < 4; e = e.InnerException)
        {
            var message = e.Message?.Trim();
            if (!string.IsNullOrEmpty(message) && !parts.Contains(message))
            {
                parts.Add(message);
            }
        }
        return string.Join("  →  ", parts);
    }
}
