/*
 * Exercises the schedule rules on in-memory schedules from TestDb.Backup, with no database or
 * host. It covers ScheduleConflictChecker's cross-server and same-server checks,
 * ScheduleCloner.CloneForDatabase, and ScheduleBulkUpdater's Validate, Sections and Apply. Most
 * tests change one property between two calls to show which field flips the result.
 */
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Scheduling;

namespace SmartScheduler.Core.Tests;

public class ScheduleRulesTests
{
    [Fact]
    public void Conflict_checker_finds_another_server_writing_the_same_file_into_the_same_folder()
    {
        // "/bak" and "/bak/" differ only by a trailing slash and still count as the same folder.
        var candidate = TestDb.Backup("A", path: "/bak");
        var other = TestDb.Backup("B", path: "/bak/");
        // A different JobId and SqlConnectionId make "other" a separate schedule on another
        // server.
        other.JobId = 2;
        other.SqlConnectionId = 5;

        Assert.Same(other, ScheduleConflictChecker.FindCrossServerConflict(candidate, new[] { other }));
        // With a different file base name the two schedules no longer write the same file, so the
        // check returns null.
        other.BackupFileBaseName = "Sales_other";
        Assert.Null(ScheduleConflictChecker.FindCrossServerConflict(candidate, new[] { other }));
    }

    [Fact]
    public void Conflict_checker_warns_on_the_same_server_unless_the_file_is_timestamped()
    {
        var candidate = TestDb.Backup("A", path: "/bak");
        var other = TestDb.Backup("B", path: "/bak");
        other.JobId = 2;

        // Both schedules use the same default connection and path, so the checker returns the
        // other schedule.
        Assert.Same(other, ScheduleConflictChecker.FindSameServerOverwrite(candidate, new[] { other }));
        // A timestamp in the file name gives each run its own file, so the same-server check finds
        // no overwrite.
        candidate.AppendTimestamp = true;
        Assert.Null(ScheduleConflictChecker.FindSameServerOverwrite(candidate, new[] { other }));
    }

    [Fact]
    public void Cloner_renames_for_the_target_database_and_keeps_names_unique()
    {
        var source = TestDb.Backup("Nightly Sales", db: "Sales", path: "/bak/Sales");
        source.LastStatus = JobStatus.Failed;

        // " Stock " is trimmed, and "Nightly Sales" becomes "Nightly Stock". That name matches
        // "nightly stock" ignoring case, so " (2)" is added. The path and the file base name
        // follow the new database.
        var clone = ScheduleCloner.CloneForDatabase(source, " Stock ", "me", DateTime.UtcNow, true, new[] { "nightly stock" });

        Assert.Equal(("Nightly Stock (2)", "Stock", "/bak/Stock", "Stock"),
            (clone.Name, clone.DatabaseName, clone.BackupPath, clone.BackupFileBaseName));
        // The source's Failed status is not carried over to the clone.
        Assert.Null(clone.LastStatus);
    }

    [Fact]
    public void Cloner_refuses_a_schedule_that_is_not_a_database_backup()
    {
        var source = TestDb.Backup("Upload");
        source.JobKind = JobKind.UploadFolder;
        // Only database-backup schedules can be cloned per database, so an UploadFolder job throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ScheduleCloner.CloneForDatabase(source, "Stock", "me", DateTime.UtcNow, false, Array.Empty<string>()));
    }

    [Fact]
    public void Bulk_update_applies_only_the_ticked_sections()
    {
        var s = TestDb.Backup("A", path: "/old");
        // Only the sections given a non-null value are applied. Days, file options, compression
        // and upload are left as they are.
        var update = new ScheduleBulkUpdate(
            Status: new BulkStatusChange(false), RunTime: new BulkRunTimeChange(ScheduleType.EveryNHours, null, 6m),
            Days: null, BackupFolder: new BulkFolderChange(" /new "), FileOptions: null, Compression: null, SspUpload: null);

        // Validate returns null for a valid update, or the message to show.
        Assert.Null(ScheduleBulkUpdater.Validate(update));
        // Sections lists the non-null parts in this order: status, run time, then backup folder.
        Assert.Equal(new[] { BulkSection.Status, BulkSection.RunTime, BulkSection.BackupFolder }, update.Sections);
        ScheduleBulkUpdater.Apply(s, update, DateTime.UtcNow);

        // FixedTime comes out null with the EveryNHours change, the folder is trimmed to "/new",
        // and DaysOfWeek stays All because Days was null.
        Assert.Equal((false, ScheduleType.EveryNHours, (TimeOnly?)null, (decimal?)6m, "/new", DaysOfWeekFlags.All),
            (s.IsEnabled, s.ScheduleType, s.FixedTime, s.IntervalHours, s.BackupPath, s.DaysOfWeek));
    }

    [Fact]
    public void Bulk_update_refuses_days_with_none_ticked()
    {
        // Days with "every day" unticked and no flags set is refused with the message below.
        var update = new ScheduleBulkUpdate(null, null, new BulkDaysChange(false, DaysOfWeekFlags.None), null, null, null, null);
        Assert.Equal("Pick at least one day, or tick 'every day'.", ScheduleBulkUpdater.Validate(update));
    }
}
