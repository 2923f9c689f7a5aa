/*
 * The wizard connects to an old SmartScheduler server, checks what it can import and runs the
 * import. It has three steps: scan, progress and results. On step 1 it builds a connection string,
 * either from the backup Settings connection string or from the server and login typed by the
 * user. It then checks the master database for the ScheduleTime and ScheduleLog tables and asks
 * MigrationService for a preview. Any change to the chosen server or its credentials clears the
 * preview and the remembered connection string, so an import can only start from a scan of the
 * current source. StartMigrationAsync reuses that connection string and, for a non-Settings
 * server, finds or creates its saved connection entry before it runs the import. IsBusy blocks
 * both commands while either one is running.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Migration;

namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Drives the "Import tasks from old version" wizard:
/// pick the server, scan it for the old task data, then import schedules and history.
/// </summary>
public partial class MigrationWizardViewModel : ObservableObject
{
    /// <summary>
    /// Used as InitialCatalog. The probe query also names master.sys.tables explicitly.
    /// </summary>
    private const string LegacyDatabase = "master";

    private readonly IServiceScopeFactoryAdapter _scopes;
    private readonly ILogger<MigrationWizardViewModel> _logger;
    /// <summary>
    /// May be empty. In that case no configured server is offered and the wizard starts on "Other
    /// server".
    /// </summary>
    private readonly string _configuredConnectionString;
    /// <summary>
    /// Stays empty unless the Settings connection string parses and has a non-empty DataSource. The
    /// same holds for _configuredLogin.
    /// </summary>
    private readonly string _configuredDataSource = "";
    private readonly string _configuredLogin = "";
    /// <summary>
    /// The connection string of the last scan that succeeded. It is null before any scan, after a
    /// failed scan and after any change to the source.
    /// </summary>
    private string? _scannedConnectionString;

    public MigrationWizardViewModel(
        IServiceScopeFactoryAdapter scopes,
        IOptions<BackupOptions> backupOptions,
        ILogger<MigrationWizardViewModel> logger)
    {
        _scopes = scopes;
        _logger = logger;
        _configuredConnectionString = backupOptions.Value.SqlConnectionString;

        // Offer the backup target server from Settings; any other server needs its own login.
        if (!string.IsNullOrWhiteSpace(_configuredConnectionString))
        {
            // A connection string that cannot be parsed is only logged. HasConfiguredServer stays
            // false, so the fallback below applies.
            try
            {
                var b = new SqlConnectionStringBuilder(_configuredConnectionString);
                _configuredDataSource = b.DataSource ?? "";
                HasConfiguredServer = _configuredDataSource.Length > 0;
                if (HasConfiguredServer)
                {
                    // Example: "Server=db1;User ID=backup;Password=..." gives the summary "db1  —
                    // SQL login 'backup'".
                    _configuredLogin = b.IntegratedSecurity
                        ? "Windows login"
                        : "SQL login '" + b.UserID + "'";
                    ConfiguredServerSummary = _configuredDataSource + "  —  " + _configuredLogin;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not parse the backup server connection string.");
            }
        }

        if (!HasConfiguredServer)
        {
            ConfiguredServerSummary = "No backup server is set up yet (Settings → Backup target server).";
            // The change handlers already switch UseOtherServer on when UseConfiguredServer goes
            // false, so the next assignment changes nothing.
            UseConfiguredServer = false;
            UseOtherServer = true;
        }

        foreach (var inst in SqlInstanceLocator.ListLocalInstances())
            LocalInstances.Add(inst);

        // The configured server may not be among the local instances; keep it selectable.
        var configuredNormalized = NormalizeServer(_configuredDataSource);
        // Names are compared after SqlServerNames.Normalize and without regard to case. A
        // configured server that is not in the list goes to the top so it can still be picked.
        if (HasConfiguredServer &&
            !LocalInstances.Any(i => NormalizeServer(i).Equals(configuredNormalized,
                                                               StringComparison.OrdinalIgnoreCase)))
        {
            LocalInstances.Insert(0, _configuredDataSource);
        }

        // Prefill the configured server, otherwise the first local instance.
        ServerName = HasConfiguredServer
            ? _configuredDataSource
            : LocalInstances.FirstOrDefault() ?? "";
    }

    /// <summary>Local SQL Server instances found by <see cref="SqlInstanceLocator"/>.</summary>
    public ObservableCollection<string> LocalInstances { get; } = new();

    /// <summary>
    /// 1 is the scan step, 2 shows import progress and 3 shows the results. ShowStep1 to ShowStep3
    /// are derived from this value.
    /// </summary>
    [ObservableProperty] private int currentStep = 1;

    /// <summary>True: scan the Settings backup server. False: another server.</summary>
    [ObservableProperty] private bool useConfiguredServer = true;   // fires OnUseConfiguredServerChanged
    /// <summary>
    /// Together with useConfiguredServer this works as a radio pair. The change handlers keep
    /// exactly one of the two true.
    /// </summary>
    [ObservableProperty] private bool useOtherServer;               // fires OnUseOtherServerChanged

    public bool ShowStep1 => CurrentStep == 1;
    public bool ShowStep2 => CurrentStep == 2;
    public bool ShowStep3 => CurrentStep == 3;

    // other server
    [ObservableProperty] private string serverName = "";            // fires OnServerNameChanged
    /// <summary>
    /// The login fields below only matter when UseOtherServer is true. BuildSourceConnectionString
    /// ignores them for the Settings server.
    /// </summary>
    [ObservableProperty] private bool useWindowsAuth = true;        // fires OnUseWindowsAuthChanged
    [ObservableProperty] private string username = "";              // fires OnUsernameChanged
    [ObservableProperty] private string password = "";              // fires OnPasswordChanged

    // status
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private MigrationPreview? preview;

    // results
    [ObservableProperty] private MigrationReport? report;
    [ObservableProperty] private string progressLine = "";

    [ObservableProperty] private bool hasConfiguredServer;
    [ObservableProperty] private string configuredServerSummary = "";

    public bool HasStatus => !string.IsNullOrEmpty(StatusText);

    /// <summary>
    /// A preview exists only after a successful scan of the current source, so this also means the
    /// scan is still valid.
    /// </summary>
    public bool CanStartMigration => !IsBusy && Preview is not null;

    /// <summary>
    /// Settings mode needs a parsed server. Other mode needs a server name and, with SQL login, a
    /// username. An empty password is allowed.
    /// </summary>
    public bool CanScan => !IsBusy && (UseConfiguredServer
        ? HasConfiguredServer
        : !string.IsNullOrWhiteSpace(ServerName) && (UseWindowsAuth || !string.IsNullOrWhiteSpace(Username)));

    /// <summary>The server to scan: the Settings server, or what was typed under "Other server".</summary>
    private string CurrentServerName =>
        UseConfiguredServer ? _configuredDataSource : ServerName.Trim();

    /// <summary>
    /// The ShowStep properties are computed, so their change notifications must be raised by hand
    /// whenever the step changes.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(ShowStep1));
        OnPropertyChanged(nameof(ShowStep2));
        OnPropertyChanged(nameof(ShowStep3));
    }

    /// <summary>
    /// Setting UseOtherServer runs its own handler, which sets this flag again. The generated
    /// setters skip equal values, so the back-and-forth stops after one round.
    /// </summary>
    partial void OnUseConfiguredServerChanged(bool value)
    {
        if (value) UseOtherServer = false;
        else if (!UseOtherServer) UseOtherServer = true;   // never leave both cards unselected
        SourceChanged();
    }

    partial void OnUseOtherServerChanged(bool value)
    {
        if (value) UseConfiguredServer = false;
        else if (!UseConfiguredServer) UseConfiguredServer = true;
        SourceChanged();
    }

    /// <summary>
    /// Anything that changes which server would be scanned invalidates a previous scan
    /// (otherwise the wizard would show a count that belongs to a different server).
    /// </summary>
    partial void OnServerNameChanged(string value) => SourceChanged();
    /// <summary>
    /// Each credential change counts as a new source. Typing one password character clears an
    /// earlier scan.
    /// </summary>
    partial void OnUseWindowsAuthChanged(bool value) => SourceChanged();
    partial void OnUsernameChanged(string value) => SourceChanged();
    partial void OnPasswordChanged(string value) => SourceChanged();

    /// <summary>
    /// While a command runs this returns early, so a change made then does not clear the preview or
    /// the remembered connection string.
    /// </summary>
    private void SourceChanged()
    {
        if (IsBusy) return;
        Preview = null;
        _scannedConnectionString = null;
        StatusText = "";
        StatusIsError = false;
        // CanScan depends on the source fields but has no backing field, so it is notified here.
        OnPropertyChanged(nameof(CanScan));
    }

    partial void OnStatusTextChanged(string value) => OnPropertyChanged(nameof(HasStatus));
    /// <summary>
    /// Both command flags read IsBusy, so both must be re-evaluated when it flips.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartMigration));
        OnPropertyChanged(nameof(CanScan));
    }
    partial void OnPreviewChanged(MigrationPreview? value) => OnPropertyChanged(nameof(CanStartMigration));

    /// <summary>
    /// The Settings branch copies every option of the configured string. The other branch builds a
    /// fresh string that trusts the server certificate. Both then switch to master with a 15-second
    /// connect timeout.
    /// </summary>
    private string BuildSourceConnectionString()
    {
        SqlConnectionStringBuilder b;
        if (UseConfiguredServer && !string.IsNullOrWhiteSpace(_configuredConnectionString))
        {
            // Reuse the Settings connection verbatim so encryption / timeout options apply.
            b = new SqlConnectionStringBuilder(_configuredConnectionString);
        }
        else
        {
            b = new SqlConnectionStringBuilder
            {
                DataSource = ServerName.Trim(),
                IntegratedSecurity = UseWindowsAuth,
                TrustServerCertificate = true,
            };
            if (!UseWindowsAuth)
            {
                // The username is trimmed but the password is passed exactly as typed.
                b.UserID = Username.Trim();
                b.Password = Password;
            }
        }

        b.InitialCatalog = LegacyDatabase;   // tables live in master.dbo
        b.ConnectTimeout = 15;
        return b.ConnectionString;
    }

    /// <summary>
    /// Used for logging only. The description never contains the password.
    /// </summary>
    private string DescribeLogin() => UseConfiguredServer
        ? _configuredLogin
        : (UseWindowsAuth ? "Windows login" : "SQL login '" + Username.Trim() + "'");

    [RelayCommand]
    private async Task ScanAsync()
    {
        // Guards against the command running twice, since the button can be pressed again before
        // IsBusy reaches the UI.
        if (IsBusy || !CanScan) return;
        IsBusy = true;
        StatusIsError = false;
        // Clearing first means a failed scan leaves no preview, so the import cannot start from
        // old results.
        Preview = null;
        _scannedConnectionString = null;

        var server = CurrentServerName;
        StatusText = "Connecting to " + server + " and looking for the old task list...";
        _logger.LogInformation("V1 import: scanning {Server} ({Login}).", server, DescribeLogin());

        try
        {
            var connectionString = BuildSourceConnectionString();

            // The cheap table probe runs before MigrationService so that a server without the old
            // data gets its own clear message.
            await using (var probe = new SqlConnection(connectionString))
            {
                await probe.OpenAsync();
                await using var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM master.sys.tables WHERE name IN ('ScheduleTime','ScheduleLog');", probe);
                // ExecuteScalarAsync returns an object. The "is not > 0" pattern is true for null
                // and for 0, and any count above zero passes, so finding either table is enough to
                // continue.
                if (((int?)await cmd.ExecuteScalarAsync()) is not > 0)
                {
                    _logger.LogWarning("V1 import: {Server} has no master.dbo.ScheduleTime / ScheduleLog tables.", server);
                    StatusIsError = true;
                    StatusText = "Connected to " + server + ", but no data from the old SmartScheduler was found there. Check that this is the SQL Server the old SmartScheduler used.";
                    return;
                }
            }

            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<MigrationService>();
            Preview = await svc.ScanAsync(connectionString);
            // Set only after the preview succeeds, so StartMigrationAsync uses the same connection
            // string that was scanned.
            _scannedConnectionString = connectionString;
            StatusIsError = false;
            StatusText =
                $"Found {Preview.OldScheduleCount} schedule(s) and {Preview.OldLogCount} history row(s) on {server}. " +
                $"{Preview.ToMigrateCount} will be imported, {Preview.AlreadyMigratedCount} were already imported earlier.";
        }
        catch (SqlException ex)
        {
            // SQL errors are handled on their own so that their error number can pick a friendlier
            // message.
            _logger.LogError(ex, "Migration scan failed (SQL error {Number}).", ex.Number);
            StatusIsError = true;
            StatusText = DescribeSqlError(ex, server);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Migration scan failed.");
            StatusIsError = true;
            StatusText = "Scan failed: " + FirstLine(ex);
        }
        finally
        {
            // Runs on every path, including the early return after the probe, so the commands are
            // always enabled again.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task StartMigrationAsync()
    {
        if (IsBusy || Preview is null) return;
        IsBusy = true;

        // Switching to step 2 before any work starts shows the progress view while the import
        // runs.
        CurrentStep = 2;
        ProgressLine = "Starting...";
        StatusText = "";

        // Update sets ProgressLine through the WPF dispatcher, so progress reports raised from any
        // thread reach the bound property on the UI thread.
        void Update(string message) => System.Windows.Application.Current.Dispatcher.Invoke(() => ProgressLine = message);

        try
        {
            var progress = new Progress<string>(Update);

            using var scope = _scopes.CreateScope();

            // A server other than the Settings one is looked up in the saved server list,
            // or added to it first, so the imported schedules point at that server.
            var server = CurrentServerName;
            int? connectionId = null;
            var addedNewServer = false;
            // A typed server that names the same server as Settings is treated like the Settings
            // server, and connectionId stays null.
            if (!UseConfiguredServer && !SqlServerNames.SameServer(server, _configuredDataSource))
            {
                var (id, added) = await scope.GetRequiredService<SqlServerConnectionService>()
                    .FindOrCreateAsync(server, UseWindowsAuth, Username, Password);
                connectionId = id;
                addedNewServer = added;
            }

            var svc = scope.GetRequiredService<MigrationService>();
            // Normally set, because Preview and this field are assigned together and SourceChanged
            // clears both. Rebuilding the string is only a fallback.
            var connectionString = _scannedConnectionString ?? BuildSourceConnectionString();
            Report = await svc.MigrateAsync(connectionString, progress, sqlConnectionId: connectionId);
            // Step 3 is shown whether the report says success or failure. A failure is shown
            // through the status text.
            CurrentStep = 3;

            if (Report.Success)
            {
                StatusIsError = false;
                StatusText =
                    $"Import complete in {Report.Duration.TotalSeconds:N1}s. " +
                    $"The imported schedules back up databases on {server}." +
                    (addedNewServer ? $" {server} was added to the SQL Server list in Settings." : "");
            }
            else
            {
                StatusIsError = true;
                StatusText = "Import failed: " + (Report.ErrorMessage ?? "unknown error");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Migration crashed.");
            StatusIsError = true;
            StatusText = "Import crashed: " + ex.Message;
            // A thrown exception also lands on step 3, with the raw exception message instead of a
            // report.
            CurrentStep = 3;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Raised only by the Close command, for whatever hosts the wizard.
    /// </summary>
    public event EventHandler? RequestClose;

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Maps groups of SqlException numbers to advice about the login, permissions, reachability or
    /// timeout. Any other number falls back to the first line of the exception message.
    /// </summary>
    private static string DescribeSqlError(SqlException ex, string server) => ex.Number switch
    {
        18456 or 18452 => "SQL Server " + server + " rejected the login. Check the username and password, or tick 'Use Windows login'.",
        229 or 4060 => "Logged in to " + server + ", but this login is not allowed to read the old SmartScheduler data. Try another login.",
        -1 or 2 or 26 or 40 or 53 or 10061 or 10060 or 11001 or 1231 or 1236 => "Cannot reach SQL Server " + server + ". Check the server name and that SQL Server is running.",
        -2 => server + " did not answer in time. Check that SQL Server is running and reachable from this PC.",
        _ => "Scan failed: " + FirstLine(ex),
    };

    private static string NormalizeServer(string server) => SqlServerNames.Normalize(server);

    /// <summary>
    /// Example: the message "Timeout expired.\nMore details" gives "Timeout expired.". A blank
    /// message gives the exception type name instead.
    /// </summary>
    private static string FirstLine(Exception ex)
    {
        var line = (ex.Message ?? "").Split('\n').FirstOrDefault()?.Trim();
        return string.IsNullOrEmpty(line) ? ex.GetType().Name : line;
    }
}
