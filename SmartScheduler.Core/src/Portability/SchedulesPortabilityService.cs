/*
 * Moves schedules and SMTP notification settings between machines as one indented JSON bundle.
 * Export loads every schedule with its linked SSP credential and SQL server connection, flattens
 * each into a portable record that carries names instead of database ids and leaves passwords out,
 * then writes the file. Import takes two calls: InspectFileAsync reads and version-checks a bundle
 * and reports which incoming names already exist, saving nothing, and ApplyAsync then adds,
 * overwrites or renames schedules by the chosen conflict mode, relinks credentials and servers by
 * name, optionally applies SMTP settings, and saves everything in a single SaveChangesAsync.
 * Problems found along the way are returned as warnings in the ImportReport.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Notifications;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Portability;

public class SchedulesPortabilityService
{
    /// <summary>
    /// Export and inspect share these options, so enums written as strings read back as the same
    /// enums. Null properties are left out of the file, and a property missing on read keeps its
    /// default value.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly SchedulerDbContext _db;
    /// <summary>
    /// Only its DefaultServerName is used, to tell whether an imported schedule targets this
    /// machine's default server.
    /// </summary>
    private readonly SqlServerConnectionService _sqlServers;
    private readonly ILogger<SchedulesPortabilityService> _logger;

    public SchedulesPortabilityService(
        SchedulerDbContext db,
        SqlServerConnectionService sqlServers,
        ILogger<SchedulesPortabilityService> logger)
    {
        _db = db;
        _sqlServers = sqlServers;
        _logger = logger;
    }

    // ==================== EXPORT ====================

    public async Task ExportToFileAsync(string filePath, CancellationToken ct = default)
    {
        var bundle = await BuildBundleAsync(ct);
        var json = JsonSerializer.Serialize(bundle, JsonOpts);
        // The whole JSON text is written in one call, replacing any file already at that path.
        await File.WriteAllTextAsync(filePath, json, ct);
        _logger.LogInformation("Exported {Count} schedule(s) to {Path}", bundle.Schedules.Count, filePath);
    }

    private async Task<PortabilityBundle> BuildBundleAsync(CancellationToken ct)
    {
        // The two Includes are needed because ToPortable reads the credential's name and the
        // connection's fields; without them those navigations are null and the links would export
        // as missing. Ordering by name keeps the file's schedule order stable between exports.
        var schedules = await _db.Schedules
            .AsNoTracking()
            .Include(s => s.SspCredential)
            .Include(s => s.SqlConnection)   // Schedules may be tied to custom servers.
            .OrderBy(s => s.Name)
            .ToListAsync(ct);

        // Only the row for the SMTP provider is exported; when there is none, SmtpSettings stays
        // null and is dropped from the JSON.
        var smtp = await _db.NotificationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(n => n.Provider == SmtpSettingsService.SmtpProvider, ct);

        // FormatVersion 1 is the highest value InspectFileAsync accepts on the way back in.
        return new PortabilityBundle
        {
            FormatVersion = 1,
            ExportedAt = MalaysiaTime.Now,
            ExportedBy = Environment.UserName,
            SourceMachine = Environment.MachineName,
            SmartSchedulerVersion = "2026.2 (0004)",
            Schedules = schedules.Select(ToPortable).ToList(),
            SmtpSettings = smtp is null ? null : ToPortable(smtp)
        };
    }

    /// <summary>
    /// Linked rows travel by name only. A schedule with no custom server exports null for all three
    /// SQL fields, and one with Windows auth exports no username.
    /// </summary>
    private static PortableSchedule ToPortable(Schedule s) => new()
    {
        Name = s.Name,
        Description = s.Description,
        IsEnabled = s.IsEnabled,
        JobKind = s.JobKind,
        DatabaseName = s.DatabaseName,
        CustomSql = s.CustomSql,
        BackupPath = s.BackupPath,
        BackupFileBaseName = s.BackupFileBaseName,
        AppendTimestamp = s.AppendTimestamp,
        AppendMode = s.AppendMode,
        OrganizeByDay = s.OrganizeByDay,
        UseCompression = s.UseCompression,
        VerifyBackupAfterCreation = s.VerifyBackupAfterCreation,
        CompressionType = s.CompressionType,
        DeleteBakAfterZip = s.DeleteBakAfterZip,
        SqlCompressionMode = s.SqlCompressionMode,
        OverwriteWeekly = s.OverwriteWeekly,
        OverwriteRetentionDays = s.OverwriteRetentionDays,
        SourceFolderPath = s.SourceFolderPath,
        FilePattern = s.FilePattern,
        DeleteAfterUpload = s.DeleteAfterUpload,
        ReplaceSameNameOnUpload = s.ReplaceSameNameOnUpload,
        ScheduleType = s.ScheduleType,
        DaysOfWeek = s.DaysOfWeek,
        IsDaily = s.IsDaily,
        DailyCopyDays = s.DailyCopyDays,
        DateInUploadName = s.DateInUploadName,
        FixedTime = s.FixedTime,
        IntervalHours = s.IntervalHours,
        UploadToSsp = s.UploadToSsp,
        SspCredentialName = s.SspCredential?.Name,
        DeleteLocalAfterUpload = s.DeleteLocalAfterUpload,
        // Only the server's name and auth mode travel; the importer matches an existing
        // server by its host/server name.
        SqlServerName = s.SqlConnection?.ServerName,
        SqlUseWindowsAuth = s.SqlConnection?.UseWindowsAuth,
        // Password is intentionally NOT exported — passing a secret through a JSON file is
        // a security risk in its own right.
        SqlUsername = s.SqlConnection is { UseWindowsAuth: false } ? s.SqlConnection.Username : null
    };

    /// <summary>
    /// Provider is kept so the importer can find the matching settings row by it.
    /// </summary>
    private static PortableSmtpSettings ToPortable(NotificationSetting n) => new()
    {
        Provider = n.Provider,
        IsEnabled = n.IsEnabled,
        Host = n.Host,
        Port = n.Port,
        Username = n.Username,
        UseSecure = n.UseSecure,
        FromAddress = n.FromAddress,
        FromName = n.FromName,
        Domain = n.Domain,
        TargetName = n.TargetName,
        Recipients = n.Recipients,
        UseCustomSmtp = n.UseCustomSmtp
        // Password is deliberately not included.
    };

    // ==================== IMPORT ====================

    /// <summary>Reads a bundle file off disk WITHOUT saving anything — used to populate the
    /// per-schedule conflict-resolution UI before the admin commits to an import.</summary>
    public async Task<(PortabilityBundle Bundle, List<string> ConflictingNames)> InspectFileAsync(string filePath, CancellationToken ct = default)
    {
        // The file is read whole. A file containing only the JSON literal null deserializes to
        // null and hits the throw below, while malformed JSON throws from the serializer itself.
        var json = await File.ReadAllTextAsync(filePath, ct);
        var bundle = JsonSerializer.Deserialize<PortabilityBundle>(json, JsonOpts)
                     ?? throw new InvalidDataException("File is empty or not valid JSON.");

        // Only newer formats are rejected; any version of 1 or lower is read as format 1.
        if (bundle.FormatVersion > 1)
        {
            throw new InvalidDataException(
                $"Bundle was written with format version {bundle.FormatVersion}, " +
                $"but this SmartScheduler only understands format 1. Update SmartScheduler first.");
        }

        var incomingNames = bundle.Schedules.Select(s => s.Name).ToList();
        // This name check runs in the database, while ApplyAsync matches names in memory ignoring
        // case, so the two lists can differ under a case-sensitive collation.
        var existingNames = await _db.Schedules
            .AsNoTracking()
            .Where(s => incomingNames.Contains(s.Name))
            .Select(s => s.Name)
            .ToListAsync(ct);

        return (bundle, existingNames);
    }

    /// <summary>
    /// Applies an import. <paramref name="mode"/> decides what to do with an incoming schedule
    /// whose Name already exists on this machine — Skip leaves it, Overwrite replaces its
    /// settings, AddAsNew keeps both (renamed).
    /// </summary>
    public async Task<ImportReport> ApplyAsync(PortabilityBundle bundle, ImportConflictMode mode, bool applySmtp, CancellationToken ct = default)
    {
        var warnings = new List<string>();
        // imported is the total of plain adds, overwrites and renamed adds; skipped is counted
        // separately.
        var imported = 0;
        var skipped = 0;
        var overwritten = 0;
        var addedAsNew = 0;
        var sspMissing = 0;
        var smtpApplied = false;

        // The entities are tracked so that Overwrite edits are saved. Names are matched
        // case-insensitively, so "Nightly" clashes with "nightly". Names are not unique here, so
        // of a repeated name the first row is the one matched.
        var existing = new Dictionary<string, Schedule>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in await _db.Schedules.ToListAsync(ct)) existing.TryAdd(s.Name, s);
        var sspByName = new Dictionary<string, SspCredential>(StringComparer.OrdinalIgnoreCase);
        // Only active credentials are offered for matching, so a bundle naming an inactive one is
        // treated as missing.
        foreach (var c in await _db.SspCredentials.AsNoTracking().Where(c => c.IsActive).ToListAsync(ct))
            sspByName.TryAdd(c.Name, c);

        // Tracked and kept as a mutable list, because ResolveImportedSqlServer appends the servers
        // it creates.
        var sqlServers = await _db.SqlServerConnections.ToListAsync(ct);

        foreach (var p in bundle.Schedules)
        {
            // Nothing reaches the database until SaveChangesAsync after the loop, so cancelling
            // here saves none of this import.
            ct.ThrowIfCancellationRequested();

            // A clashing schedule in Skip mode is left before its server and SSP connection are
            // looked up, so it adds no server connection, count or warning.
            if (mode == ImportConflictMode.Skip && existing.ContainsKey(p.Name))
            {
                skipped++;
                continue;
            }
            // Runs for every schedule that is not skipped, so in AddAsNew and Overwrite modes a
            // missing server is still created.
            var sqlConnection = ResolveImportedSqlServer(p, sqlServers, warnings);

            int? sspCredentialId = null;
            // The credential is looked up only when upload is on and a name was exported. If it is
            // not found, sspCredentialId stays null and ApplyToEntity turns UploadToSsp off.
            if (p.UploadToSsp && !string.IsNullOrWhiteSpace(p.SspCredentialName))
            {
                if (sspByName.TryGetValue(p.SspCredentialName, out var match))
                {
                    sspCredentialId = match.CredentialId;
                }
                else
                {
                    sspMissing++;
                    warnings.Add(
                        $"Schedule '{p.Name}': SSP connection '{p.SspCredentialName}' " +
                        $"wasn't found on this machine — upload will be turned off until you re-add it.");
                }
            }

            // existing also holds schedules added earlier from this same bundle, so two incoming
            // records named "Nightly" clash with each other. In Overwrite mode the second one
            // overwrites the entity just added for the first and counts as overwritten.
            if (existing.TryGetValue(p.Name, out var clash))
            {
                switch (mode)
                {
                    case ImportConflictMode.Skip:
                        skipped++;
                        continue;
                    case ImportConflictMode.Overwrite:
                        ApplyToEntity(clash, p, sspCredentialId, sqlConnection);
                        // Only the update stamps change; the original CreatedAt and CreatedBy of
                        // the overwritten schedule are kept.
                        clash.UpdatedAt = MalaysiaTime.Now;
                        clash.UpdatedBy = "import:" + Environment.UserName;
                        overwritten++;
                        imported++;
                        break;
                    case ImportConflictMode.AddAsNew:
                        var renamed = NewEntity(p, sspCredentialId, sqlConnection);
                        renamed.Name = MakeUniqueName(p.Name, existing);
                        _db.Schedules.Add(renamed);
                        // Registering the new name makes later renames step past it. For example,
                        // with "Nightly" already present, two incoming "Nightly" records become
                        // "Nightly (imported)" and then "Nightly (imported 2)".
                        existing[renamed.Name] = renamed;
                        addedAsNew++;
                        imported++;
                        break;
                }
            }
            else
            {
                var added = NewEntity(p, sspCredentialId, sqlConnection);
                _db.Schedules.Add(added);
                // Keyed by the incoming name, so a later record with the same name in this bundle
                // is handled as a clash.
                existing[added.Name] = added;
                imported++;
            }
        }

        // SMTP is applied only when the caller asks for it and the bundle carries settings.
        if (applySmtp && bundle.SmtpSettings is { } smtp)
        {
            // Matched by the provider value stored in the bundle, and tracked so that the field
            // edits below are saved.
            var current = await _db.NotificationSettings.FirstOrDefaultAsync(n => n.Provider == smtp.Provider, ct);
            if (current is null)
            {
                // A new row gets no password, the same situation as the preserved-password case
                // below.
                _db.NotificationSettings.Add(new NotificationSetting
                {
                    Provider = smtp.Provider,
                    IsEnabled = smtp.IsEnabled,
                    Host = smtp.Host,
                    Port = smtp.Port,
                    Username = smtp.Username,
                    UseSecure = smtp.UseSecure,
                    FromAddress = smtp.FromAddress,
                    FromName = smtp.FromName,
                    Domain = smtp.Domain,
                    TargetName = smtp.TargetName,
                    Recipients = smtp.Recipients,
                    UseCustomSmtp = smtp.UseCustomSmtp,
                    CreatedAt = MalaysiaTime.Now
                });
            }
            else
            {
                current.IsEnabled = smtp.IsEnabled;
                current.Host = smtp.Host;
                current.Port = smtp.Port;
                current.Username = smtp.Username;
                current.UseSecure = smtp.UseSecure;
                current.FromAddress = smtp.FromAddress;
                current.FromName = smtp.FromName;
                current.Domain = smtp.Domain;
                current.TargetName = smtp.TargetName;
                current.Recipients = smtp.Recipients;
                current.UseCustomSmtp = smtp.UseCustomSmtp;
                current.UpdatedAt = MalaysiaTime.Now;
                current.UpdatedBy = "import:" + Environment.UserName;
                // Deliberately leaves the stored password alone — if this admin already set up
                // SMTP here it's preserved, and the report below tells them to re-enter it.
            }
            // Added in both branches, because either way the password is not taken from the
            // bundle.
            warnings.Add(
                "SMTP settings imported, but the password isn't part of the export (security). " +
                "Re-enter the password via the hidden admin dialog (triple-click the version text " +
                "on the Settings page) before relying on alerts.");
            smtpApplied = true;
        }

        // New SQL server rows, new and overwritten schedules and SMTP changes are all saved
        // together here. New connections get their ids in this save and the schedules pointing at
        // them are linked through their navigations.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Import complete: {Imported} imported ({Overwritten} overwrote, {AddedAsNew} added as new), {Skipped} skipped, SSP missing on {SspMissing}, SMTP {SmtpStatus}.",
            imported, overwritten, addedAsNew, skipped, sspMissing, smtpApplied ? "applied" : "not applied");
        // warnings holds, in order, the SQL server notices, missing-credential notices and the
        // SMTP notice.
        return new ImportReport(imported, skipped, overwritten, addedAsNew, smtpApplied, sspMissing, warnings);
    }

    /// <summary>
    /// Resolves (or creates) the SQL Server named by a bundle record. Returns null for schedules
    /// that don't need one — backups on the machine's default server, and jobs other than
    /// SQL backups.
    /// </summary>
    private SqlServerConnection? ResolveImportedSqlServer(
        PortableSchedule p, List<SqlServerConnection> sqlServers, List<string> warnings)
    {
        // Non-backup jobs and backups with no server name are linked to no connection.
        if (p.JobKind != JobKind.BackupDatabase || string.IsNullOrWhiteSpace(p.SqlServerName))
        {
            return null;
        }
        // A schedule aimed at this machine's default server gets no connection row, even if the
        // bundle came from a machine with a different default.
        if (SqlServerNames.SameServer(p.SqlServerName, _sqlServers.DefaultServerName))
        {
            return null;
        }

        // Uses SqlServerNames.SameServer rather than plain string equality; the first matching
        // connection wins.
        var existing = sqlServers.FirstOrDefault(c => SqlServerNames.SameServer(c.ServerName, p.SqlServerName));
        if (existing is not null)
        {
            return existing;
        }

        // When the bundle does not say which auth mode to use, Windows auth is assumed, which also
        // drops the username and skips the failed-test marking.
        var useWindowsAuth = p.SqlUseWindowsAuth ?? true;
        var conn = new SqlServerConnection
        {
            ServerName = p.SqlServerName.Trim(),
            UseWindowsAuth = useWindowsAuth,
            Username = useWindowsAuth ? null : p.SqlUsername,
            // Password always starts blank, since passwords are never exported.
            // Same rule as SMTP above: surface it as "needs attention" (last-test state) rather
            // than letting the row look silently configured.
            LastTestSuccess = useWindowsAuth ? null : false,
            LastErrorMessage = useWindowsAuth ? null : "Password not entered yet."
        };
        _db.SqlServerConnections.Add(conn);
        sqlServers.Add(conn);   // Later schedules in the same bundle naming this server reuse it.

        // One warning per newly created server; later schedules that reuse it from sqlServers add
        // no further warning.
        warnings.Add(useWindowsAuth
            ? $"SQL Server {conn.ServerName} was added to Settings for the imported schedules. Test it there."
            : $"SQL Server {conn.ServerName} was added to Settings without its password, because passwords are not exported. " +
              $"Select it under Other SQL Servers and click Edit to enter the password before those backups can run.");
        return conn;
    }

    private static Schedule NewEntity(PortableSchedule p, int? sspCredentialId, SqlServerConnection? sqlConnection)
    {
        // Name is set here and again by ApplyToEntity; AddAsNew replaces it afterwards with the
        // unique name.
        var s = new Schedule
        {
            Name = p.Name,
            CreatedAt = MalaysiaTime.Now,
            CreatedBy = "import:" + Environment.UserName
        };
        ApplyToEntity(s, p, sspCredentialId, sqlConnection);
        return s;
    }

    private static void ApplyToEntity(Schedule s, PortableSchedule p, int? sspCredentialId, SqlServerConnection? sqlConnection)
    {
        s.SqlConnection = sqlConnection;                      // Navigation must match the FK set below.
        // A connection created during this import is unsaved and still has ConnectionId 0, so the
        // id is left null and the navigation above lets the save fill it in. An existing
        // connection supplies its id directly, and a null connection clears the link.
        s.SqlConnectionId = sqlConnection is { ConnectionId: > 0 } ? sqlConnection.ConnectionId : null;
        s.Name = p.Name;
        s.Description = p.Description;
        s.IsEnabled = p.IsEnabled;
        s.JobKind = p.JobKind;
        s.DatabaseName = p.DatabaseName;
        s.CustomSql = p.CustomSql;
        s.BackupPath = p.BackupPath;
        s.BackupFileBaseName = p.BackupFileBaseName;
        s.AppendTimestamp = p.AppendTimestamp;
        s.AppendMode = p.AppendMode;
        s.OrganizeByDay = p.OrganizeByDay;
        s.UseCompression = p.UseCompression;
        s.VerifyBackupAfterCreation = p.VerifyBackupAfterCreation;
        s.CompressionType = p.CompressionType;
        s.DeleteBakAfterZip = p.DeleteBakAfterZip;
        s.SqlCompressionMode = p.SqlCompressionMode;
        s.OverwriteWeekly = p.OverwriteWeekly;
        s.OverwriteRetentionDays = p.OverwriteRetentionDays;
        s.SourceFolderPath = p.SourceFolderPath;
        s.FilePattern = p.FilePattern;
        s.DeleteAfterUpload = p.DeleteAfterUpload;
        s.ReplaceSameNameOnUpload = p.ReplaceSameNameOnUpload;
        s.ScheduleType = p.ScheduleType;
        s.DaysOfWeek = p.DaysOfWeek;
        s.IsDaily = p.IsDaily;
        s.DailyCopyDays = p.DailyCopyDays;
        s.DateInUploadName = p.DateInUploadName;
        s.FixedTime = p.FixedTime;
        s.IntervalHours = p.IntervalHours;
        // Upload stays on only when a credential was resolved, so a schedule whose credential is
        // missing here is imported with upload off.
        s.UploadToSsp = p.UploadToSsp && sspCredentialId.HasValue;
        s.SspCredentialId = sspCredentialId;
        s.DeleteLocalAfterUpload = p.DeleteLocalAfterUpload;
    }

    /// <summary>
    /// Gives an unused name by trying "Name (imported)", then "Name (imported 2)" up to "Name
    /// (imported 999)". Checks go through the dictionary's case-insensitive comparer.
    /// </summary>
    private static string MakeUniqueName(string baseName, Dictionary<string, Schedule> existing)
    {
        var candidate = baseName + " (imported)";
        if (!existing.ContainsKey(candidate))
            return candidate;

        for (var i = 2; i < 1000; i++)
        {
            candidate = $"{baseName} (imported {i})";
            if (!existing.ContainsKey(candidate))
                return candidate;
        }
        // Reached only when all 999 numbered names are taken; the GUID's "N" format is 32 hex
        // digits without hyphens.
        return $"{baseName} (imported {Guid.NewGuid():N})";
    }
}
