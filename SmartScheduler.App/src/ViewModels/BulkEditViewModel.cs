using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.App.Services;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Scheduling;

namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Edits several schedules at once. Only the sections that are ticked change; fields in an
/// unticked section keep whatever the schedule already has; name, description, SQL Server,
/// database and backup file name are never touched.
/// The view code-behind sets Confirm (a yes/no that warns how many schedules are being
/// changed) and ConfirmSameBackupFile, which is handed to the updater when the changes are saved.
/// </summary>
public partial class BulkEditViewModel : ObservableObject
{
    private readonly IServiceScopeFactoryAdapter _scopes;
    private readonly ILogger<BulkEditViewModel> _logger;
    private List<Schedule> _targets = new();
    private int _organizeByDayCount;

    public string IntroText { get; } = "Only the ticked sections are changed. "
        + "Each schedule keeps its own name, description, SQL Server, database and backup file name.";

    public event EventHandler? RequestClose;
    public Func<string, bool>? Confirm { get; set; }
    public Func<string, bool>? ConfirmSameBackupFile { get; set; }

    [ObservableProperty] private string title = "Edit schedules";
    [ObservableProperty] private string targetNames = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ApplyButtonText))]
    [NotifyPropertyChangedFor(nameof(DayBoxesEnabled), nameof(ShowDailyCopyHint), nameof(DayBoxesLabel))] private int targetCount;

    // ---- Which sections are changed ----

    // Says whether every selected schedule already has the same value, so the dialog names the
    // section without making anyone guess whether it is about to differ.
    [ObservableProperty] private string statusSameText = "";
    [ObservableProperty] private string runTimeSameText = "";
    [ObservableProperty] private string daysSameText = "";
    [ObservableProperty] private string backupFolderSameText = "";
    [ObservableProperty] private string fileOptionsSameText = "";
    [ObservableProperty] private string compressionSameText = "";
    [ObservableProperty] private string sspUploadSameText = "";

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanApply))] private bool changeStatus;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanApply))] private bool changeRunTime;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanApply))] private bool changeDays;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanApply))] private bool changeBackupFolder;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(DayBoxesEnabled), nameof(ShowDailyCopyHint), nameof(DayBoxesLabel))] private bool changeFileOptions;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanApply))] private bool changeCompression;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanApply))] private bool changeSspUpload;

    // ---- Status ----

    [ObservableProperty] private bool isEnabled = true;

    // ---- Run time ----

    [ObservableProperty] private bool useFixedTime = true;
    [ObservableProperty] private DateTime fixedTimeValue = DateTime.Today.AddHours(2);
    [ObservableProperty] private bool useEveryNHours;
    [ObservableProperty] private decimal intervalHours = 6;

    // ---- Days ----

    /// <summary>
    /// Every day has no Monday..Sunday. When this changes, the days the user has set up so
    /// far (which become daily-copy days, or the next run days) are put in or taken out of
    /// the boxes instead, so the tick boxes always show what will actually happen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DayBoxesEnabled), nameof(ShowDailyCopyHint), nameof(DayBoxesLabel))]
    private bool everyDay = true;

    [ObservableProperty] private bool monday, tuesday, wednesday, thursday, friday, saturday, sunday;
    private DaysOfWeekFlags _runDays;
    private DaysOfWeekFlags _copyDays;
    private bool _loadingDays;

    // ---- Backup ----

    [ObservableProperty] private string backupPath = "";

    // Servers whose SQL Server cannot read this PC's local backup folder, computed when the
    // dialog loads from the schedules selected. Listed only while the folder being saved
    // is not a UNC path.
    [ObservableProperty] private string remoteServerHint = "";

    private List<string> _remoteServers = new();

    public bool HasRemoteServerHint => RemoteServerHint.Length > 0;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(DayBoxesEnabled), nameof(ShowDailyCopyHint), nameof(DayBoxesLabel))] private bool organizeByDay = true;

    /// <summary>
    /// How many schedules will organize by day after saving. When File options is ticked, the
    /// dialog's value applies to all of them (all or none). Otherwise it is what the schedules
    /// already have.
    /// </summary>
    private int OrganizeByDayAfter => ChangeFileOptions
        ? (OrganizeByDay ? TargetCount : 0)
        : _organizeByDayCount;

    /// <summary>
    /// The boxes stay usable on Every day only when at least one schedule will put copies in day
    /// folders, because they then mean daily-copy days.
    /// </summary>
    public bool DayBoxesEnabled => !EveryDay || OrganizeByDayAfter > 0;
    public bool ShowDailyCopyHint => EveryDay && OrganizeByDayAfter > 0;
    public string DayBoxesLabel => !EveryDay
        ? "Run on these days:"
        : OrganizeByDayAfter == 0
            ? "Runs every day. The days are only used when \"Organize into subfolders by day of week\" is ticked."
            : OrganizeByDayAfter == TargetCount
                ? "Also keep a copy in that day's folder (1-Mon to 7-Sun) on:"
                : $"Also keep a copy in that day's folder (1-Mon to 7-Sun) on these days. Only the {OrganizeByDayAfter} of {TargetCount} schedules that organize into subfolders by day of week use them:";

    [ObservableProperty] private bool appendTimestamp;
    [ObservableProperty] private bool appendMode;
    [ObservableProperty] private bool verifyBackupAfterCreation;

    /// <summary>
    /// The Default / ZSTD entries, rebuilt when the dialog loads, because what the target
    /// servers actually support is only known then.
    /// </summary>
    public ObservableCollection<SqlCompressionChoice> SqlCompressionChoices { get; } = new();
    [ObservableProperty] private SqlCompressionChoice? selectedSqlCompression;
    [ObservableProperty] private string sqlCompressionHint = "";

    [ObservableProperty] private bool useCompression = true;
    public string CompressionHint =>
        "Recommended. SQL Server compresses the backup, so the file is much smaller. SQL Server Express and Web edition cannot do this, so it is skipped automatically on those servers.";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ZipOptionsEnabled))] private CompressionType compressionType;

    /// <summary>Built once because nothing about it depends on the schedules being edited.</summary>
    public ObservableCollection<CompressionType> CompressionOptions { get; } = new()
    {
        CompressionType.None,
        CompressionType.Zip
    };
    [ObservableProperty] private bool deleteBakAfterZip;
    public bool ZipOptionsEnabled => CompressionType != CompressionType.None;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanApply))] private bool isBusy;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanApply))] private bool isLoaded;
    [ObservableProperty] private bool isSuccess;
    [ObservableProperty] private int updatedCount;

    // ---- SSP upload (applies to all selected schedules at once) ----

    [ObservableProperty] private bool uploadToSsp;

    /// <summary>
    /// Active credentials for the Credential picker. Loaded in LoadAsync (not at
    /// construction) so the dialog opens fast.
    /// </summary>
    public ObservableCollection<SspCredential> SspCredentials { get; } = new();
    [ObservableProperty] private SspCredential? selectedSspCredential;

    [ObservableProperty] private bool deleteLocalAfterUpload;

    // Applies to all selected schedules.
    [ObservableProperty] private bool overwriteWeekly;
    [ObservableProperty] private string overwriteRetentionDays = "3";

    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private bool statusIsError;

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);
    public bool AnySectionTicked => ChangeStatus || ChangeRunTime || ChangeDays || ChangeBackupFolder || ChangeFileOptions || ChangeCompression || ChangeSspUpload;
    public bool CanApply => IsLoaded && !IsBusy && AnySectionTicked;

    public IReadOnlyList<int> TargetIds => _targets.Select(t => t.JobId).ToList();

    public string ApplyButtonText => TargetCount == 1 ? "Apply to 1 schedule" : $"Apply to {TargetCount} schedules";

    public BulkEditViewModel(IServiceScopeFactoryAdapter scopes, ILogger<BulkEditViewModel> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    public async Task LoadAsync(IReadOnlyList<int> jobIds)
    {
        IsBusy = true;
        try
        {
            // Duplicates are removed first so that a schedule picked twice is loaded once and is
            // not counted as missing further down.
            var ids = jobIds.Distinct().ToList();
            using var scope = _scopes.CreateScope();
            var db = scope.GetRequiredService<SchedulerDbContext>();
            var rows = await db.Schedules.AsNoTracking()
                .Include(s => s.SqlConnection)
                .Where(s => ids.Contains(s.JobId)).ToListAsync();

            // Keeps the order of the given ids, not the database order, and drops ids with no row,
            // so _targets[0], which Prefill reads, is the first selected schedule that still
            // exists.
            _targets = ids.Select(id => rows.FirstOrDefault(r => r.JobId == id))
                .Where(r => r is not null).ToList()!;
            // Returning here leaves IsLoaded false, so CanApply stays false and nothing can be
            // saved from this dialog.
            if (_targets.Count == 0)
            {
                SetError("The selected schedules no longer exist. Refresh the list and try again.");
                return;
            }

            // One non-backup schedule rejects the whole selection rather than being skipped, and
            // IsLoaded stays false.
            var notBackup = _targets.Where(t => t.JobKind != JobKind.BackupDatabase).ToList();
            if (notBackup.Count > 0)
            {
                SetError("Only database backup schedules can be edited together. Untick these schedules first:\n"
                    + ScheduleBulkUpdater.ListNames(notBackup.Select(t => t.Name)));
                return;
            }

            // This is a plain field, so setting it raises no change notification. The
            // OnPropertyChanged calls after Prefill refresh the day-box properties that depend on
            // it.
            _organizeByDayCount = _targets.Count(t => t.OrganizeByDay);
            TargetCount = _targets.Count;
            Title = TargetCount == 1 ? "Edit 1 schedule" : $"Edit {TargetCount} schedules";
            TargetNames = ScheduleBulkUpdater.ListNames(_targets.Select(t => t.Name));

            // Servers that cannot see this PC's local backup folder, for the Backup folder
            // warning. A schedule with no own server runs against the default one from Settings.
            var defaultServer = scope.GetRequiredService<SqlServerConnectionService>().DefaultServerName;
            // A null SqlConnectionId means the default server, so that name is used. Names are
            // compared case-insensitively, so the same server typed in different case is listed
            // once.
            _remoteServers = _targets
                .Select(t => t.SqlConnectionId is null ? defaultServer : t.SqlConnection?.ServerName)
                .Where(n => !string.IsNullOrWhiteSpace(n) && !SqlServerNames.IsOnThisPc(n!))
                .Select(n => n!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            UpdateRemoteServerHint();

            // SSP credentials for the Credential picker.
            // Loaded here (not in the constructor) so the dialog opens fast.
            try
            {
                var creds = await db.SspCredentials
                    .AsNoTracking()
                    .Where(c => c.IsActive)
                    .OrderBy(c => c.Name)
                    .ToListAsync();
                SspCredentials.Clear();
                foreach (var c in creds) SspCredentials.Add(c);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not load SSP credentials for the bulk edit.");
            }

            // Must finish before Prefill, which picks SelectedSqlCompression out of the list built
            // here.
            await BuildSqlCompressionChoicesAsync(scope, _targets);
            Prefill(_targets[0]);
            // Raised by hand because OrganizeByDayAfter also depends on _organizeByDayCount, which
            // notifies nobody.
            OnPropertyChanged(nameof(DayBoxesEnabled));
            OnPropertyChanged(nameof(ShowDailyCopyHint));
            OnPropertyChanged(nameof(DayBoxesLabel));
            UpdateSameTexts();

            // Counted against the de-duplicated ids. For example, 5 distinct ids with 4 rows found
            // gives 1 missing.
            var missing = ids.Count - _targets.Count;
            if (missing > 0)
                SetWarning(missing == 1
                    ? "1 of the selected schedules no longer exists and is left out."
                    : $"{missing} of the selected schedules no longer exist and are left out.");

            IsLoaded = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bulk edit failed to load {Count} schedules.", jobIds.Count);
            SetError("Could not load the selected schedules. Details were written to the log.");
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The ZSTD entries are only enabled while every selected schedule's own SQL Server
    /// supports them (major version 17 or later). Locked entries still stay in the list.
    /// </summary>
    private async Task BuildSqlCompressionChoicesAsync(
        IScope scope, IEnumerable<Schedule> targets)
    {
        bool zstdSupported;
        try
        {
            var servers = scope.GetRequiredService<SqlServerConnectionService>();
            var helper = scope.GetRequiredService<SqlServerHelper>();

            zstdSupported = true;
            // The distinct connection ids include null when some schedules use the default server.
            // The loop stops at the first server that lacks a connection string or is older than
            // major version 17, so one such server locks ZSTD for all of them.
            foreach (var connectionId in targets.Select(t => t.SqlConnectionId).Distinct())
            {
                var resolved = await servers.ResolveAsync(connectionId);
                if (resolved.ConnectionString is null ||
                    await helper.GetServerMajorVersionAsync(resolved.ConnectionString) < 17)
                {
                    zstdSupported = false;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the SQL Server versions for the bulk edit.");
            // If the versions cannot be read, ZSTD is locked rather than offered without being
            // checked.
            zstdSupported = false;
        }

        var zstdNote = zstdSupported ? "" : "  (requires SQL Server 2025)";
        SqlCompressionChoices.Clear();
        // The Default entry has a null value, which matches schedules whose SqlCompressionMode is
        // null.
        SqlCompressionChoices.Add(new SqlCompressionChoice("Default — works on all versions", null, true));
        SqlCompressionChoices.Add(new SqlCompressionChoice("ZSTD Low — fastest" + zstdNote, "ZSTD_LOW", zstdSupported));
        SqlCompressionChoices.Add(new SqlCompressionChoice("ZSTD Medium — balanced" + zstdNote, "ZSTD_MEDIUM", zstdSupported));
        SqlCompressionChoices.Add(new SqlCompressionChoice("ZSTD High — smallest file" + zstdNote, "ZSTD_HIGH", zstdSupported));
        SqlCompressionHint = zstdSupported
            ? "ZSTD (SQL Server 2025) is ~2x faster and ~30-50% smaller than the default algorithm. Low is the recommended starting point."
            : "ZSTD options are locked because at least one of these SQL Servers doesn't support them. All of them need SQL Server 2025.";
    }

    // Loads the dialog's own state from the first schedule, so opening it shows the values
    // the schedules share (when those are shared) instead of an empty form.
    private void Prefill(Schedule s)
    {
        IsEnabled = s.IsEnabled;

        UseFixedTime = s.ScheduleType == ScheduleType.FixedTime;
        UseEveryNHours = s.ScheduleType == ScheduleType.EveryNHours;
        // A schedule with no FixedTime keeps the dialog's current value, 02:00 today by default.
        if (s.FixedTime is { } ft)
        {
            FixedTimeValue = DateTime.Today.Add(ft.ToTimeSpan());
        }
        IntervalHours = s.IntervalHours ?? 6;

        // Stops OnEveryDayChanged from swapping the boxes while EveryDay is set here. A swap would
        // overwrite _runDays or _copyDays with whatever the boxes showed before.
        _loadingDays = true;
        try
        {
            EveryDay = s.IsDaily;
            // A daily schedule has no run days, only copy days. A weekly one has no copy days. The
            // boxes show whichever of the two is in use.
            _runDays = s.IsDaily ? DaysOfWeekFlags.None : s.DaysOfWeek;
            _copyDays = s.IsDaily ? s.DailyCopyDays : DaysOfWeekFlags.None;
            SetDays(s.IsDaily ? _copyDays : _runDays);
        }
        finally { _loadingDays = false; }

        BackupPath = s.BackupPath ?? "";
        AppendTimestamp = s.AppendTimestamp;
        AppendMode = s.AppendMode;
        OrganizeByDay = s.OrganizeByDay;
        UseCompression = s.UseCompression;
        VerifyBackupAfterCreation = s.VerifyBackupAfterCreation;
        // A mode that is not in the list falls back to the first entry, Default.
        SelectedSqlCompression = SqlCompressionChoices.FirstOrDefault(c => c.Value == s.SqlCompressionMode)
                                 ?? SqlCompressionChoices.FirstOrDefault();
        // The picker offers only Default and Zip, so any other stored type is shown as Zip.
        CompressionType = s.CompressionType == CompressionType.None ? CompressionType.None : CompressionType.Zip;
        DeleteBakAfterZip = s.DeleteBakAfterZip;

        UploadToSsp = s.UploadToSsp;
        // A credential that is inactive, or not loaded, is not in SspCredentials, so the picker
        // shows no selection.
        SelectedSspCredential = s.SspCredentialId is { } sel
            ? SspCredentials.FirstOrDefault(c => c.CredentialId == sel)
            : null;
        DeleteLocalAfterUpload = s.DeleteLocalAfterUpload;
        OverwriteWeekly = s.OverwriteWeekly;
        // 0 or less becomes 3, then the result is clamped to 1..7. For example, 10 shows "7" and
        // -2 shows "3". Invariant culture matches the parse in TryGetOverwriteRetentionDays.
        OverwriteRetentionDays = Math.Clamp(s.OverwriteRetentionDays <= 0 ? 3 : s.OverwriteRetentionDays, 1, 7)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // Names which sections are already identical between the selected schedules.
    private void UpdateSameTexts()
    {
        // Two schedules read "both". Any other count reads "all N".
        static string Text(List<Schedule> targets, BulkSection section)
            => !ScheduleBulkUpdater.IsSameInAll(targets, section)
                ? "Currently different between the selected schedules"
                : targets.Count == 2 ? "Currently the same in both schedules"
                : $"Currently the same in all {targets.Count} schedules";

        StatusSameText = Text(_targets, BulkSection.Status);
        RunTimeSameText = Text(_targets, BulkSection.RunTime);
        DaysSameText = Text(_targets, BulkSection.Days);
        BackupFolderSameText = Text(_targets, BulkSection.BackupFolder);
        FileOptionsSameText = Text(_targets, BulkSection.FileOptions);
        CompressionSameText = Text(_targets, BulkSection.Compression);
        SspUploadSameText = Text(_targets, BulkSection.SspUpload);
    }

    // Builds the request from the dialog. Sets error and returns null when a ticked section
    // is not valid yet.
    public ScheduleBulkUpdate? BuildUpdate(out string error)
    {
        error = "";

        BulkRunTimeChange? runTime = null;
        if (ChangeRunTime)
        {
            // Neither option chosen is rejected here, so the request never carries an undecided
            // type.
            if (!UseFixedTime && !UseEveryNHours)
            {
                error = "Choose a schedule type.";
                return null;
            }
            // TimeOnly.FromDateTime keeps only the time of day. The date part of FixedTimeValue is
            // ignored.
            runTime = new BulkRunTimeChange(
                UseFixedTime ? ScheduleType.FixedTime : ScheduleType.EveryNHours,
                UseFixedTime ? TimeOnly.FromDateTime(FixedTimeValue) : null,
                UseEveryNHours ? IntervalHours : null);
        }

        BulkSspChange? ssp = null;
        if (ChangeSspUpload)
        {
            // Days to keep is only enforced while OverwriteWeekly is on. Otherwise an unreadable
            // value is saved as 3.
            var retentionOk = TryGetOverwriteRetentionDays(out var retentionDays);
            if (OverwriteWeekly && !retentionOk)
            {
                error = "Days to keep must be a whole number from 1 to 7.";
                return null;
            }
            ssp = new BulkSspChange(
                UploadToSsp,
                SelectedSspCredential?.CredentialId,
                DeleteLocalAfterUpload,
                OverwriteWeekly,
                retentionOk ? retentionDays : 3);
        }

        // A null section means "leave as is". Only the ticked sections get a value.
        var update = new ScheduleBulkUpdate(
            ChangeStatus ? new BulkStatusChange(IsEnabled) : null,
            runTime,
            ChangeDays ? new BulkDaysChange(EveryDay, CombineDays()) : null,
            ChangeBackupFolder ? new BulkFolderChange(BackupPath ?? "") : null,
            ChangeFileOptions ? new BulkFileOptionsChange(AppendTimestamp, AppendMode, OrganizeByDay) : null,
            ChangeCompression
                ? new BulkCompressionChange(UseCompression, SelectedSqlCompression?.Value, CompressionType,
                    DeleteBakAfterZip, VerifyBackupAfterCreation)
                : null,
            ssp);

        // Checks the built request as a whole after the dialog's own checks. Its message is shown
        // unchanged.
        var invalid = ScheduleBulkUpdater.Validate(update);
        if (invalid is not null)
        {
            error = invalid;
            return null;
        }
        return update;
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // Repeats the button's condition, so a call while busy, before loading, or with nothing
        // ticked does nothing.
        if (!CanApply) return;
        ClearStatus();

        var update = BuildUpdate(out var error);
        if (update is null)
        {
            SetError(error);
            return;
        }
        // Only an explicit "no" cancels. With no Confirm set, the changes are saved without
        // asking.
        if (Confirm?.Invoke(BuildQuestion(update)) == false)
            return;

        IsBusy = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.GetRequiredService<SchedulerDbContext>();
            // A new scope and context are used because the loaded rows were read without tracking.
            // The updater works from the ids and re-reads the rows.
            var result = await ScheduleBulkUpdater.ApplyAsync(
                db, TargetIds, update, DateTime.UtcNow, ConfirmSameBackupFile);

            if (!result.Saved)
            {
                SetError(result.Error ?? "Nothing was changed.");
                return;
            }

            // A failed scheduler re-sync does not undo the save. It is only logged, and the dialog
            // still closes as a success.
            try
            {
                await scope.GetRequiredService<SchedulerHost>().SyncSchedulesAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Quartz re-sync after bulk edit failed; will pick up at next periodic sync.");
            }

            _logger.LogInformation("Bulk edit changed {Sections} on {Count} schedules.",
                string.Join(", ", update.Sections), result.UpdatedCount);

            UpdatedCount = result.UpdatedCount;
            IsSuccess = true;
            // The dialog closes only after a successful save. On any error it stays open with the
            // message shown.
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bulk edit of {Count} schedules failed.", TargetCount);
            SetError("Could not save the changes, so nothing was changed. Details were written to the log.");
        }
        finally { IsBusy = false; }
    }

    // Spells out what is about to change, and calls out the sections that are different
    // between the schedules: those are the ones that will end up the same after this.
    private string BuildQuestion(ScheduleBulkUpdate update)
    {
        var count = TargetCount == 1 ? "1 schedule" : $"{TargetCount} schedules";
        var question = $"Change {ScheduleBulkUpdater.DescribeSections(update.Sections, true)} on {count}?";
        // Sections where the schedules differ now. These are the ones the save will make uniform,
        // so they are named separately in the question.
        var changed = update.Sections.Where(s => !ScheduleBulkUpdater.IsSameInAll(_targets, s)).ToList();
        if (changed.Count == 0) return question;

        var whom = TargetCount == 2 ? "both" : $"all {TargetCount}";
        var what = ScheduleBulkUpdater.DescribeSections(changed, false);
        var lead = changed.Count == 1
            ? $"\n\nThis is different between the schedules now and will be the same for {whom} after this: "
            : $"\n\nThese are different between the schedules now and will be the same for {whom} after this: ";
        return question + lead + what + ".";
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(this, EventArgs.Empty);

    // ---- Days ----

    // Swaps the boxes between run days and daily-copy days, keeping what was ticked so far.
    partial void OnEveryDayChanged(bool value)
    {
        // Ignored while Prefill sets EveryDay, which fills both day sets itself.
        if (_loadingDays) return;
        if (value)
        {
            // Switching to Every day: the boxes held run days, so they are stored and the copy
            // days are shown. The opposite switch does the reverse, so ticks survive flipping back
            // and forth.
            _runDays = CombineDays();
            SetDays(_copyDays);
            return;
        }
        _copyDays = CombineDays();
        SetDays(_runDays);
    }

    /// <summary>Fills the seven day boxes.</summary>
    private void SetDays(DaysOfWeekFlags d)
    {
        Monday = (d & DaysOfWeekFlags.Mon) != 0;
        Tuesday = (d & DaysOfWeekFlags.Tue) != 0;
        Wednesday = (d & DaysOfWeekFlags.Wed) != 0;
        Thursday = (d & DaysOfWeekFlags.Thu) != 0;
        Friday = (d & DaysOfWeekFlags.Fri) != 0;
        Saturday = (d & DaysOfWeekFlags.Sat) != 0;
        Sunday = (d & DaysOfWeekFlags.Sun) != 0;
    }

    /// <summary>Reads the seven day boxes back into a single value.</summary>
    private DaysOfWeekFlags CombineDays()
    {
        var d = DaysOfWeekFlags.None;
        if (Monday) d |= DaysOfWeekFlags.Mon;
        if (Tuesday) d |= DaysOfWeekFlags.Tue;
        if (Wednesday) d |= DaysOfWeekFlags.Wed;
        if (Thursday) d |= DaysOfWeekFlags.Thu;
        if (Friday) d |= DaysOfWeekFlags.Fri;
        if (Saturday) d |= DaysOfWeekFlags.Sat;
        if (Sunday) d |= DaysOfWeekFlags.Sun;
        return d;
    }

    private bool TryGetOverwriteRetentionDays(out int days)
    {
        // NumberStyles.None rejects signs, spaces, decimals and separators, so " 3", "+3" and
        // "3.0" all fail. Only 1 to 7 passes.
        if (int.TryParse(OverwriteRetentionDays, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out days))
            return days is >= 1 and <= 7;
        return false;
    }

    // The Backup folder warning is worked out again whenever the folder changes, so a UNC
    // path typed by the user clears it.
    partial void OnBackupPathChanged(string value)
    {
        // Also runs when Prefill sets BackupPath; LoadAsync works it out too once _remoteServers
        // is filled, for a folder that Prefill leaves unchanged.
        UpdateRemoteServerHint();
    }

    partial void OnRemoteServerHintChanged(string value) => OnPropertyChanged(nameof(HasRemoteServerHint));

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    private void UpdateRemoteServerHint()
    {
        // Leading spaces are ignored, and any path starting with two backslashes counts as UNC.
        var isUnc = (BackupPath ?? "").TrimStart().StartsWith(@"\\", StringComparison.Ordinal);

        // The hint is empty when every server is on this PC or when the folder is a UNC path.
        RemoteServerHint = _remoteServers.Count == 0 || isUnc ? ""
            : _remoteServers.Count == 1
                ? $"{_remoteServers[0]} is on another PC and saves the backup on that PC. Use a shared folder such as \\\\PC\\Backup that this PC can also open."
                : $"{string.Join(", ", _remoteServers)} are on other PCs and save the backup on those PCs. Use a shared folder such as \\\\PC\\Backup that this PC can also open.";
    }

    /// <summary>
    /// StatusIsError is set before StatusMessage so the message is never shown with the previous
    /// error flag.
    /// </summary>
    private void SetError(string message)
    {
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
}
