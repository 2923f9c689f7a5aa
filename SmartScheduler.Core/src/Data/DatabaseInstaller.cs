using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SmartScheduler.Core.Data;

/// <summary>
/// Creates the SQLite database from the EF Core model. No SQL Server.
/// </summary>
public class DatabaseInstaller
{
    /// <summary>
    /// Result state of the diagnostic.
    /// </summary>
    public enum InstallState
    {
        Unknown,
        ServerUnreachable,
        DatabaseMissing,
        TablesMissing,
        Ready
    }

    /// <summary>
    /// MissingTables is non-empty only for TablesMissing; every other state passes an empty array.
    /// </summary>
    public record DiagnosticResult(InstallState State, string Message, IReadOnlyList<string> MissingTables);

    private const string SmtpModeMigrationKey = "Schema.SmtpDeliveryModeInitialized";

    // Tables that must exist. The check is done with one query on sqlite_master.
    private static readonly string[] RequiredTables =
    {
        "Schedule", "ExecutionLog", "BackupArtifact", "AppSetting", "SspCredential", "MigrationMap",
        "NotificationSetting"
    };

    private readonly SchedulerDbContext _db;
    private readonly ILogger<DatabaseInstaller> _logger;

    public DatabaseInstaller(SchedulerDbContext db, ILogger<DatabaseInstaller> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Does the SQLite connection string point to an accessible file, does that file exist, and do the required tables exist?
    /// Failures are expressed through <see cref="DiagnosticResult.State"/>.
    /// </summary>
    public async Task<DiagnosticResult> DiagnoseAsync(CancellationToken ct = default)
    {
        var connectionString = _db.Database.GetConnectionString();
        // An empty or whitespace connection string is reported as ServerUnreachable, the same
        // state used for unparsable strings and open failures.
        if (string.IsNullOrWhiteSpace(connectionString))
            return new DiagnosticResult(InstallState.ServerUnreachable, "No SQLite connection string configured.", Array.Empty<string>());

        string filePath;
        try
        {
            var csb = new SqliteConnectionStringBuilder(connectionString);
            filePath = csb.DataSource;
        }
        catch (Exception ex)
        {
            return new DiagnosticResult(InstallState.ServerUnreachable, $"Bad SQLite connection string: {ex.Message}", Array.Empty<string>());
        }

        // File missing (e.g. first start) — not serious, the folder is prepared and the
        // database is reported as missing so the tables can be created.
        if (!File.Exists(filePath))
        {
            var folder = Path.GetDirectoryName(filePath);
            // The folder is empty when the data source is a bare file name, and then nothing is
            // created.
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                try { Directory.CreateDirectory(folder); }
                catch (Exception ex) { return new DiagnosticResult(InstallState.ServerUnreachable, $"Cannot create folder for SQLite file '{folder}': {ShortError(ex)}", Array.Empty<string>()); }
            }
            // Reported as missing even after the folder is created. The file itself is created
            // later by InstallAsync.
            return new DiagnosticResult(InstallState.DatabaseMissing, $"Local database file '{filePath}' does not exist.", Array.Empty<string>());
        }

        // The file exists — check the tables.
        try
        {
            await _db.Database.OpenConnectionAsync(ct);
            try
            {
                // SQLite table names are case-insensitive, so "schedule" in sqlite_master
                // satisfies "Schedule".
                var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var cmd = _db.Database.GetDbConnection().CreateCommand();
                try
                {
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table';";
                    await using var reader = await cmd.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                        found.Add(reader.GetString(0));
                    var missing = RequiredTables.Where(t => !found.Contains(t)).ToArray();
                    return missing.Length == 0
                        ? new DiagnosticResult(InstallState.Ready, "Database is ready.", Array.Empty<string>())
                        : new DiagnosticResult(InstallState.TablesMissing, $"Database file '{filePath}' exists but is missing tables: {string.Join(", ", missing)}.", missing);
                }
                finally
                {
                    await cmd.DisposeAsync();
                }
            }
            finally
            {
                // Closed in finally so the diagnostic never leaves the context's connection open,
                // whatever the outcome.
                await _db.Database.CloseConnectionAsync();
            }
        }
        catch (Exception ex)
        {
            return new DiagnosticResult(InstallState.ServerUnreachable, $"Could not open SQLite file '{filePath}': {ShortError(ex)}", Array.Empty<string>());
        }
    }

    /// <summary>
    /// Creates the tables from the EF Core model if the file is missing/empty. Does nothing (only a log line)
    /// if the tables already exist — never recreates an existing database. Then
    /// adds new columns missed by an old file (EF's EnsureCreated doesn't know how to apply a migration).
    /// </summary>
    public async Task InstallAsync(CancellationToken ct = default)
    {
        try
        {
            // EnsureCreated returns false and changes nothing once the database has any tables.
            // Tables and columns added later therefore come only from EnsureSchemaUpToDateAsync.
            var created = await _db.Database.EnsureCreatedAsync(ct);
            _logger.LogInformation(created ? "SQLite database created from EF Core model." : "SQLite database already existed — no schema changes applied.");
            await EnsureSchemaUpToDateAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "EnsureCreated failed.");
            // Any failure, including one from the schema upgrade, reaches the caller as
            // InvalidOperationException with the original as InnerException.
            throw new InvalidOperationException($"Could not create the SQLite database: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Brings the schema of an existing file up to date: EF's EnsureCreated doesn't know how to apply a
    /// migration, so new columns and tables are added one by one if missing (never drops, never renames).
    /// Safe on every start — each step checks what exists first. Finally repairs tasks imported from the old program.
    /// </summary>
    public async Task EnsureSchemaUpToDateAsync(CancellationToken ct = default)
    {
        await AddColumnIfMissingAsync("Schedule", "SourceFolderPath", "TEXT NULL", ct);
        await AddColumnIfMissingAsync("Schedule", "FilePattern", "TEXT NULL", ct);
        // SQLite rejects ADD COLUMN ... NOT NULL without a non-null default, so every NOT NULL
        // column here carries one. Existing rows receive that default.
        await AddColumnIfMissingAsync("Schedule", "DeleteAfterUpload", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddColumnIfMissingAsync("Schedule", "OverwriteWeekly", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddColumnIfMissingAsync("Schedule", "SqlCompressionMode", "TEXT NULL", ct);
        await AddColumnIfMissingAsync("Schedule", "ReplaceSameNameOnUpload", "INTEGER NOT NULL DEFAULT 0", ct);
        // Existing tasks get 3 here, not 0 like the other flags.
        await AddColumnIfMissingAsync("Schedule", "OverwriteRetentionDays", "INTEGER NOT NULL DEFAULT 3", ct);
        await AddColumnIfMissingAsync("ExecutionLog", "FailureStage", "INTEGER NULL", ct);
        // Optional integrity check after a file-based backup is created.
        await AddColumnIfMissingAsync("Schedule", "VerifyBackupAfterCreation", "INTEGER NOT NULL DEFAULT 0", ct);
        // SMTP transport selection: the built-in delivery service OR a custom SMTP account.
        // Default 0 keeps the built-in service active for existing rows.
        await AddColumnIfMissingAsync("NotificationSetting", "UseCustomSmtp", "INTEGER NOT NULL DEFAULT 0", ct);
        // Must run after UseCustomSmtp is added on the line above, because its query filters on
        // that column. Running it earlier would fail on files that predate the column.
        await PreserveLegacySmtpDeliveryModeAsync(ct);
        await AddColumnIfMissingAsync("SspCredential", "NotifyExpiryDaily", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddColumnIfMissingAsync("SspCredential", "LastExpiryAlertAt", "TEXT NULL", ct);
        await AddColumnIfMissingAsync("SspCredential", "LastExpiryAlertForDate", "TEXT NULL", ct);
        await AddColumnIfMissingAsync("SspCredential", "LastUsageAlertAt", "TEXT NULL", ct);

        // Named list of SQL Server instances referenced by SQL-type Schedule tasks. Created BEFORE the
        // Schedule.SqlConnectionId ALTER below because that ALTER has a REFERENCES clause to this table.
        await CreateTableIfMissingAsync("SqlServerConnection", @"
CREATE TABLE ""SqlServerConnection"" (
    ""ConnectionId"" INTEGER NOT NULL CONSTRAINT ""PK_SqlServerConnection"" PRIMARY KEY AUTOINCREMENT,
    ""ServerName"" TEXT NOT NULL,
    ""UseWindowsAuth"" INTEGER NOT NULL DEFAULT 1,
    ""Username"" TEXT NULL,
    ""PasswordProtected"" TEXT NULL,
    ""LastTestedAt"" TEXT NULL,
    ""LastTestSuccess"" INTEGER NULL,
    ""LastErrorMessage"" TEXT NULL,
    ""CreatedAt"" TEXT NOT NULL DEFAULT (CURRENT_TIMESTAMP)
);", ct);
        await AddColumnIfMissingAsync("Schedule", "SqlConnectionId", "INTEGER NULL REFERENCES \"SqlServerConnection\" (\"ConnectionId\") ON DELETE RESTRICT", ct);
        // Indexes cannot be added through ALTER TABLE, so this runs separately. IF NOT EXISTS lets
        // it repeat on every start.
        await ExecuteSchemaSqlAsync("CREATE INDEX IF NOT EXISTS \"IX_Schedule_SqlConnectionId\" ON \"Schedule\" (\"SqlConnectionId\");", ct);
        await AddColumnIfMissingAsync("ExecutionLog", "ServerName", "TEXT NULL", ct);

        await AddColumnIfMissingAsync("Schedule", "DailyCopyDays", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddColumnIfMissingAsync("Schedule", "DateInUploadName", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddColumnIfMissingAsync("ExecutionLog", "WeekdayCopyError", "TEXT NULL", ct);

        // Repair backup settings, names and history links of tasks imported from the old SmartScheduler.
        await RepairLegacyImportsAsync(ct);
    }

    /// <summary>
    /// A failure here never stops startup; the repair is attempted again on the next start.
    /// </summary>
    private async Task RepairLegacyImportsAsync(CancellationToken ct)
    {
        try
        {
            var result = await SmartScheduler.Core.Migration.LegacyImportRepair.RunAsync(_db, ct);
            if (result.Changed)
                _logger.LogInformation("Schema upgrade: repaired {Backups} imported backup task(s), trimmed {Names} imported task name(s), linked {History} imported history row(s).", result.BackupsRepaired, result.NamesTrimmed, result.HistoryLinked);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Drops whatever the failed repair left tracked. Otherwise a later SaveChanges on this
            // same context would write those partial edits.
            _db.ChangeTracker.Clear();
            _logger.LogWarning(ex, "Could not repair the tasks imported from the old SmartScheduler. Will try again on the next start.");
        }
    }

    private async Task AddColumnIfMissingAsync(string table, string column, string columnDef, CancellationToken ct)
    {
        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            var cmd = _db.Database.GetDbConnection().CreateCommand();
            try
            {
                cmd.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = $name;";
                var p = cmd.CreateParameter();
                p.ParameterName = "$name";
                p.Value = column;
                cmd.Parameters.Add(p);
                // COUNT(*) comes back as a 64-bit integer; exists is true when at least one
                // matching column row is found.
                var exists = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) > 0;
                if (exists) return;

                // The command object is reused for the ALTER, which takes no parameters.
                cmd.Parameters.Clear();
                // Table and column names cannot be bound as parameters, so they are inlined. Every
                // caller in this class passes fixed literals.
                cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {columnDef};";
                await cmd.ExecuteNonQueryAsync(ct);
                _logger.LogInformation("Schema upgrade: added {Table}.{Column}", table, column);
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        finally
        {
            await _db.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// The built-in SMTP delivery values are not user data. Before that
    /// release, choosing "Use custom" also wrote these values into Host/Username/etc. Rows whose data
    /// differs from the built-in values (e.g. a custom server on port 465) are switched to custom mode.
    /// The one-time marker prevents this compatibility pass from repeating after a user returns to built-in.
    /// </summary>
    private async Task PreserveLegacySmtpDeliveryModeAsync(CancellationToken ct)
    {
        // The marker is checked before anything else. Once it is saved, a user who switches back
        // to built-in mode is never flipped to custom again.
        if (await _db.AppSettings.AsNoTracking().AnyAsync(x => x.SettingKey == SmtpModeMigrationKey, ct))
            return;

        // Only SMTP rows still in built-in mode are candidates. Rows already marked custom are
        // left as they are.
        var rows = await _db.NotificationSettings
            .Where(x => x.Provider == "SMTP" && !x.UseCustomSmtp)
            .ToListAsync(ct);
        int restored = 0;
        foreach (var row in rows)
        {
            if (!LooksLikeLegacyCustomSmtp(row))
                continue;
            row.UseCustomSmtp = true;
            restored++;
        }

        // The marker is added even when nothing was restored, so the pass runs once per database.
        // It is saved in the same SaveChanges as the row updates, so both persist together.
        _db.AppSettings.Add(new SmartScheduler.Core.Data.Entities.AppSetting
        {
            SettingKey = SmtpModeMigrationKey,
            SettingValue = "1",
            IsEncrypted = false,
            Description = "One-time migration preserving legacy custom SMTP delivery mode.",
            UpdatedBy = Environment.UserName
        });
        await _db.SaveChangesAsync(ct);
        if (restored > 0)
            _logger.LogInformation("Schema upgrade: preserved {Count} legacy custom SMTP row(s).", restored);
    }

    private static bool LooksLikeLegacyCustomSmtp(SmartScheduler.Core.Data.Entities.NotificationSetting row)
    {
        // One differing stored value is enough to treat the row as custom. Example: Port 465 gives
        // "465" ≠ "587", which means custom. Blank fields never count, but UseSecure = false
        // always does.
        return DifferentWhenPresent(row.Host, "smtp-mail.outlook.com")
            || DifferentWhenPresent(row.Port?.ToString(), "587")
            || DifferentWhenPresent(row.Username, "no-reply@notify.example")
            || DifferentWhenPresent(row.FromAddress, "no-reply@notify.example")
            || DifferentWhenPresent(row.FromName, "SmartScheduler Alert", ignoreCase: false)
            || DifferentWhenPresent(row.Domain, "notify.example")
            || DifferentWhenPresent(row.TargetName, "smtp.gmail.com")
            || !row.UseSecure;
    }

    /// <summary>
    /// Null or whitespace counts as "not different". The stored value is trimmed, so "
    /// SMTP-MAIL.OUTLOOK.COM " matches the built-in host case-insensitively. FromName passes
    /// ignoreCase: false and must match exactly.
    /// </summary>
    private static bool DifferentWhenPresent(string? stored, string builtIn, bool ignoreCase = true)
        => !string.IsNullOrWhiteSpace(stored)
            && !string.Equals(stored.Trim(), builtIn, ignoreCase
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    /// <summary>
    /// Adds a whole new table (not just a column on an existing one) to an already-installed
    /// database, idempotent on every start — checks sqlite_master first, never touches an existing table.
    /// </summary>
    private async Task CreateTableIfMissingAsync(string table, string createSql, CancellationToken ct)
    {
        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            var cmd = _db.Database.GetDbConnection().CreateCommand();
            try
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
                var p = cmd.CreateParameter();
                p.ParameterName = "$name";
                p.Value = table;
                cmd.Parameters.Add(p);
                var exists = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) > 0;
                if (exists) return;

                cmd.Parameters.Clear();
                cmd.CommandText = createSql;
                await cmd.ExecuteNonQueryAsync(ct);
                _logger.LogInformation("Schema upgrade: created table {Table}", table);
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        finally
        {
            await _db.Database.CloseConnectionAsync();
        }
    }

    private async Task ExecuteSchemaSqlAsync(string sql, CancellationToken ct)
    {
        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            var cmd = _db.Database.GetDbConnection().CreateCommand();
            try
            {
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync(ct);
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        finally
        {
            await _db.Database.CloseConnectionAsync();
        }
    }

    private static string ShortError(Exception ex)
    {
        // Only the first line of the message is kept, trimmed. Example: a 250-character line
        // becomes its first 197 characters plus "...", 200 in total.
        var first = (ex.Message ?? "").Split('\n').FirstOrDefault()?.Trim() ?? ex.GetType().Name;
        return first.Length > 200 ? first[..197] + "..." : first;
    }
}
