using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ControlzEx.Theming;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Lets an Admin repoint the app at a different MSSQL instance. Reads the
/// current <c>BackupSqlServer</c> connection string back into individual fields, builds a new
/// one on Test/Save, and writes it to <c>appsettings.json</c> before raising
/// <see cref="RequestClose"/>.
///
/// <para><b>Why a direct JSON write here?</b> <see cref="IConfiguration"/> is read-only and
/// never writes back.</para>
///
/// <para>Test Connection does a real open + <c>SELECT</c> round-trip against the server.</para>
/// </summary>
public partial class EditDbConnectionViewModel : ObservableObject
{

    private const string AppsettingsFileName = "appsettings.json";
    private const string ConnectionKey = "BackupSqlServer";

    private readonly IConfiguration _config;
    private readonly ILogger<EditDbConnectionViewModel> _logger;

    public EditDbConnectionViewModel(IConfiguration config, ILogger<EditDbConnectionViewModel> logger)
    {
        _config = config;
        _logger = logger;
        // The settings file is resolved next to the executable, not the working directory.
        AppsettingsPath = Path.Combine(AppContext.BaseDirectory, AppsettingsFileName);
    }

    [ObservableProperty] private string serverName = "";
    [ObservableProperty] private bool useWindowsAuth = true;
    [ObservableProperty] private string username = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private bool trustServerCertificate = true;
    [ObservableProperty] private string testStatus = "";
    [ObservableProperty] private bool testStatusIsError;
    [ObservableProperty] private bool isBusy;

    /// <summary>True only after a successful Test Connection — Save refuses to persist until then,
    /// so a misconfigured server can't be persisted by a careless click.</summary>
    [ObservableProperty] private bool testSucceeded;

    [ObservableProperty] private bool isSuccess;

    public string AppsettingsPath { get; }

    /// <summary>Pre-fills <see cref="ServerName"/>/<see cref="UseWindowsAuth"/>/<see cref="Username"/>/
    /// <see cref="Password"/>/<see cref="TrustServerCertificate"/> from the currently-loaded
    /// connection string, so editing rarely starts from a blank form.</summary>
    public Task InitializeAsync()
    {
        var existing = _config.GetConnectionString(ConnectionKey);
        if (!string.IsNullOrWhiteSpace(existing))
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(existing);
                ServerName = builder.DataSource;
                UseWindowsAuth = builder.IntegratedSecurity;
                // Null falls back to empty so the bound text fields always get a string.
                Username = builder.UserID ?? "";
                Password = builder.Password ?? "";
                TrustServerCertificate = builder.TrustServerCertificate;
            }
            catch (Exception ex)
            {
                // A string that cannot be parsed leaves the field defaults in place.
                _logger.LogWarning(ex, "Could not parse existing connection string; starting with blank form.");
            }
        }
        return Task.CompletedTask;
    }

    public string BuildConnectionString()
    {
        // ConnectTimeout is in seconds and limits how long a test waits on an unreachable server.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = ServerName.Trim(),
            IntegratedSecurity = UseWindowsAuth,
            TrustServerCertificate = TrustServerCertificate,
            ConnectTimeout = 10
        };
        // Credentials are only written for SQL authentication. With Windows auth, whatever is left
        // in the username and password fields stays out of the string.
        if (!UseWindowsAuth)
        {
            builder.UserID = Username.Trim();
            builder.Password = Password;
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Any edit to the server, auth mode, credentials or certificate trust clears a passed test, so
    /// Save only ever writes values that were tested as they stand.
    /// </summary>
    partial void OnServerNameChanged(string value) => TestSucceeded = false;
    partial void OnUseWindowsAuthChanged(bool value) => TestSucceeded = false;
    partial void OnUsernameChanged(string value) => TestSucceeded = false;
    partial void OnPasswordChanged(string value) => TestSucceeded = false;
    partial void OnTrustServerCertificateChanged(bool value) => TestSucceeded = false;

    [RelayCommand]
    private async Task TestAsync()
    {
        // This ignores repeat clicks while a test is still running.
        if (IsBusy) return;
        if (string.IsNullOrWhiteSpace(ServerName))
        {
            TestStatusIsError = true;
            TestStatus = "Server name is required.";
            return;
        }

        IsBusy = true;
        TestStatusIsError = false;
        TestStatus = "Testing connection...";
        try
        {
            var tested = BuildConnectionString();
            await using var conn = new SqlConnection(tested);
            await conn.OpenAsync();
            // The query proves the server answers commands, not just that the login was accepted.
            await using var cmd = new SqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync();
            // An edit made while the test ran voids the pass.
            TestSucceeded = tested == BuildConnectionString();
            TestStatusIsError = false;
            TestStatus = $"Connected to {ServerName}.";
        }
        catch (Exception ex)
        {
            TestSucceeded = false;
            TestStatusIsError = true;
            // Only the first line of the message is kept so the status fits on one line. A line
            // over 200 characters is cut to 197 plus "...", so a 250-character line shows as
            // exactly 200.
            var firstLine = (ex.Message ?? "").Split('\n').FirstOrDefault()?.Trim() ?? ex.GetType().Name;
            TestStatus = $"Failed: {(firstLine.Length > 200 ? firstLine[..197] + "..." : firstLine)}";
            _logger.LogWarning(ex, "Connection test failed.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!TestSucceeded)
        {
            TestStatusIsError = true;
            TestStatus = "Please run a successful Test Connection before saving.";
            return;
        }

        IsBusy = true;
        try
        {
            var newConnectionString = BuildConnectionString();
            await UpdateAppSettingsAsync(newConnectionString);

            // IsSuccess is set before the close event fires, so listeners can read the outcome.
            IsSuccess = true;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not save appsettings.json.");
            TestStatusIsError = true;
            TestStatus = $"Could not save: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(this, EventArgs.Empty);

    /// <summary>Reads the existing <c>appsettings.json</c> into a <see cref="JsonNode"/> tree and
    /// overwrites only <c>ConnectionStrings:BackupSqlServer</c>, leaving everything else
    /// untouched.</summary>
    private async Task UpdateAppSettingsAsync(string newConnectionString)
    {
        JsonNode root;
        if (File.Exists(AppsettingsPath))
        {
            var existing = await File.ReadAllTextAsync(AppsettingsPath);
            // Case-insensitive lookup lets an existing "connectionStrings" key be updated instead
            // of gaining a second section. Parse returns null for a file holding just "null",
            // which falls back to an empty object.
            root = JsonNode.Parse(existing, new JsonNodeOptions { PropertyNameCaseInsensitive = true })
                   ?? new JsonObject();
        }
        else
        {
            root = new JsonObject();
        }

        // A missing section, or one that is not an object, is replaced with a fresh object.
        if (root["ConnectionStrings"] is not JsonObject section)
        {
            section = new JsonObject();
            root["ConnectionStrings"] = section;
        }
        section[ConnectionKey] = newConnectionString;

        var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(AppsettingsPath, json);
    }

    public event EventHandler? RequestClose;
}
