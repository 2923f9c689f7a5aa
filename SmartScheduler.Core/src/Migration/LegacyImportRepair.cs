/*
 * Finds imported schedules that are either CustomSql jobs or carry a legacy job code and a name
 * starting "Migrated: ", and repairs them in memory. TryRepairBackup turns CustomSql rows whose
 * SQL parses as a backup into BackupDatabase jobs. HasPaddedGeneratedName detects generated names
 * with untrimmed parts, which RunAsync rebuilds. Changed rows get a timestamp and RepairedBy and
 * are saved in one call; orphan history is then linked and the three counts are returned.
 */
using Microsoft.EntityFrameworkCore;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Migration;

/// <summary>
/// Repairs schedules imported by an older migration build.
/// </summary>
public static partial class LegacyImportRepair
{
    public const string RepairedBy = "import-repair";
    private const string MigratedNamePrefix = "Migrated: ";

    public record Result(int BackupsRepaired, int NamesTrimmed, int HistoryLinked)
    {
        public bool Changed => BackupsRepaired + NamesTrimmed + HistoryLinked > 0;
    }

    public static async Task<Result> RunAsync(SchedulerDbContext db, CancellationToken ct = default)
    {
        var candidates = await db.Schedules
            .Where(s => s.JobKind == JobKind.CustomSql
                        || (s.LegacyJobCode != null && s.Name.StartsWith(MigratedNamePrefix)))
            .ToListAsync(ct);

        var backups = 0;
        var names = 0;
        var now = MalaysiaTime.Now;
        foreach (var schedule in candidates)
        {
            // Evaluated before TryRepairBackup, which can overwrite DatabaseName, so the match
            // uses the database name as originally imported.
            var trimmedName = HasPaddedGeneratedName(schedule);
            var fixedBackup = TryRepairBackup(schedule);
            if (trimmedName)
            {
                schedule.Name = $"{MigratedNamePrefix}{Clean(schedule.DatabaseName) ?? "unknown"} ({schedule.LegacyJobCode!.Trim()})";
                names++;
            }
            if (fixedBackup) backups++;
            if (trimmedName || fixedBackup)
            {
                schedule.UpdatedAt = now;
                schedule.UpdatedBy = RepairedBy;
            }
        }
        // Saves only when a schedule was changed; history linking below runs either way.
        if (backups > 0 || names > 0) await db.SaveChangesAsync(ct);

        var linked = await LinkOrphanHistoryAsync(db, ct);
        return new Result(backups, names, linked);
    }

    /// <summary>
    /// Repair legacy CustomSql backup rows in place.
    /// </summary>
    private static bool TryRepairBackup(Schedule s)
    {
        if (s.JobKind != JobKind.CustomSql) return false;
        // Falls back to LegacyJobFunction when CustomSql is null or whitespace.
        var fromSql = JobFunctionParser.TryParseBackup(string.IsNullOrWhiteSpace(s.CustomSql) ? s.LegacyJobFunction : s.CustomSql);
        if (fromSql == null) return false;

        s.JobKind = JobKind.BackupDatabase;
        s.BackupPath = fromSql.BackupPath;
        s.BackupFileBaseName = fromSql.BackupFileBaseName;
        // Keeps the stored database name unless Clean returns null, in which case the parsed name
        // is used.
        s.DatabaseName = Clean(s.DatabaseName) ?? fromSql.DatabaseName;
        s.CustomSql = null;
        return true;
    }

    /// <summary>
    /// An older import padded "Migrated: {From} ({Code})". Matching that exact form avoids
    /// renaming user schedules that merely start with "Migrated: ".
    /// </summary>
    private static bool HasPaddedGeneratedName(Schedule s)
    {
        if (string.IsNullOrWhiteSpace(s.LegacyJobCode)) return false;
        var from = s.DatabaseName ?? "unknown";
        if (!string.Equals(s.Name, $"{MigratedNamePrefix}{from} ({s.LegacyJobCode})", StringComparison.Ordinal))
            return false;
        // Example: DatabaseName "Sales " and code "J1" give Name "Migrated: Sales  (J1)", which
        // matches and returns true because "Sales " differs from its trimmed form.
        return from != from.Trim() || s.LegacyJobCode != s.LegacyJobCode.Trim();
    }

    private static string? Clean(string? s) => MigrationService.Clean(s);
}
