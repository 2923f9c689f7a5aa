using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Backup;

/// <summary>
/// Everything the Settings → SQL Servers screen needs for the saved, non-default servers: list,
/// add, edit, test, remove. The default comes from the backup options and is configured
/// separately, so it is never listed here.
///
/// Resolution for a schedule's own server: the default when the stored id is null, otherwise the
/// Saved Connection built from server name, auth mode, username and the DPAPI password.
///
/// Deleting a Saved Connection that schedules still reference is refused with the schedule list
/// attached: the schedules that used it keep their stored id, so quietly re-pointing them at the
/// default would change where their backups run.
/// </summary>
public class SqlServerConnectionService
{
    private readonly SchedulerDbContext _db;
    private readonly BackupOptions _options;
    private readonly ILogger<SqlServerConnectionService> _logger;

    public SqlServerConnectionService(
        SchedulerDbContext db,
        IOptions<BackupOptions> options,
        ILogger<SqlServerConnectionService> logger)
    {
        _db = db;
        _options = options.Value;
        _logger = logger;
        try
        {
            // "?? \"\"" lets a missing setting be parsed instead of passed as null. A malformed
            // string throws here, and the catch leaves both display values blank so the service
            // can still be built.
            var b = new SqlConnectionStringBuilder(_options.SqlConnectionString ?? "");
            DefaultServerName = b.DataSource ?? "";
            DefaultLoginText = SqlServerNames.DescribeLogin(b.IntegratedSecurity, b.UserID);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the default backup server connection string.");
            DefaultServerName = "";
            DefaultLoginText = "";
        }
    }

    /// <summary>The full string from appsettings/env. Used only internally -- never shown.</summary>
    public string DefaultConnectionString => _options.SqlConnectionString;

    /// <summary>The default server name, for the Settings read-only display and schedule dropdowns.</summary>
    public string DefaultServerName { get; }

    /// <summary>"Windows login" or "login username" for the default, for the Settings display.</summary>
    public string DefaultLoginText { get; }

    /// <summary>
    /// A real connection string for a server name + auth mode + login. Pure, so the test button can use
    /// a password the operator typed without saving it first.
    /// </summary>
    public static string BuildConnectionString(string server, bool useWindowsAuth, string? username, string? password, int connectTimeoutSeconds = 15)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = server.Trim(),
            IntegratedSecurity = useWindowsAuth,
            ConnectTimeout = connectTimeoutSeconds
        };
        // With Windows login, UserID and Password are never set, so no stray credentials reach the
        // string.
        if (!useWindowsAuth)
        {
            b.UserID = (username ?? "").Trim();
            b.Password = password ?? "";
        }
        return b.ConnectionString;
    }

    /// <summary>
    /// Which server a schedule uses and the connection string to reach it. Never throws: the string is
    /// null (and the reason says so) when the Saved Connection was removed or its password is missing,
    /// so the run fails with the server NAMED rather than silently running on the wrong one.
    /// </summary>
    public async Task<ResolvedSqlServer> ResolveAsync(int? connectionId, CancellationToken ct = default)
    {
        if (connectionId == null)
        {
            // A blank default string gives a null connection string with a reason, matching the
            // shape of the failures below.
            return string.IsNullOrWhiteSpace(DefaultConnectionString)
                ? new ResolvedSqlServer(null, "", true, null, "No default SQL Server is set up. Open Settings and set the backup target server.")
                : new ResolvedSqlServer(null, DefaultServerName, true, DefaultConnectionString, null);
        }

        var c = await _db.SqlServerConnections.AsNoTracking().FirstOrDefaultAsync(x => x.ConnectionId == connectionId.Value, ct);
        if (c == null)
        {
            // With no row left, the id is shown as the name, e.g. "#7", so the error still
            // identifies which server was lost.
            return new ResolvedSqlServer(connectionId, $"#{connectionId}", false, null,
                "The SQL Server chosen for this schedule was removed. Edit the schedule and choose a SQL Server.");
        }
        string? password = null;
        if (!c.UseWindowsAuth)
        {
            // An empty stored password and an undecryptable one get separate messages, so the
            // operator knows whether to enter it or re-enter it.
            if (string.IsNullOrEmpty(c.PasswordProtected))
            {
                return new ResolvedSqlServer(c.ConnectionId, c.ServerName, false, null,
                    "The password for SQL Server " + c.ServerName + " has not been entered yet. Open Settings, select it under Other SQL Servers and click Edit.");
            }
            if (!DataProtection.TryUnprotect(c.PasswordProtected, out var plain))
            {
                return new ResolvedSqlServer(c.ConnectionId, c.ServerName, false, null,
                    "The saved password for SQL Server " + c.ServerName + " cannot be read by this Windows user. Open Settings, select it under Other SQL Servers and click Edit to enter it again.");
            }
            password = plain;
        }
        return new ResolvedSqlServer(c.ConnectionId, c.ServerName, false,
            BuildConnectionString(c.ServerName, c.UseWindowsAuth, c.Username, password), null);
    }

    /// <summary>Every saved, non-default SQL Server with how many schedules use it.</summary>
    public async Task<List<SqlServerConnectionInfo>> ListAsync(CancellationToken ct = default)
    {
        // Usage is counted in one grouped query. Servers no schedule uses are missing from the
        // dictionary and get 0.
        var connections = await _db.SqlServerConnections.AsNoTracking().OrderBy(c => c.ServerName).ToListAsync(ct);
        // Only saved, non-default servers appear here, and exactly these ids can be pointed at by a
        // schedule.
        var usage = await _db.Schedules.AsNoTracking()
            .Where(s => s.SqlConnectionId != null)
            .GroupBy(s => s.SqlConnectionId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, ct);
        return connections.Select(c => new SqlServerConnectionInfo(
            c.ConnectionId, c.ServerName, c.UseWindowsAuth, c.Username,
            SqlServerNames.DescribeLogin(c.UseWindowsAuth, c.Username),
            c.LastTestedAt, c.LastTestSuccess, c.LastErrorMessage,
            usage.TryGetValue(c.ConnectionId, out var n) ? n : 0)).ToList();
    }

    public async Task<SqlServerConnection?> GetAsync(int connectionId, CancellationToken ct = default) =>
        await _db.SqlServerConnections.AsNoTracking().FirstOrDefaultAsync(c => c.ConnectionId == connectionId, ct);

    /// <summary>
    /// "Test connection". <paramref name="password"/> is whatever the operator typed, including while
    /// editing (never prefilled). When it is empty we fall back to the saved DPAPI value so a saved row
    /// can be re-tested without re-typing -- the password is not forced every time.
    /// </summary>
    public async Task<SqlConnectionTestResult> TestAsync(int? existingId, string server, bool useWindowsAuth,
        string? username, string? password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(server))
            return new SqlConnectionTestResult(false, "Enter the SQL Server name first.", 0);

        var pw = password;
        // The saved password is used only for a SQL login, only when nothing was typed, and only
        // when editing a saved row. If it is missing or cannot be decrypted, pw stays empty and
        // the test reports the login failure.
        if (!useWindowsAuth && string.IsNullOrEmpty(pw) && existingId != null)
        {
            var saved = await GetAsync(existingId.Value, ct);
            if (saved?.PasswordProtected is { Length: > 0 } protectedPassword && DataProtection.TryUnprotect(protectedPassword, out var plain))
                pw = plain;
        }
        // A test uses a 10-second connect timeout instead of the default 15.
        return await TestConnectionStringAsync(server.Trim(), BuildConnectionString(server, useWindowsAuth, username, pw, 10), ct);
    }

    public async Task<SqlConnectionTestResult> TestSavedAsync(int connectionId, CancellationToken ct = default)
    {
        var resolved = await ResolveAsync(connectionId, ct);
        // A resolve failure (row removed, password missing or unreadable) is stored as a failed
        // test with that reason.
        var result = resolved.ConnectionString == null
            ? new SqlConnectionTestResult(false, resolved.Error ?? "This SQL Server cannot be used.", 0)
            : await TestConnectionStringAsync(resolved.ServerName, resolved.ConnectionString, ct);

        // The row is fetched again with tracking so the outcome can be saved. If the row was
        // removed meanwhile, nothing is written but the result is still returned.
        var active = await _db.SqlServerConnections.FirstOrDefaultAsync(c => c.ConnectionId == connectionId, ct);
        if (active != null)
        {
            active.LastTestedAt = MalaysiaTime.Now;
            active.LastTestSuccess = result.Success;
            active.LastErrorMessage = result.Success ? null : result.Message;
            await _db.SaveChangesAsync(ct);
        }
        return result;
    }

    /// <summary>
    /// Creates a Saved Connection (<paramref name="connectionId"/> null) or updates one. Reconfirms the
    /// duplicate check at save time.
    /// </summary>
    public async Task<SaveSqlServerResult> SaveAsync(int? connectionId, string server, bool useWindowsAuth,
        string? username, string? password, CancellationToken ct = default)
    {
        // Input is normalised before validation, and a Windows-login row always stores a null
        // username.
        server = (server ?? "").Trim();
        username = useWindowsAuth ? null : (username ?? "").Trim();

        if (server.Length == 0)
            return new SaveSqlServerResult(false, 0, "Enter the SQL Server name.");
        if (!useWindowsAuth && string.IsNullOrEmpty(username))
            return new SaveSqlServerResult(false, 0, "Enter the SQL Server username, or tick Use Windows login.");

        // The row being edited is excluded from the duplicate check, so saving without renaming is
        // not flagged.
        var dupMessage = await CheckDuplicateAsync(connectionId, server, ct);
        if (dupMessage != null)
            return new SaveSqlServerResult(false, 0, dupMessage);

        SqlServerConnection row;
        if (connectionId != null)
        {
            var found = await _db.SqlServerConnections.FirstOrDefaultAsync(c => c.ConnectionId == connectionId.Value, ct);
            if (found == null)
                return new SaveSqlServerResult(false, 0, "This SQL Server was removed. Close the window and add it again.");
            row = found;
        }
        else
        {
            // A password is required only when adding a row. On edit, an empty password leaves the
            // stored encrypted value unchanged.
            if (!useWindowsAuth && string.IsNullOrEmpty(password))
                return new SaveSqlServerResult(false, 0, "Enter the SQL Server password.");
            row = new SqlServerConnection { ServerName = server };
            _db.SqlServerConnections.Add(row);
        }

        row.ServerName = server;
        row.UseWindowsAuth = useWindowsAuth;
        row.Username = username;
        // Switching to Windows login discards the stored password, so switching back later needs
        // it entered again.
        if (useWindowsAuth)
            row.PasswordProtected = null;
        else if (!string.IsNullOrEmpty(password))
            row.PasswordProtected = DataProtection.Protect(password);

        // Saving records a passing test at save time without connecting. The result comes from the
        // operator's earlier Test button, not from this call.
        row.LastTestedAt = MalaysiaTime.Now;
        row.LastTestSuccess = true;
        row.LastErrorMessage = null;

        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("SQL Server connection saved: {Server} ({Login}).",
            server, SqlServerNames.DescribeLogin(useWindowsAuth, username));
        // ConnectionId is read after SaveChangesAsync so a new row returns its stored id.
        return new SaveSqlServerResult(true, row.ConnectionId, null);
    }

    public async Task<DeleteSqlServerResult> DeleteAsync(int connectionId, CancellationToken ct = default)
    {
        var row = await _db.SqlServerConnections.FirstOrDefaultAsync(c => c.ConnectionId == connectionId, ct);
        // Not found returns "not removed, not in use" with no names.
        if (row == null)
            return new DeleteSqlServerResult(false, false, Array.Empty<string>());

        // Names are sorted so the refusal lists the schedules in a stable order.
        var referencing = await _db.Schedules.AsNoTracking()
            .Where(s => s.SqlConnectionId == connectionId).OrderBy(s => s.Name).Select(s => s.Name).ToListAsync(ct);
        if (referencing.Count > 0)
            return new DeleteSqlServerResult(false, true, referencing);

        _db.SqlServerConnections.Remove(row);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("SQL Server connection removed: {Server}.", row.ServerName);
        return new DeleteSqlServerResult(true, false, Array.Empty<string>());
    }

    /// <summary>
    /// Existing Saved Connection whose server matches, or a newly added one with a passing test
    /// recorded. Used by the V1 Job-history import for server names that match no saved connection.
    /// </summary>
    public async Task<(int id, bool added)> FindOrCreateAsync(string server, bool useWindowsAuth,
        string? username, string? password, CancellationToken ct = default)
    {
        // SameServer runs in memory, so every row is loaded before matching.
        var existing = (await _db.SqlServerConnections.AsNoTracking().ToListAsync(ct))
            .FirstOrDefault(c => SqlServerNames.SameServer(c.ServerName, server));
        if (existing != null)
            return (existing.ConnectionId, false);

        // Unlike SaveAsync, this skips the default-server check. A SQL login with no password is
        // stored with a null password, which ResolveAsync later reports as "has not been entered
        // yet".
        var row = new SqlServerConnection
        {
            ServerName = server.Trim(),
            UseWindowsAuth = useWindowsAuth,
            Username = useWindowsAuth ? null : username?.Trim(),
            PasswordProtected = useWindowsAuth || string.IsNullOrEmpty(password) ? null : DataProtection.Protect(password),
            LastTestedAt = MalaysiaTime.Now,
            LastTestSuccess = true
        };
        _db.SqlServerConnections.Add(row);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("SQL Server connection added by the V1 import: {Server}.", row.ServerName);
        return (row.ConnectionId, true);
    }

    /// <summary>
    /// "Already added" / "Already the default" for a server name, or null when there is no duplicate.
    /// <paramref name="connectionId"/> is the connection being edited, which must not flag itself.
    /// </summary>
    public async Task<string?> CheckDuplicateAsync(int? connectionId, string server, CancellationToken ct = default)
    {
        // The default is checked first, so a name matching the default gets that message even if
        // it is also listed.
        if (SqlServerNames.SameServer(server, DefaultServerName))
            return server + " is already the default SQL Server. Schedules can use it without adding it here.";
        // Names are fetched and compared in memory with SameServer rather than by SQL equality.
        var others = await _db.SqlServerConnections.AsNoTracking()
            .Where(c => connectionId == null || c.ConnectionId != connectionId.Value)
            .Select(c => c.ServerName).ToListAsync(ct);
        return others.Any(o => SqlServerNames.SameServer(o, server)) ? server + " is already in the list." : null;
    }

    /// <summary>
    /// Connects and reads the server's major version plus whether the login is a sysadmin.
    /// </summary>
    private async Task<SqlConnectionTestResult> TestConnectionStringAsync(string server, string connectionString, CancellationToken ct)
    {
        try
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync(ct);
            // CommandTimeout limits the query only. The connect timeout comes from the connection
            // string (10 s for a test, 15 s when resolved).
            await using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS int), IS_SRVROLEMEMBER('sysadmin');", conn)
            {
                CommandTimeout = 15
            };
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var major = 0;
            var isAdmin = false;
            // With no row, the version stays 0 and the login counts as not sysadmin.
            if (await reader.ReadAsync(ct))
            {
                major = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                // IS_SRVROLEMEMBER can return NULL. Only an exact 1 counts as sysadmin.
                isAdmin = !reader.IsDBNull(1) && reader.GetInt32(1) == 1;
            }
            // A non-admin login is still a successful test; the message only warns about backup
            // rights.
            var msg = isAdmin
                ? "Connected to " + server + "."
                : "Connected to " + server + ". This login is not a SQL Server administrator, so backups only work for databases where it has been given backup rights.";
            return new SqlConnectionTestResult(true, msg, major);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SQL Server connection test failed for {Server}.", server);
            return new SqlConnectionTestResult(false, SqlServerNames.DescribeConnectError(ex, server), 0);
        }
    }
}
