using System.Collections.ObjectModel;
using System.Globalization;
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

public partial class ScheduleEditorViewModel : ObservableObject
{
    private readonly IServiceScopeFactoryAdapter _scopes;
    private readonly ILogger<ScheduleEditorViewModel> _logger;
    private int? _editingJobId;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBackupDatabase)), NotifyPropertyChangedFor(nameof(IsUploadFolder), nameof(DayBoxesEnabled), nameof(ShowDailyCopyHint), nameof(DayBoxesLabel))] private JobKind jobKind;

    [ObservableProperty] private SqlServerChoice? selectedSqlServer;
    private bool _suppressServerReload;
    /// <summary>
    /// Bumped at the start of every reload; a reload whose number is no longer the latest drops its
    /// results instead of applying them.
    /// </summary>
    private int _serverReloadVersion;      // stale-response guard for async SQL-server data reloads
    // Note shown when a SQL Server can't be queried — cleared on the next reload, so it
    // never lingers once another server is selected.
    private string? _serverNote;

    public bool IsBackupDatabase => JobKind == JobKind.BackupDatabase;
    public bool IsUploadFolder => JobKind == JobKind.UploadFolder;

    /// <summary>True when there is a remote-server hint to show.</summary>
    public bool HasRemoteServerHint => RemoteServerHint.Length > 0;

    /// <summary>Shows the network-path hint when a real remote server is selected but its backup
    /// folder is not a network path.</summary>
    private void UpdateRemoteServerHint()
    {
        var server = SelectedSqlServer;
        // A path starting with \\ is taken as a network path. Only then is the hint for a server
        // on another PC left out.
        var isUnc = (BackupPath ?? "").TrimStart().StartsWith(@"\\", StringComparison.Ordinal);
        RemoteServerHint = server is not null && !string.IsNullOrWhiteSpace(server.ServerName)
            && !SqlServerNames.IsOnThisPc(server.ServerName) && !isUnc
            ? $"{server.ServerName} is on another PC and saves the backup on that PC. Use a shared " +
              "folder such as \\\\PC\\Backup that this PC can also open."
            : "";
    }

    /// <summary>Default backup folder offered for a server on this PC.</summary>
    public const string DefaultBackupFolder = @"C:\EldeNix\ScheduleBackup";

    private void ApplyDefaultBackupFolder()
    {
        // In edit mode the saved path is never touched.
        if (_editingJobId is not null || SelectedSqlServer is null) return; // edit keeps its saved path
        var server = SelectedSqlServer.ServerName;
        // A blank server name counts as this PC — fill the default folder only when the
        // field is blank; never replace a path the user typed.
        var local = string.IsNullOrWhiteSpace(server) || SqlServerNames.IsOnThisPc(server);
        if (local && string.IsNullOrWhiteSpace(BackupPath))
            BackupPath = DefaultBackupFolder;          // convenience default for THIS PC's server
        else if (!local && string.Equals((BackupPath ?? "").Trim(), DefaultBackupFolder,
                     StringComparison.OrdinalIgnoreCase))
            BackupPath = "";                           // remote server can't use a local folder —
        // clear it (but never a folder the user actually typed) so the network-path
        // hint, field placeholder, and Save() all behave the same as a blank field.
    }

    /// <summary>Base name for the backup file when the user left it blank: the database name,
    /// plus the server's nickname for a non-default server — so several servers backing up the
    /// same database to one shared folder don't overwrite each other's files.</summary>
    private string DefaultBackupFileBaseName()
    {
        var db = SelectedDatabase ?? "";
        // For a non-default server, database Sales becomes "Sales_" followed by the server's
        // ShortName. The default server gets just the database name.
        return SelectedSqlServer is { IsDefault: false } server
            ? $"{db}_{SqlServerNames.ShortName(server.ServerName)}"
            : db;
    }

    /// <summary>Edition name of a server that can't compress backups, shown in the
    /// compression hint.</summary>
    private string _unsupportedEditionName = "";

    /// <summary>Shown next to the Compression checkbox — explains why it's off when the
    /// connected server's edition can't compress backups.</summary>
    public string CompressionHint => CompressionSupported
        ? "Recommended. SQL Server compresses the backup, so the file is much smaller."
        : $"{_unsupportedEditionName} cannot reduce the backup size, so this is off. To save "
          + "space, create a ZIP file below.";

    /// <summary>Compression on (and stays on) when the server supports it, off when it can't.
    /// An unsupported server never overwrites the saved choice — it's restored when a supported
    /// server is selected.</summary>
    private void ApplyCompressionRule()
    {
        _applyingCompressionRule = true;
        // The flag tells OnUseCompressionChanged that this flip comes from the rule, so the user's
        // wish is left unchanged.
        try { UseCompression = CompressionSupported && _compressionWanted; }
        finally { _applyingCompressionRule = false; }
    }

    /// <summary>True when the day boxes are in use: a specific-day schedule, or a daily backup
    /// that keeps copies in day folders.</summary>
    public bool DayBoxesEnabled => !EveryDay || IsBackupDatabase && OrganizeByDay;

    /// <summary>True for any backup run with daily copies enabled.</summary>
    public bool ShowDailyCopyHint => EveryDay && IsBackupDatabase && OrganizeByDay;

    /// <summary>Label above the day boxes — describes what the boxes mean in the current state.</summary>
    public string DayBoxesLabel
    {
        get
        {
            if (EveryDay)
                return IsBackupDatabase
                    ? (OrganizeByDay
                        ? "Also keep a copy in that day's folder (1-Mon to 7-Sun) on:"
                        : "Runs every day. The days are only used when \"Organize into subfolders by day of week\" is ticked.")
                    : "Runs every day. The days are not used for this task type.";
            return "Run on these days:";
        }
    }

    /// <summary>Whether the ZIP sub-options apply — no ZIP, nothing to decompress.</summary>
    public bool ZipOptionsEnabled => CompressionType != CompressionType.None;

    // ── seams the code‑behind wires up ────────────────────────
    public event EventHandler? RequestClose;
    /// <summary>Asks the user to confirm overwriting an existing backup file; returns true to proceed.</summary>
    public Func<string, bool>? ConfirmSameBackupFile { get; set; }

    // ── header / common configuration fields ──────────────────
    [ObservableProperty] private string title = "New schedule";
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string description = "";
    [ObservableProperty] private bool isEnabled = true;

    public ObservableCollection<JobKind> JobKindOptions { get; } =
        new() { JobKind.BackupDatabase, JobKind.UploadFolder };

    public ObservableCollection<SqlServerChoice> SqlServerChoices { get; } = new();
    [ObservableProperty] private string remoteServerHint = "";
    public ObservableCollection<string> Databases { get; } = new();
    [ObservableProperty] private string? selectedDatabase;

    // ── upload folder fields ───────────────────────────
    [ObservableProperty] private string sourceFolderPath = "";
    [ObservableProperty] private string filePattern = "*";
    [ObservableProperty] private bool deleteAfterUpload;
    [ObservableProperty] private bool replaceSameNameOnUpload;

    // ── backup database fields ────────────────────────
    [ObservableProperty] private string backupPath = "";
    [ObservableProperty] private string backupFileBaseName = "";
    // Default OFF — the file keeps its plain name (e.g. ELDENIX\WEEK5) until the
    // user opts in to date/time folders and stamped file names.
    [ObservableProperty] private bool appendTimestamp;
    // Default OFF: each run writes its own self-contained .bak file.
    [ObservableProperty] private bool appendMode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DayBoxesEnabled)), NotifyPropertyChangedFor(nameof(ShowDailyCopyHint)), NotifyPropertyChangedFor(nameof(DayBoxesLabel))] private bool organizeByDay = true; // on by default; editable
    [ObservableProperty] private bool useCompression = true; // on by default — compression is the headline benefit of SQL backups; editable
    /// <summary>False when the selected server's edition can't compress backups; true until
    /// the edition is known.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CompressionHint))] private bool compressionSupported = true;

    /// <summary>The user's own Compression choice. An unsupported server doesn't get to
    /// overwrite it — it's restored the moment a supported server is selected again.</summary>
    private bool _compressionWanted = true;

    private bool _applyingCompressionRule;         // distinguishes a rule-driven flip from an edit
    [ObservableProperty] private bool verifyBackupAfterCreation;

    /// <summary>SQL Server backup compression mode chosen for this schedule — empty/null
    /// <see cref="SqlCompressionChoice"/> when "use server default" (back-compat with
    /// schedules saved before this picker existed). The values offered depend on the
    /// server's major version: ZSTD_LOW/ZSTD_MEDIUM/ZSTD_HIGH need 2025 or later.</summary>
    public ObservableCollection<SqlCompressionChoice> SqlCompressionChoices { get; } = new();
    [ObservableProperty] private SqlCompressionChoice? selectedSqlCompression;
    [ObservableProperty] private string sqlCompressionHint = "";

    [ObservableProperty] private bool useFixedTime = true;
    [ObservableProperty] private DateTime fixedTimeValue = DateTime.Today.AddHours(2);
    [ObservableProperty] private bool useEveryNHours;
    [ObservableProperty] private decimal intervalHours = 6;
    [ObservableProperty] private bool monday, tuesday, wednesday, thursday, friday, saturday, sunday;
    private DaysOfWeekFlags _runDays;              // the specific-day selection, kept while "every day" is ticked
    private DaysOfWeekFlags _copyDays;             // the day-box selection while "every day" is ticked, kept while it's off
    private bool _loadingDays;                     // suppresses the toggle swap while LoadFrom sets the boxes
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DayBoxesEnabled)), NotifyPropertyChangedFor(nameof(ShowDailyCopyHint)), NotifyPropertyChangedFor(nameof(DayBoxesLabel))] private bool everyDay = true;

    // ── backup database compression and upload fields ─────────────────────────
    public ObservableCollection<CompressionType> CompressionOptions { get; } =
        new() { CompressionType.None, CompressionType.Zip };
    [ObservableProperty] private CompressionType compressionType;
    [ObservableProperty] private bool deleteBakAfterZip;
    [ObservableProperty] private bool uploadToSsp;
    public ObservableCollection<SspCredential> SspCredentials { get; } = new();
    [ObservableProperty] private SspCredential? selectedSspCredential;
    [ObservableProperty] private bool deleteLocalAfterUpload;
    [ObservableProperty] private bool overwriteWeekly;
    [ObservableProperty] private string overwriteRetentionDays = "3";

    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isSuccess;

    public ScheduleEditorViewModel(IServiceScopeFactoryAdapter scopes, ILogger<ScheduleEditorViewModel> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>Loads dropdown lists and, in edit mode, populates the form from the existing schedule.</summary>
    public async Task LoadForCreateAsync()
    {
        Title = "New schedule";
        _editingJobId = null;
        await LoadDropdownsAsync();
        // The change hook fills the default folder only when the selection actually changes. This
        // call covers the case where the new first entry equals the previous selection.
        ApplyDefaultBackupFolder();
    }

    public async Task LoadForEditAsync(int jobId)
    {
        Title = $"Edit schedule #{jobId}";
        _editingJobId = jobId;
        await LoadDropdownsAsync();
        using var scope = _scopes.CreateScope();
        var s = await scope.GetRequiredService<SchedulerDbContext>().Schedules.FirstOrDefaultAsync(x => x.JobId == jobId);
        if (s is null) { StatusMessage = $"Schedule {jobId} not found."; return; }

        // Select the schedule's saved SQL Server before the rest of the form is filled in.
        if (s.JobKind == JobKind.BackupDatabase)
        {
            var match = SqlServerChoices.FirstOrDefault(c => c.ConnectionId == s.SqlConnectionId);
            if (match is null && s.SqlConnectionId is not null)
            {
                // its connection was removed since it was saved — keep it selectable
                // rather than silently re-pointing the schedule at another server
                match = new SqlServerChoice(s.SqlConnectionId, "", $"SQL Server #{s.SqlConnectionId} (removed)", IsDefault: false);
                SqlServerChoices.Add(match);
            }
            // Skips the reload when the saved server is already selected. Otherwise it selects the
            // server with the change hook's reload suppressed and awaits one reload here, so the
            // saved database name is kept and the form fill below waits for the lists.
            if (match is not null && !Equals(match, SelectedSqlServer))
            {
                // Without this flag the change hook would start a second reload, fire-and-forget,
                // with the old SelectedDatabase. That reload would supersede this one and drop the
                // saved database.
                _suppressServerReload = true;
                SelectedSqlServer = match;
                _suppressServerReload = false;
                await ReloadServerDataAsync(s.DatabaseName);
            }
        }

        Name = s.Name; Description = s.Description ?? ""; IsEnabled = s.IsEnabled;
        JobKind = s.JobKind == JobKind.UploadFolder ? JobKind.UploadFolder : JobKind.BackupDatabase;
        SourceFolderPath = s.SourceFolderPath ?? ""; FilePattern = string.IsNullOrWhiteSpace(s.FilePattern) ? "*" : s.FilePattern;
        DeleteAfterUpload = s.DeleteAfterUpload; ReplaceSameNameOnUpload = s.ReplaceSameNameOnUpload;
        SelectedDatabase = s.DatabaseName;
        BackupPath = s.BackupPath ?? ""; BackupFileBaseName = s.BackupFileBaseName ?? "";
        AppendTimestamp = s.AppendTimestamp;
        AppendMode = s.AppendMode;   // restore the saved mode
        OrganizeByDay = s.OrganizeByDay;
        // The saved value is the user's wish, recorded here too, since OnUseCompressionChanged does
        // not run when the box already shows it; the rule below may then force it off.
        UseCompression = s.UseCompression;
        _compressionWanted = s.UseCompression;
        // Forces compression off if the already-loaded server can't compress. The saved wish is
        // kept for a later switch to a server that can.
        ApplyCompressionRule();
        VerifyBackupAfterCreation = s.VerifyBackupAfterCreation;
        UseFixedTime = s.ScheduleType == ScheduleType.FixedTime; UseEveryNHours = s.ScheduleType == ScheduleType.EveryNHours;
        // Only the time of day matters. The saved time is placed on today's date for the picker.
        if (s.FixedTime is not null) FixedTimeValue = DateTime.Today.Add(s.FixedTime.Value.ToTimeSpan());
        IntervalHours = s.IntervalHours ?? 6m;
        // Re-entrance guard: setting EveryDay would otherwise swap the boxes to "all days"
        // and corrupt _runDays/_copyDays while they're loaded; SetDays then restores the real selection.
        _loadingDays = true;
        try
        {
            EveryDay = s.IsDaily;
            // Daily backups store their specific days separately — restore both selections
            // so toggling "every day" off again keeps them.
            _runDays = s.IsDaily ? DaysOfWeekFlags.None : s.DaysOfWeek;
            _copyDays = s.IsDaily ? s.DailyCopyDays : DaysOfWeekFlags.None;
            SetDays(s.IsDaily ? _copyDays : _runDays);
        }
        finally { _loadingDays = false; }
        // Any stored value other than None is shown as Zip, the only other option offered.
        CompressionType = s.CompressionType == CompressionType.None ? CompressionType.None : CompressionType.Zip;
        DeleteBakAfterZip = s.DeleteBakAfterZip;
        UploadToSsp = s.UploadToSsp;
        // Only active credentials are listed, so a schedule whose credential is now inactive or
        // gone loads with none selected, and Validate will ask for one.
        SelectedSspCredential = s.SspCredentialId is null ? null
            : SspCredentials.FirstOrDefault(c => c.CredentialId == s.SspCredentialId.Value);
        DeleteLocalAfterUpload = s.DeleteLocalAfterUpload;
        OverwriteWeekly = s.OverwriteWeekly;
        // Out-of-range stored values are brought into 1–7. Zero or less becomes 3, and 9 becomes
        // 7.
        OverwriteRetentionDays = Math.Clamp(s.OverwriteRetentionDays <= 0 ? 3 : s.OverwriteRetentionDays, 1, 7)
            .ToString(CultureInfo.InvariantCulture);
        // A stored mode with no matching entry falls back to the first choice, Default.
        SelectedSqlCompression = SqlCompressionChoices.FirstOrDefault(c => c.Value == s.SqlCompressionMode)
            ?? SqlCompressionChoices.FirstOrDefault();
    }

    /// <summary>Reloads the database list and compression-mode choices for the selected SQL
    /// Server. Runs on a version counter so a slow reply from a previously-selected server can
    /// never overwrite the current one — called on dialog open and whenever Server changes.</summary>
    private async Task ReloadServerDataAsync(string? keepDatabase)
    {
        // The number is taken and the server captured before the first await. A quick second
        // selection then always gets a higher number than this call.
        var version = ++_serverReloadVersion;
        // Every await below works on this captured choice, not on the live SelectedSqlServer,
        // which can change mid-reload.
        var selected = SelectedSqlServer;
        var databases = new List<string>();
        int serverMajor = 0; SqlServerEdition? edition = null; string? note = null;
        try
        {
            using var scope = _scopes.CreateScope();
            var resolved = await scope.GetRequiredService<SqlServerConnectionService>()
                .ResolveAsync(selected?.ConnectionId);
            if (resolved.ConnectionString is null)
            {
                // Without this, selecting an unresolvable server left the OLD server's
                // databases loaded while the label showed the NEW one (stale data).
                note = resolved.Error;
            }
            else
            {
                var sql = scope.GetRequiredService<SqlServerHelper>();
                try { databases = await sql.ListUserDatabasesAsync(resolved.ConnectionString); }
                catch (Exception ex)
                {
                    // Can't reach the server (or no permission to list databases) — the
                    // dropdown just stays empty, user can type a name manually instead.
                    _logger.LogWarning(ex, "Could not list databases on {Server} — dropdown will be empty.", resolved.ServerName);
                    note = "Note: could not list databases on this SQL Server (check the connection in "
                           + "Settings). You can still type a name manually.";
                }
                // Needed for ZSTD options, which require SQL Server 2025 or later.
                serverMajor = await sql.GetServerMajorVersionAsync(resolved.ConnectionString);
                // If the version or edition query throws, the outer catch runs. serverMajor stays
                // 0, so ZSTD stays locked, and edition stays null, so compression counts as
                // supported.
                edition = await sql.GetEditionAsync(resolved.ConnectionString);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the selected SQL Server.");
            note = "Note: could not list databases on this SQL Server (check the connection in "
                   + "Settings). You can still type a name manually.";
        }

        // A newer reload started while this one was awaiting, so its lists and edition belong to
        // an earlier server selection. Writing them now would show one server's databases under
        // another server's name.
        if (version != _serverReloadVersion) return; // superseded by a newer selection

        Databases.Clear();
        foreach (var db in databases) Databases.Add(db);
        if (!string.IsNullOrWhiteSpace(keepDatabase)) SelectedDatabase = keepDatabase;

        var keepMode = SelectedSqlCompression?.Value;
        BuildSqlCompressionChoices(serverMajor >= 17);
        // Keeps the previous mode only if it is still enabled on the new server. For example,
        // ZSTD_HIGH chosen on one server falls back to the first entry (Default) after switching
        // to a server below major version 17.
        SelectedSqlCompression = SqlCompressionChoices.FirstOrDefault(c => c.Value == keepMode && c.IsEnabled)
            ?? SqlCompressionChoices.FirstOrDefault();

        _unsupportedEditionName = edition?.DisplayName ?? "";
        // An unknown edition counts as supported, so a failed edition query never switches
        // compression off.
        CompressionSupported = edition?.SupportsBackupCompression ?? true;
        OnPropertyChanged(nameof(CompressionHint));
        // Runs after CompressionSupported is updated, so the checkbox follows the new server while
        // the user's own choice stays in _compressionWanted.
        ApplyCompressionRule();

        // Reloads run on every server switch — drop the previous server's note/message
        // instead of letting a manual name meant for this server carry over.
        if (_serverNote is not null && StatusMessage == _serverNote) StatusMessage = "";
        _serverNote = note;
        if (note is not null) StatusMessage = note;
    }

    /// <summary>Rebuilds the compression choices — the ZSTD options are disabled when the
    /// server doesn't support them (SQL Server 2025 or later only).
    /// &quot;Default&quot; is always first and always enabled.</summary>
    private void BuildSqlCompressionChoices(bool zstdSupported)
    {
        // With ZSTD unsupported, the three ZSTD entries stay listed but disabled, with the suffix
        // explaining why.
        var suffix = zstdSupported ? "" : "  (requires SQL Server 2025)";
        SqlCompressionChoices.Clear();
        SqlCompressionChoices.Add(new SqlCompressionChoice("Default — works on all versions", null, true));
        SqlCompressionChoices.Add(new SqlCompressionChoice("ZSTD Low — fastest" + suffix, "ZSTD_LOW", zstdSupported));
        SqlCompressionChoices.Add(new SqlCompressionChoice("ZSTD Medium — balanced" + suffix, "ZSTD_MEDIUM", zstdSupported));
        SqlCompressionChoices.Add(new SqlCompressionChoice("ZSTD High — smallest file" + suffix, "ZSTD_HIGH", zstdSupported));

        // Fills the selection only when none exists. ReloadServerDataAsync replaces it right after
        // with an entry from the new list.
        SelectedSqlCompression ??= SqlCompressionChoices[0];
        SqlCompressionHint = zstdSupported
            ? "ZSTD (SQL Server 2025) is ~2x faster and ~30-50% smaller than the default algorithm. Low is the recommended starting point."
            : "ZSTD options are locked because this SQL Server doesn't support them. Upgrading to SQL Server 2025 unlocks ~2x faster, ~30-50% smaller backups.";
    }

    private async Task LoadDropdownsAsync()
    {
        using var scope = _scopes.CreateScope();

        // Clearing and refilling the server list would otherwise start a reload for each selection
        // change. One reload is awaited explicitly below instead.
        _suppressServerReload = true;
        try
        {
            var sqlSvc = scope.GetRequiredService<SqlServerConnectionService>();
            SqlServerChoices.Clear();

            // The app's stored default server comes first.
            var defaultName = sqlSvc.DefaultServerName;
            SqlServerChoices.Add(new SqlServerChoice(null, defaultName,
                string.IsNullOrWhiteSpace(defaultName) ? "(default)" : $"{defaultName}  (default)",
                IsDefault: true));
            foreach (var c in await sqlSvc.ListAsync())
                SqlServerChoices.Add(new SqlServerChoice(c.ConnectionId, c.ServerName, c.ServerName, IsDefault: false));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load the SQL Server list — only the default server is offered.");
            if (SqlServerChoices.Count == 0)
                SqlServerChoices.Add(new SqlServerChoice(null, "", "(default)", IsDefault: true));
        }
        finally
        {
            // Start on the default entry BEFORE releasing the suppress flag —
            // otherwise the handler fires on the first real selection.
            SelectedSqlServer = SqlServerChoices[0];
            _suppressServerReload = false;
        }

        // Needed because the selection above happened with reloads suppressed.
        await ReloadServerDataAsync(SelectedDatabase);

        try
        {
            var db = scope.GetRequiredService<SchedulerDbContext>();
            var sspCredentials = await db.SspCredentials.AsNoTracking()
                .Where(c => c.IsActive).OrderBy(c => c.Name).ToListAsync();
            SspCredentials.Clear();
            foreach (var credential in sspCredentials)
                SspCredentials.Add(credential);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load SSP credentials.");
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        StatusMessage = "";
        // Nothing is opened or changed when validation fails.
        if (!Validate(out var error)) { StatusMessage = error; return; }
        IsBusy = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.GetRequiredService<SchedulerDbContext>();

            Schedule s;
            if (_editingJobId is not null)
            {
                s = await db.Schedules.FirstAsync(x => x.JobId == _editingJobId.Value);
                s.UpdatedAt = DateTime.UtcNow;
            }
            else { s = new Schedule { Name = Name, CreatedBy = Environment.UserName, DateInUploadName = true }; db.Schedules.Add(s); }

            s.Name = Name.Trim(); s.Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();
            s.IsEnabled = IsEnabled;
            s.JobKind = JobKind;
            // Fields for the other job kind are cleared, so a schedule switched between kinds
            // keeps no leftover settings.
            if (JobKind == JobKind.UploadFolder)
            {
                s.DatabaseName = null; s.SqlConnectionId = null; s.BackupPath = null; s.BackupFileBaseName = null;
                s.AppendTimestamp = false;
                s.AppendMode = false;          // backup-only
                s.OrganizeByDay = false;
                s.UseCompression = false;
                s.VerifyBackupAfterCreation = false;
                s.SqlCompressionMode = null;
                s.CompressionType = CompressionType.None; s.DeleteBakAfterZip = false;
                s.SourceFolderPath = SourceFolderPath.Trim();
                s.FilePattern = string.IsNullOrWhiteSpace(FilePattern) ? "*" : FilePattern.Trim();
                s.DeleteAfterUpload = DeleteAfterUpload;
                s.ReplaceSameNameOnUpload = ReplaceSameNameOnUpload;
            }
            else
            {
                s.DatabaseName = SelectedDatabase;
                s.SqlConnectionId = SelectedSqlServer?.ConnectionId;
                s.BackupPath = BackupPath.Trim();
                // A blank field falls back to the database name — left empty the task fails at run
                // time with "Backup file base name was empty". Non-default servers get their
                // nickname appended so several of them can share one backup folder.
                s.BackupFileBaseName = string.IsNullOrWhiteSpace(BackupFileBaseName)
                    ? DefaultBackupFileBaseName() : BackupFileBaseName.Trim();
                s.AppendTimestamp = AppendTimestamp;
                s.AppendMode = AppendMode;
                s.OrganizeByDay = OrganizeByDay;
                s.UseCompression = UseCompression;
                s.VerifyBackupAfterCreation = VerifyBackupAfterCreation;
                s.SqlCompressionMode = SelectedSqlCompression?.Value;
                s.SourceFolderPath = null; s.FilePattern = null;
                s.DeleteAfterUpload = false; s.ReplaceSameNameOnUpload = false;
            }

            s.ScheduleType = UseFixedTime ? ScheduleType.FixedTime : ScheduleType.EveryNHours;
            s.FixedTime = UseFixedTime ? TimeOnly.FromDateTime(FixedTimeValue) : null;
            s.IntervalHours = UseEveryNHours ? IntervalHours : null;
            s.IsDaily = EveryDay;
            // "every day" ignores the day boxes for any job; only specific-day runs use them
            s.DaysOfWeek = EveryDay ? DaysOfWeekFlags.All : CombineDays();
            // backup-only: which days get the extra folder copy (upload jobs never have copy days)
            s.DailyCopyDays = EveryDay && JobKind == JobKind.BackupDatabase && OrganizeByDay ? CombineDays() : DaysOfWeekFlags.None;
            if (JobKind == JobKind.BackupDatabase)
            {
                s.CompressionType = CompressionType;
                s.DeleteBakAfterZip = CompressionType != CompressionType.None && DeleteBakAfterZip;
            }
            // Upload-folder jobs always upload. For backups it is the user's choice.
            s.UploadToSsp = JobKind == JobKind.UploadFolder || UploadToSsp;
            s.SspCredentialId = s.UploadToSsp ? SelectedSspCredential?.CredentialId : null;
            s.SspFolderPath = null;          // not set from the form — never leave a stale value on save
            s.DeleteLocalAfterUpload = JobKind == JobKind.BackupDatabase && DeleteLocalAfterUpload;
            s.OverwriteWeekly = JobKind == JobKind.BackupDatabase && OverwriteWeekly;
            // Retention is only validated when OverwriteWeekly is on. An unparseable value is
            // otherwise saved as 3.
            s.OverwriteRetentionDays = TryGetOverwriteRetentionDays(out var overwriteRetentionDays)
                ? overwriteRetentionDays : 3;

            // Both checks run on the unsaved entity. Returning here leaves the database untouched,
            // because SaveChangesAsync has not been called, and the finally still clears IsBusy.
            if (s.JobKind == JobKind.BackupDatabase)
            {
                // Two servers writing to one backup folder would overwrite each other's files.
                var otherServers = await db.Schedules.AsNoTracking()
                    .Where(o => o.JobId != s.JobId && o.JobKind == JobKind.BackupDatabase
                                && o.SqlConnectionId != s.SqlConnectionId)
                    .ToListAsync();
                var conflict = ScheduleConflictChecker.FindCrossServerConflict(s, otherServers);
                if (conflict is not null)
                { StatusMessage = ScheduleConflictChecker.Describe(conflict); return; }

                var sameServer = await db.Schedules.AsNoTracking()
                    .Where(o => o.JobId != s.JobId && o.JobKind == JobKind.BackupDatabase
                                && o.SqlConnectionId == s.SqlConnectionId)
                    .ToListAsync();
                var overwrite = ScheduleConflictChecker.FindSameServerOverwrite(s, sameServer);
                // Without a confirmation callback, a same-server overwrite is saved without
                // asking.
                if (overwrite is not null && ConfirmSameBackupFile is not null
                    && !ConfirmSameBackupFile(
                        ScheduleConflictChecker.DescribeSameServerOverwrite(overwrite)))
                {
                    StatusMessage =
                        "Not saved. Choose another backup folder or file name, or tick " +
                        "\"Add the date and time to each backup file name\".";
                    return;
                }
            }

            // Only reached after both conflict checks pass or the user confirms.
            await db.SaveChangesAsync();

            // Re-arm the new/changed job now instead of waiting for the periodic sync.
            // Best-effort — the periodic sync picks it up otherwise.
            try { await scope.GetRequiredService<SchedulerHost>().SyncSchedulesAsync(CancellationToken.None); }
            catch (Exception ex) { _logger.LogWarning(ex, "Quartz re-sync after save failed; will pick up at next periodic sync."); }

            // Set before RequestClose so the closing window can read the result.
            IsSuccess = true;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Schedule save failed.");
            StatusMessage = "Save failed: " + DescribeException(ex);
        }
        finally { IsBusy = false; }
    }

    // The outermost exception message is usually a generic EF wrapper — walk the
    // inner exceptions too so the dialog shows the actual SQL error.
    private static string DescribeException(Exception ex)
    {
        var messages = new List<string>();
        // Walks at most four exceptions and skips repeated messages. Two nested exceptions give
        // "outer message  →  inner message".
        for (var current = ex; current is not null && messages.Count < 4; current = current.InnerException)
        {
            var message = current.Message?.Trim();
            if (!string.IsNullOrEmpty(message) && !messages.Contains(message))
                messages.Add(message);
        }
        return string.Join("  →  ", messages);
    }

    [RelayCommand] private void Cancel() => RequestClose?.Invoke(this, EventArgs.Empty);

    // ── property change hooks ─────────────────────────────────
    partial void OnJobKindChanged(JobKind value)
    {
        // Upload jobs always upload. Switching back to a backup job leaves UploadToSsp ticked
        // until the user changes it.
        if (value == JobKind.UploadFolder) UploadToSsp = true;
    }

    partial void OnSelectedSqlServerChanged(SqlServerChoice? value)
    {
        // The hint and default folder update even while reloads are suppressed, because they
        // depend only on the selection.
        UpdateRemoteServerHint();
        ApplyDefaultBackupFolder();
        if (_suppressServerReload) return;
        // Fire-and-forget. Overlapping reloads are resolved by the version counter in
        // ReloadServerDataAsync.
        _ = ReloadServerDataAsync(SelectedDatabase);
    }

    partial void OnRemoteServerHintChanged(string value) => OnPropertyChanged(nameof(HasRemoteServerHint));

    partial void OnBackupPathChanged(string value) => UpdateRemoteServerHint();

    partial void OnUseCompressionChanged(bool value)
    {
        // Only user edits and loads update the wish. Flips made by ApplyCompressionRule are not
        // recorded, so a later supported server can restore the wish.
        if (!_applyingCompressionRule) _compressionWanted = value;
    }

    // Swaps the boxes between the specific-day selection and the daily-copy selection.
    partial void OnEveryDayChanged(bool value)
    {
        // LoadFrom restores both selections itself. Swapping here would overwrite them.
        if (_loadingDays) return;
        // Example: with Mon and Wed ticked, turning every day on stores Mon|Wed as run days and
        // shows the saved copy days. Turning it off stores the shown boxes as copy days and brings
        // Mon|Wed back.
        if (value) { _runDays = CombineDays(); SetDays(_copyDays); }
        else { _copyDays = CombineDays(); SetDays(_runDays); }
    }

    partial void OnCompressionTypeChanged(CompressionType value) => OnPropertyChanged(nameof(ZipOptionsEnabled));

    // ── helpers ───────────────────────────────────────────────
    private void SetDays(DaysOfWeekFlags d)
    {
        Monday = (d & DaysOfWeekFlags.Mon) != 0; Tuesday = (d & DaysOfWeekFlags.Tue) != 0;
        Wednesday = (d & DaysOfWeekFlags.Wed) != 0; Thursday = (d & DaysOfWeekFlags.Thu) != 0;
        Friday = (d & DaysOfWeekFlags.Fri) != 0; Saturday = (d & DaysOfWeekFlags.Sat) != 0;
        Sunday = (d & DaysOfWeekFlags.Sun) != 0;
    }
    private DaysOfWeekFlags CombineDays()
    {
        var d = DaysOfWeekFlags.None;
        if (Monday) d |= DaysOfWeekFlags.Mon; if (Tuesday) d |= DaysOfWeekFlags.Tue;
        if (Wednesday) d |= DaysOfWeekFlags.Wed; if (Thursday) d |= DaysOfWeekFlags.Thu;
        if (Friday) d |= DaysOfWeekFlags.Fri; if (Saturday) d |= DaysOfWeekFlags.Sat;
        if (Sunday) d |= DaysOfWeekFlags.Sun;
        return d;
    }

    private bool Validate(out string error)
    {
        if (string.IsNullOrWhiteSpace(Name)) { error = "Name is required."; return false; }
        if (JobKind == JobKind.UploadFolder)
        {
            if (string.IsNullOrWhiteSpace(SourceFolderPath)) { error = "Choose the folder that contains the files to upload."; return false; }
            if (SelectedSspCredential is null) { error = "Choose the SSP connection that will receive the files."; return false; }
        }
        else
        {
            if (SelectedSqlServer is null) { error = "Choose a SQL Server."; return false; }
            if (string.IsNullOrWhiteSpace(SelectedDatabase)) { error = "Pick a database."; return false; }
            if (string.IsNullOrWhiteSpace(BackupPath)) { error = "Backup folder is required."; return false; }
            if (UploadToSsp && SelectedSspCredential is null)
            { error = "Upload to SSP is on — pick an SSP connection."; return false; }
        }
        if (!UseFixedTime && !UseEveryNHours) { error = "Choose a schedule type."; return false; }
        if (UseEveryNHours && IntervalHours <= 0) { error = "Interval must be greater than 0."; return false; }
        // The boxes are required only for specific-day runs. With every day ticked, an empty
        // selection is allowed.
        if (!EveryDay && CombineDays() == DaysOfWeekFlags.None) { error = "Pick at least one day, or tick 'every day'."; return false; }
        // Retention days are checked only for backups with OverwriteWeekly on, matching the
        // fallback to 3 in SaveAsync.
        if (JobKind == JobKind.BackupDatabase && OverwriteWeekly
            && !TryGetOverwriteRetentionDays(out _))
        {
            error = "Days to keep must be a whole number from 1 to 7.";
            return false;
        }

        error = ""; return true;
    }

    private bool TryGetOverwriteRetentionDays(out int days)
    {
        // NumberStyles.None rejects signs, spaces and separators. "3" and "07" pass; " 3", "+3"
        // and "3.0" fail, as does anything outside 1–7.
        if (int.TryParse(OverwriteRetentionDays, NumberStyles.None, CultureInfo.InvariantCulture, out days)
            && days is >= 1 and <= 7)
        {
            return true;
        }
        return false;
    }
}
