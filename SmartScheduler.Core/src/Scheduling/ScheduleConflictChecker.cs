namespace SmartScheduler.Core.Scheduling;

using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;

/// <summary>
/// Save-time safety checks for backup schedules. Pure — no database work here; the caller loads the
/// other schedules it wants checked against and passes them in.
/// </summary>
public static class ScheduleConflictChecker
{
    /// <summary>
    /// A backup schedule on another SQL connection that uses the same backup file base name and either
    /// writes into the same folder or uploads with the same SSP credential while one of the two
    /// overwrites weekly — the two backups would overwrite each other.
    /// </summary>
    public static Schedule? FindCrossServerConflict(Schedule candidate, IEnumerable<Schedule> others)
    {
        if (candidate.JobKind != JobKind.BackupDatabase) return null; // maintenance jobs write no file

        // With neither a file base name nor a database name there is nothing to compare, so no
        // clash is reported.
        var name = EffectiveBaseName(candidate);
        if (name.Length == 0) return null;

        // Relative paths resolve against the current directory and trailing separators are
        // dropped, so "D:\Backups\" and "D:\Backups" compare equal.
        var candidateFolder = NormalizeFolder(candidate.BackupPath);

        foreach (var other in others)
        {
            // An unsaved candidate has JobId 0. The guard stops it from skipping other unsaved
            // schedules that also carry 0.
            if (candidate.JobId != 0 && other.JobId == candidate.JobId) continue; // don't measure against self
            if (other.JobKind != JobKind.BackupDatabase) continue;
            if (other.SqlConnectionId == candidate.SqlConnectionId) continue; // same server is checked by FindSameServerOverwrite
            if (!string.Equals(EffectiveBaseName(other), name, StringComparison.OrdinalIgnoreCase)) continue;

            // A blank candidate folder never matches, even when the other schedule's folder is
            // blank too.
            var sameFolder = candidateFolder.Length > 0
                             && string.Equals(NormalizeFolder(other.BackupPath), candidateFolder, StringComparison.OrdinalIgnoreCase);

            // Only the credential is compared, not an SSP folder. It counts only when at least one
            // of the two overwrites weekly.
            var sameUploadTarget = candidate.UploadToSsp && other.UploadToSsp
                                   && candidate.SspCredentialId != null
                                   && candidate.SspCredentialId == other.SspCredentialId
                                   && (candidate.OverwriteWeekly || other.OverwriteWeekly);

            // The first clash in the order of others is returned, and the rest are not examined.
            if (sameFolder || sameUploadTarget) return other;
        }
        return null;
    }

    public static string Describe(Schedule clash)
        => $"Schedule '{clash.Name}' backs up a database on another SQL Server under the same backup file name, so one backup would overwrite the other. Change the backup file name in one of the two schedules.";

    // ----- Same server, same file -----------------------------------------------------------------

    /// <summary>
    /// A backup schedule on the <em>same</em> SQL connection with the same file base name that, like the
    /// candidate, does not stamp a timestamp into the file and can write into one of the same folders —
    /// each of the two quietly replaces the other's backup. The cross-server case above is checked
    /// separately; this one is meant as a warning the user may accept.
    /// </summary>
    public static Schedule? FindSameServerOverwrite(Schedule candidate, IEnumerable<Schedule> others)
    {
        if (candidate.JobKind != JobKind.BackupDatabase || candidate.AppendTimestamp) return null; // stamping keeps every run

        var name = EffectiveBaseName(candidate);
        if (name.Length == 0) return null;

        var candidateFolders = TargetFolders(candidate);
        if (candidateFolders.Count == 0) return null;

        foreach (var other in others)
        {
            if (candidate.JobId != 0 && other.JobId == candidate.JobId) continue; // don't measure against self
            // If either schedule stamps a timestamp, each run gets its own file, so neither can
            // replace the other.
            if (other.JobKind != JobKind.BackupDatabase || other.AppendTimestamp) continue;
            if (other.SqlConnectionId != candidate.SqlConnectionId) continue; // the cross-server case is reported separately
            if (!string.Equals(EffectiveBaseName(other), name, StringComparison.OrdinalIgnoreCase)) continue;

            var otherFolders = TargetFolders(other);
            // One shared folder is enough, for example both schedules ticking Monday under the
            // same database folder.
            if (otherFolders.Count > 0 && candidateFolders.Overlaps(otherFolders)) return other;
        }
        return null;
    }

    /// <summary>The overwrite prompt shown for a same-server clash.</summary>
    public static string DescribeSameServerOverwrite(Schedule other)
        => $"Schedule '{other.Name}' saves its backup under the same file name in the same folder, so each of the two schedules will replace the other's backup.\n\nSave anyway?";

    /// <summary>
    /// Every folder this schedule may write a file into — when it is set up folder-by-day, the
    /// <c>0-Daily</c> folder (daily schedules) and the weekday folders of its ticked days under the
    /// database's folder (<c>_default</c> when no database is set), otherwise just the folder itself.
    /// Two schedules only collide when they can reach the same folder, so this is what the overlap
    /// test compares.
    /// </summary>
    static HashSet<string> TargetFolders(Schedule s)
    {
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var root = NormalizeFolder(s.BackupPath);
        if (root.Length == 0) return folders;

        if (!s.OrganizeByDay)
        {
            folders.Add(root);
            return folders;
        }

        // Per-day folders sit under the database name. Two schedules for different databases under
        // one root therefore never overlap in this layout.
        var dbFolder = Path.Combine(root, s.DatabaseName ?? "_default");
        if (s.IsDaily) folders.Add(Path.Combine(dbFolder, "0-Daily"));

        // Daily schedules take their weekday folders from DailyCopyDays; all others take them from
        // DaysOfWeek.
        var days = s.IsDaily ? s.DailyCopyDays : s.DaysOfWeek;
        foreach (DayOfWeek day in Enum.GetValues<DayOfWeek>())
        {
            if ((days & BackupPathBuilder.DayFlag(day)) != 0)
                folders.Add(Path.Combine(dbFolder, BackupPathBuilder.WeekdayFolderName(day)));
        }
        return folders;
    }

    /// <summary>
    /// The file base name the schedule actually writes under — the explicit name when one is set, otherwise
    /// the database name.
    /// </summary>
    public static string EffectiveBaseName(Schedule s)
        => (string.IsNullOrWhiteSpace(s.BackupFileBaseName) ? s.DatabaseName ?? "" : s.BackupFileBaseName).Trim();

    static string NormalizeFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var trimmed = path.Trim();
        // GetFullPath also collapses "." and ".." segments, so "D:\B\..\B" matches "D:\B". A path
        // it rejects is compared as typed.
        try { trimmed = Path.GetFullPath(trimmed); } catch { /* keep the raw value */ }
        return trimmed.TrimEnd('\\', '/');
    }
}
