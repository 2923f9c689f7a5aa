/*
 * Checks how BackupPathBuilder turns a backup schedule and a run time into file paths and names.
 * It covers the main backup file with its day-folder and timestamp options, the extra weekday
 * copy, the dated upload name and the rotation names. Every case starts from a schedule made by
 * TestDb.Backup, with the options flipped one at a time, and uses one fixed Monday run time.
 */
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Tests;

public class BackupPathBuilderTests
{
    /// <summary>
    /// A fixed Monday run with non-zero seconds, so the expected timestamp shows every part of the
    /// time.
    /// </summary>
    private static readonly DateTime Monday = new(2026, 12, 14, 2, 0, 5);

    /// <summary>
    /// Day folders take a "1-Mon"-style weekday folder, or "0-Daily" when the job is daily. The
    /// timestamp option instead appends the run's date and time to the file name and uses no
    /// folder.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, "D/Bak/Sales.bak")]
    [InlineData(true, false, false, "D/Bak/Sales/1-Mon/Sales.bak")]
    [InlineData(true, true, false, "D/Bak/Sales/0-Daily/Sales.bak")]
    [InlineData(false, false, true, "D/Bak/Sales_20261214_020005.bak")]
    public void Backup_file_path_follows_day_folders_and_timestamp(bool byDay, bool daily, bool stamp, string expected)
    {
        var s = TestDb.Backup("Nightly", path: "D/Bak");
        s.OrganizeByDay = byDay;
        s.IsDaily = daily;
        s.AppendTimestamp = stamp;

        // Expectations are written with '/' and converted, so the same data passes on Windows and
        // Linux.
        Assert.Equal(expected.Replace('/', Path.DirectorySeparatorChar), BackupPathBuilder.BuildBackupFilePath(s, Monday));
    }

    /// <summary>
    /// TestDb.Backup without a path gives a schedule with no backup folder, which must throw rather
    /// than produce a relative path.
    /// </summary>
    [Fact]
    public void Backup_file_path_needs_a_backup_folder()
        => Assert.Throws<InvalidOperationException>(() => BackupPathBuilder.BuildBackupFilePath(TestDb.Backup("x"), Monday));

    [Fact]
    public void Weekday_copy_is_kept_only_on_ticked_days_of_a_daily_job_and_lands_in_the_weekday_folder()
    {
        var s = TestDb.Backup("Nightly", path: "D/Bak");
        s.IsDaily = true;
        s.OrganizeByDay = true;
        s.DailyCopyDays = DaysOfWeekFlags.Mon | DaysOfWeekFlags.Fri;

        // Monday is ticked in DailyCopyDays and Tuesday is not, so the copy is kept only on the
        // first call.
        Assert.True(BackupPathBuilder.KeepsWeekdayCopy(s, Monday));
        Assert.False(BackupPathBuilder.KeepsWeekdayCopy(s, Monday.AddDays(1)));
        // The weekday copy goes to the same weekday folder that the day-folder option would use
        // for the main file.
        Assert.Equal(Path.Combine("D/Bak", "Sales", "1-Mon", "Sales.bak"),
            BackupPathBuilder.BuildWeekdayCopyPath(s, BackupPathBuilder.BuildBackupFilePath(s, Monday), Monday));
    }

    [Fact]
    public void Dated_upload_name_is_given_only_when_asked_and_the_file_has_no_timestamp()
    {
        var s = TestDb.Backup("Nightly");
        // With DateInUploadName off, no dated name is given. Once it is on, the run time is
        // inserted before the extension, and the directory part of the path is dropped.
        Assert.Null(BackupPathBuilder.BuildDatedUploadName(s, "x/Sales.zip", Monday));
        s.DateInUploadName = true;
        Assert.Equal("Sales_20261214_020005.zip", BackupPathBuilder.BuildDatedUploadName(s, "x/Sales.zip", Monday));
        s.AppendTimestamp = true;
        // A file that already carries a timestamp gets no second one, so the name is withheld
        // again.
        Assert.Null(BackupPathBuilder.BuildDatedUploadName(s, "x/Sales.zip", Monday));
    }

    /// <summary>
    /// With seven days the suffix is the weekday name. With fewer days it is a numbered slot: three
    /// days on Monday gives D2, and zero days four days later gives D1.
    /// </summary>
    [Theory]
    [InlineData(7, 0, "Sales-Mon.bak")]
    [InlineData(3, 0, "Sales-D2.bak")]
    [InlineData(0, 4, "Sales-D1.bak")]
    public void Rotation_names_cycle_through_weekdays_or_slots(int days, int offset, string expected)
        => Assert.Equal(expected, BackupPathBuilder.BuildRotationName(TestDb.Backup("n"), "x/Sales.bak", Monday.AddDays(offset), days));
}
