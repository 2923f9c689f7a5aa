/*
 * Validates a bulk edit and copies it onto several database backup schedules, saving them together
 * in one call. ApplyAsync runs Validate, loads the selected schedules, and rejects missing
 * schedules, schedules that are not backups, or a deleted SSP connection. It then runs Apply on
 * each tracked target in memory. Next it checks for backup file clashes with schedules on other
 * servers and, when a confirm callback is given, for new clashes on the same server. A rejection
 * at either step calls Revert, so nothing is saved. IsSameInAll, DescribeSections and ListNames
 * build the text and state that the editing screen shows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Scheduling;

public static class ScheduleBulkUpdater
{
    /// <summary>
    /// Sets how many names ListNames prints before it folds the rest into one line; for example, 8
    /// names show 5 bullets plus "...and 3 more".
    /// </summary>
    public const int NamesShown = 5;

    /// <summary>
    /// Returns the first problem as a user-facing message, or null when the update can be applied.
    /// Sections left null are not checked, and the checks run in a fixed order, so only one message
    /// comes back.
    /// </summary>
    public static string? Validate(ScheduleBulkUpdate update)
    {
        if (!update.HasChanges)
            return "Tick at least one section to change.";

        var runTime = update.RunTime;
        if (runTime != null)
        {
            // This check runs before the type check, so a fixed-time run with no time reports
            // "Choose a time". A null IntervalHours counts as 0 and fails the interval check.
            if (runTime.ScheduleType == ScheduleType.FixedTime && !runTime.FixedTime.HasValue)
                return "Choose a time.";
            if (runTime.ScheduleType is not (ScheduleType.FixedTime or ScheduleType.EveryNHours))
                return "Choose a schedule type.";
            if (runTime.ScheduleType == ScheduleType.EveryNHours && (runTime.IntervalHours ?? 0) <= 0)
                return "Interval must be greater than 0.";
        }

        var days = update.Days;
        // A null days section does not match this pattern, so it passes; only an explicit empty
        // choice without "every day" fails.
        if (days is { EveryDay: false, Days: DaysOfWeekFlags.None })
            return "Pick at least one day, or tick 'every day'.";

        BulkFolderChange? folder = update.BackupFolder;
        if (folder != null && string.IsNullOrWhiteSpace(folder.BackupPath))
            return "Backup folder is required.";

        var ssp = update.SspUpload;
        if (ssp != null)
        {
            if (ssp.UploadToSsp && ssp.SspCredentialId == null)
                return "Upload to SSP is on — pick an SSP connection.";
            // The retention range is checked only while OverwriteWeekly is on; Apply stores 3 for
            // an out-of-range value in the other case.
            if (ssp.OverwriteWeekly && (ssp.OverwriteRetentionDays < 1 || ssp.OverwriteRetentionDays > 7))
                return "Days to keep must be a whole number from 1 to 7.";
        }

        return null;
    }

    /// <summary>
    /// Copies every non-null section of update onto s; null sections leave their fields as they
    /// were. It does not validate, so callers run Validate first.
    /// </summary>
    public static void Apply(Schedule s, ScheduleBulkUpdate update, DateTime nowUtc)
    {
        var status = update.Status;
        if (status != null)
            s.IsEnabled = status.IsEnabled;

        var runTime = update.RunTime;
        if (runTime != null)
        {
            s.ScheduleType = runTime.ScheduleType;
            // The setting that belongs to the other schedule type is set to null, so a schedule
            // keeps only the value its type uses.
            s.FixedTime = runTime.ScheduleType == ScheduleType.FixedTime ? runTime.FixedTime : null;
            s.IntervalHours = runTime.ScheduleType == ScheduleType.EveryNHours ? runTime.IntervalHours : null;
        }

        var days = update.Days;
        if (days != null)
        {
            s.IsDaily = days.EveryDay;
            // With "every day" ticked, DaysOfWeek stores all flags whatever Days holds. Days is
            // still read below for the per-day copies.
            s.DaysOfWeek = days.EveryDay ? DaysOfWeekFlags.All : days.Days;
        }

        BulkFolderChange? folder = update.BackupFolder;
        if (folder != null)
            s.BackupPath = folder.BackupPath.Trim();

        var fileOptions = update.FileOptions;
        if (fileOptions != null)
        {
            s.AppendTimestamp = fileOptions.AppendTimestamp;
            s.AppendMode = fileOptions.AppendMode;
            s.OrganizeByDay = fileOptions.OrganizeByDay;
        }

        // The per-day copies only apply while the weekday subfolders are on, so they are
        // cleared when that option is switched off.
        if (days != null)
            s.DailyCopyDays = days.EveryDay && s.JobKind == JobKind.BackupDatabase && s.OrganizeByDay
                ? days.Days
                : DaysOfWeekFlags.None;
        else if (fileOptions != null && !s.OrganizeByDay)
            s.DailyCopyDays = DaysOfWeekFlags.None;

        var compression = update.Compression;
        if (compression != null)
        {
            s.UseCompression = compression.UseCompression;
            // A blank or whitespace compression mode is stored as null.
            s.SqlCompressionMode = string.IsNullOrWhiteSpace(compression.SqlCompressionMode) ? null : compression.SqlCompressionMode;
            s.CompressionType = compression.CompressionType;
            // Deleting the .bak after zipping is kept only when a compression type is chosen;
            // CompressionType.None with DeleteBakAfterZip ticked stores false.
            s.DeleteBakAfterZip = compression.CompressionType != CompressionType.None && compression.DeleteBakAfterZip;
            s.VerifyBackupAfterCreation = compression.VerifyBackupAfterCreation;
        }

        var ssp = update.SspUpload;
        if (ssp != null)
        {
            s.UploadToSsp = ssp.UploadToSsp;
            // The credential is dropped when upload is off. SspFolderPath is reset to null
            // whenever this section is applied.
            s.SspCredentialId = ssp.UploadToSsp ? ssp.SspCredentialId : null;
            s.SspFolderPath = null;
            s.DeleteLocalAfterUpload = ssp.DeleteLocalAfterUpload;
            s.OverwriteWeekly = ssp.OverwriteWeekly;
            // Out-of-range values such as 0 or 10 become 3; a value of 5 is kept.
            s.OverwriteRetentionDays = ssp.OverwriteRetentionDays is >= 1 and <= 7 ? ssp.OverwriteRetentionDays : 3;
        }

        // Set on every call, even when update carries only one section.
        s.UpdatedAt = nowUtc;
    }

    /// <summary>
    /// Runs the whole bulk edit and reports user errors as a failed result. Changes are saved only
    /// if every check passes. confirmSameBackupFile receives a description of new same-file pairs
    /// and returns true to save anyway; when it is null, that check is skipped.
    /// </summary>
    public static async Task<ScheduleBulkUpdateResult> ApplyAsync(
        SchedulerDbContext db,
        IReadOnlyCollection<int> jobIds,
        ScheduleBulkUpdate update,
        DateTime nowUtc,
        Func<string, bool>? confirmSameBackupFile = null,
        CancellationToken ct = default)
    {
        var problem = Validate(update);
        if (problem != null)
            return ScheduleBulkUpdateResult.Fail(problem);

        // Duplicate ids collapse here, so the missing count and the success count both refer to
        // distinct schedules.
        var ids = jobIds.Distinct().ToList();
        if (ids.Count == 0)
            return ScheduleBulkUpdateResult.Fail("No schedules were selected.");

        var loaded = await db.Schedules.Where(s => ids.Contains(s.JobId)).ToListAsync(ct);
        // Counts the selected ids that have no row; for example, 4 ids with 3 loaded rows gives 1
        // missing.
        int missing = ids.Count - loaded.Count;
        if (missing > 0)
            return ScheduleBulkUpdateResult.Fail(missing == 1
                ? "1 of the selected schedules no longer exists. Refresh the list and try again."
                : $"{missing} of the selected schedules no longer exist. Refresh the list and try again.");

        // Puts the loaded entities in selection order, so the names in messages follow the user's
        // order.
        var targets = ids.Select(id => loaded.First(s => s.JobId == id)).ToList();

        // One schedule that is not a database backup rejects the whole edit, and the message lists
        // those schedules.
        var foreign = targets.Where(s => s.JobKind != JobKind.BackupDatabase).ToList();
        if (foreign.Count > 0)
            return ScheduleBulkUpdateResult.Fail(
                "Only database backup schedules can be edited together. Untick these schedules first:\n\n" +
                ListNames(foreign.Select(s => s.Name)));

        var ssp = update.SspUpload;
        // The credential is looked up only when upload is on and an id is chosen; Validate already
        // requires an id when upload is on.
        if (ssp != null && ssp.UploadToSsp && ssp.SspCredentialId is int credentialId &&
            !await db.SspCredentials.AnyAsync(c => c.CredentialId == credentialId, ct))
            return ScheduleBulkUpdateResult.Fail("The chosen SSP connection no longer exists. Pick another one.");

        // Selected schedules are excluded so each appears only once in the comparison list, as its
        // edited, tracked instance. Read before Apply, so a cancel or a failed query leaves the
        // tracked schedules unchanged.
        var others = await db.Schedules.AsNoTracking()
            .Where(o => o.JobKind == JobKind.BackupDatabase && !ids.Contains(o.JobId))
            .ToListAsync(ct);

        // From here the tracked entities hold the edited values, so every later rejection must
        // call Revert before it returns.
        foreach (Schedule t in targets)
            Apply(t, update, nowUtc);

        // Only a change to the folder or the SSP section triggers the cross-server check. The list
        // holds the edited targets too, so selected schedules are compared with each other as well
        // as with unselected ones.
        if (update.BackupFolder != null || update.SspUpload != null)
        {
            var all = others.Concat(targets).ToList();
            var clashing = targets
                .Select(t => (t, other: ScheduleConflictChecker.FindCrossServerConflict(t, all)))
                .Where(x => x.other != null)
                .ToList();
            if (clashing.Count > 0)
            {
                // Puts the original values back on the tracked entities, so a later save on this
                // context does not write the rejected edit.
                Revert(db, targets);
                return ScheduleBulkUpdateResult.Fail(
                    "Nothing was changed. These schedules would use the same backup file name as a schedule on another SQL Server, so one backup would overwrite the other:\n\n" +
                    ListNames(clashing.Select(x => $"'{x.t.Name}' and '{x.other!.Name}'")) +
                    "\n\nUntick them, or change the backup file name in one schedule of each pair first.");
            }
        }

        // Ask before saving when the change makes schedules on the same server write the same
        // backup file, which they did not do before.
        if (confirmSameBackupFile != null &&
            (update.BackupFolder != null || update.FileOptions != null || update.RunTime != null || update.Days != null))
        {
            List<(Schedule Target, Schedule Other)> pairs = FindNewSameFilePairs(db, targets, others);
            // The user is asked only when there are new pairs; a false answer reverts and fails.
            if (pairs.Count > 0 && !confirmSameBackupFile(DescribeSameFilePairs(pairs)))
            {
                Revert(db, targets);
                return ScheduleBulkUpdateResult.Fail(
                    "Not saved. Choose another backup folder, or tick \"Add the date and time to each backup file name\".");
            }
        }

        // Writes all edited targets in one SaveChangesAsync call; the reported count is the number
        // of distinct targets.
        await db.SaveChangesAsync(ct);
        return new ScheduleBulkUpdateResult(true, targets.Count, null);
    }

    /// True when every schedule has the same value for the section.
    public static bool IsSameInAll(IEnumerable<Schedule> schedules, BulkSection section)
    {
        // Materialised once because the list is enumerated twice below.
        List<Schedule> list = schedules.ToList();
        // An empty list or a single schedule counts as the same.
        bool same = list.Select(s => SectionKey(s, section)).Distinct().Count() <= 1;

        // For the days, the schedules that run every day with weekday subfolders must also agree
        // on their per-day copies.
        if (section == BulkSection.Days && same)
            return list.Where(s => s.IsDaily && s.OrganizeByDay).Select(s => s.DailyCopyDays).Distinct().Count() <= 1;

        return same;
    }

    /// <summary>
    /// Joins the section names into an English list. For example, Status, Days and Compression give
    /// "the status, the days and the compression and checks"; no sections give "nothing".
    /// </summary>
    public static string DescribeSections(IEnumerable<BulkSection> sections, bool withArticle = true)
    {
        List<string> names = sections.Select(section => (withArticle ? "the " : "") + SectionName(section)).ToList();
        return names.Count switch
        {
            0 => "nothing",
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
        };
    }

    /// <summary>
    /// Any value not listed falls back to the enum's own name.
    /// </summary>
    private static string SectionName(BulkSection section) => section switch
    {
        BulkSection.Status => "status",
        BulkSection.RunTime => "run time",
        BulkSection.Days => "days",
        BulkSection.BackupFolder => "backup folder",
        BulkSection.FileOptions => "file options",
        BulkSection.Compression => "compression and checks",
        BulkSection.SspUpload => "SSP upload",
        _ => section.ToString()
    };

    public static string ListNames(IEnumerable<string> names)
    {
        List<string> list = names.ToList();
        // Each name gets its own indented bullet line, capped at NamesShown.
        string shown = string.Join("\n", list.Take(NamesShown).Select(n => "   • " + n));
        if (list.Count > NamesShown)
            shown += $"\n   • ...and {list.Count - NamesShown} more";
        return shown;
    }

    /// Only the fields Apply can possibly change for this section.
    private static object? SectionKey(Schedule s, BulkSection section) => section switch
    {
        BulkSection.Status => s.IsEnabled,
        BulkSection.RunTime => (s.ScheduleType, s.ScheduleType == ScheduleType.FixedTime ? s.FixedTime : null,
            s.ScheduleType == ScheduleType.EveryNHours ? s.IntervalHours : null),
        BulkSection.Days => (s.IsDaily, s.IsDaily ? DaysOfWeekFlags.All : s.DaysOfWeek),
        BulkSection.BackupFolder => (s.BackupPath ?? "").Trim().TrimEnd('\\', '/').ToUpperInvariant(),
        BulkSection.FileOptions => (s.AppendTimestamp, s.AppendMode, s.OrganizeByDay),
        BulkSection.Compression => (s.UseCompression,
            s.UseCompression && !string.IsNullOrWhiteSpace(s.SqlCompressionMode) ? s.SqlCompressionMode : null,
            s.CompressionType != CompressionType.None,
            s.CompressionType != CompressionType.None && s.DeleteBakAfterZip,
            s.VerifyBackupAfterCreation),
        BulkSection.SspUpload => s.UploadToSsp
            ? (true, s.SspCredentialId, s.DeleteLocalAfterUpload, s.OverwriteWeekly,
               s.OverwriteWeekly ? Math.Clamp(s.OverwriteRetentionDays, 1, 7) : 0)
            : (false, null, false, false, 0),
        _ => 0
    };

    /// Pairs of schedules on the same SQL Server that would overwrite each other's backup after
    /// the change but did not before it; the edited schedules are compared as they were
    /// originally loaded.
    private static List<(Schedule Target, Schedule Other)> FindNewSameFilePairs(
        SchedulerDbContext db, List<Schedule> targets, List<Schedule> others)
    {
        // Rebuilds a detached copy of each target from EF's original values, which are the values
        // as loaded before Apply, keyed by JobId.
        Dictionary<int, Schedule> before = targets.ToDictionary(t => t.JobId,
            t => (Schedule)db.Entry(t).OriginalValues.ToObject());

        // Unselected schedules were loaded untracked and were never edited, so they stand for
        // themselves.
        Schedule AsBefore(Schedule s) => before.TryGetValue(s.JobId, out Schedule? original) ? original : s;

        List<Schedule> all = others.Concat(targets).ToList();
        var pairs = new List<(Schedule, Schedule)>();
        // Holds each reported pair as ordered ids, so two selected schedules that clash are listed
        // once, not once from each side.
        var seen = new HashSet<(int, int)>();
        foreach (Schedule t in targets)
            foreach (Schedule other in all)
            {
                // Only schedules on the same SQL connection can overwrite each other's file here;
                // a schedule is never paired with itself.
                if (other.JobId == t.JobId || other.SqlConnectionId != t.SqlConnectionId)
                    continue;

                (int, int) key = t.JobId < other.JobId ? (t.JobId, other.JobId) : (other.JobId, t.JobId);
                if (seen.Contains(key))
                    continue;
                // Skips pairs that do not overwrite each other after the edit.
                if (ScheduleConflictChecker.FindSameServerOverwrite(t, [other]) == null)
                    continue;
                // Skips pairs that already overwrote each other before the edit, so only clashes
                // caused by this change reach the user.
                if (ScheduleConflictChecker.FindSameServerOverwrite(AsBefore(t), [AsBefore(other)]) != null)
                    continue;

                seen.Add(key);
                pairs.Add((t, other));
            }

        return pairs;
    }

    private static string DescribeSameFilePairs(List<(Schedule Target, Schedule Other)> pairs)
    {
        // The wording switches between a single pair and a counted plural.
        string intro = pairs.Count == 1
            ? "These two schedules would save their backup under the same file name in the same folder, so each will replace the other's backup:\n\n"
            : $"{pairs.Count} pairs of schedules would save their backup under the same file name in the same folder, " +
              "so each schedule of a pair will replace the other's backup:\n\n";

        return intro + ListNames(pairs.Select(p => $"'{p.Target.Name}' and '{p.Other.Name}'")) +
               "\n\nSave anyway?";
    }

    /// <summary>
    /// Copies the original values back and marks each entity Unchanged, so a later save on this
    /// context writes nothing for these schedules.
    /// </summary>
    private static void Revert(SchedulerDbContext db, IEnumerable<Schedule> targets)
    {
        foreach (var t in targets)
        {
            EntityEntry<Schedule> entry = db.Entry(t);
            entry.CurrentValues.SetValues(entry.OriginalValues);
            entry.State = EntityState.Unchanged;
        }
    }
}
