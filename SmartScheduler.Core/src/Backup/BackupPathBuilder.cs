using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Backup;

/// <summary>
/// Assembles the .bak destination path from job settings. Day-of-week folders
/// (1-Mon..7-Sun, 0-Daily) mirror the .NET DayOfWeek so a
/// "Mondays at 02:00" run lands under .../<see cref="WeekdayFolderName(DayOfWeek)"/>.
/// </summary>
public static class BackupPathBuilder
{
    /// <summary>
    /// Example: BackupPath D:\Bak, database Sales, OrganizeByDay on, a Monday run gives
    /// D:\Bak\Sales\1-Mon\Sales.bak; a daily job gives D:\Bak\Sales\0-Daily\Sales.bak. Throws when
    /// BackupPath is blank.
    /// </summary>
    public static string BuildBackupFilePath(Schedule schedule, DateTime when, DayOfWeek? day = null)
    {
        if (string.IsNullOrWhiteSpace(schedule.BackupPath))
            throw new InvalidOperationException($"Schedule {schedule.JobId} has no BackupPath configured.");

        // Base name falls back from BackupFileBaseName to DatabaseName to job_{JobId}; a
        // whitespace-only BackupFileBaseName counts as unset.
        var baseName = string.IsNullOrWhiteSpace(schedule.BackupFileBaseName)
            ? schedule.DatabaseName ?? $"job_{schedule.JobId}"
            : schedule.BackupFileBaseName;

        // The timestamp is to the second, so two runs within one second get the same name.
        var stem = schedule.AppendTimestamp
            ? $"{baseName}_{when:yyyyMMdd_HHmmss}.bak"
            : $"{baseName}.bak";

        var folder = schedule.BackupPath;
        if (schedule.OrganizeByDay)
        {
            // day overrides when.DayOfWeek, but a daily job always lands in 0-Daily.
            var dayFolder = GetDayFolderName(day ?? when.DayOfWeek, schedule.IsDaily);
            folder = Path.Combine(folder, schedule.DatabaseName ?? "_default", dayFolder);
        }

        return Path.Combine(folder, stem);
    }

    /// <summary>
    /// Swaps only the last extension: Sales.bak becomes Sales.zip; a name without one gets .zip
    /// appended.
    /// </summary>
    public static string GetZipFilePath(string bakFilePath)
        => Path.ChangeExtension(bakFilePath, ".zip");

    /// <summary>
    /// A daily job that OrganizeByDay builds into the 0-Daily subfolder also gets
    /// its raw .bak copied to <c>&lt;BackupPath&gt;\&lt;DB&gt;\&lt;weekday&gt;\</c> when "now"
    /// is a checked <see cref="Schedule.DailyCopyDays"/> day — the DB's own folder,
    /// not a shared cross-job bucket (a differently-named .bak of the same database,
    /// e.g. OS_ODS_OS vs OS_ODS_S, can never collide or overwrite the other).
    /// Only meaningful without <see cref="Schedule.AppendTimestamp"/> (a stable file
    /// base name); callers gate on that.
    /// </summary>
    public static bool KeepsWeekdayCopy(Schedule schedule, DateTime when)
        => schedule.IsDaily
            && schedule.OrganizeByDay
            && !string.IsNullOrWhiteSpace(schedule.BackupPath)
            && (schedule.DailyCopyDays & DayFlag(when.DayOfWeek)) != 0;

    /// <summary>
    /// Path for the raw .bak copy of a daily-scheduled job's weekday copy:
    /// <c>&lt;BackupPath&gt;\&lt;DB&gt;\&lt;weekday&gt;\&lt;bak file name&gt;</c> (e.g.
    /// <c>...\OS_ODS_OS\1-Mon\OS_ODS_OS.bak</c>) — a raw, uncompressed weekly-rotation
    /// (mirrored, not moved) inside the database's own backup folder.
    /// <paramref name="backupFilePath"/> is the already-built
    /// <see cref="BackupPathBuilder.BuildBackupFilePath"/> result, so its file name
    /// already carries the timestamp suffix when <see cref="Schedule.AppendTimestamp"/>
    /// is on.
    /// </summary>
    public static string BuildWeekdayCopyPath(Schedule schedule, string backupFilePath, DateTime when)
        => Path.Combine(schedule.BackupPath!, schedule.DatabaseName ?? "_default", WeekdayFolderName(when.DayOfWeek), Path.GetFileName(backupFilePath));

    /// <summary>Day subfolder name for a .NET DayOfWeek ("1-Mon".."7-Sun").</summary>
    public static string WeekdayFolderName(DayOfWeek day) => GetDayFolderName(day, isDaily: false);

    /// <summary>
    /// File name used for the SSP upload when <see cref="Schedule.DateInUploadName"/>
    /// is on: "{JOB_NAME}_yyyyMMdd_HHmmss.&lt;ext&gt;" from the run time, regardless of
    /// file age.  Returns null when the option is off (or when AppendTimestamp is on,
    /// which already timestamps the local file itself) — the caller keeps the
    /// day/time-bucketed path as before.  Only applies to weekday-bucketed runs;
    /// the caller must keep overwrite-weekly and manual runs on the stable path.
    /// </summary>
    public static string? BuildDatedUploadName(Schedule schedule, string uploadFilePath, DateTime runTime)
    {
        if (!schedule.DateInUploadName || schedule.AppendTimestamp) return null;
        // E.g. Sales.bak becomes Sales_yyyyMMdd_HHmmss.bak from runTime; the result is a bare file
        // name, not a path.
        return $"{Path.GetFileNameWithoutExtension(uploadFilePath)}_{runTime:yyyyMMdd_HHmmss}{Path.GetExtension(uploadFilePath)}";
    }

    /// <summary>
    /// None only for values outside the seven DayOfWeek members.
    /// </summary>
    public static DaysOfWeekFlags DayFlag(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => DaysOfWeekFlags.Mon,
        DayOfWeek.Tuesday => DaysOfWeekFlags.Tue,
        DayOfWeek.Wednesday => DaysOfWeekFlags.Wed,
        DayOfWeek.Thursday => DaysOfWeekFlags.Thu,
        DayOfWeek.Friday => DaysOfWeekFlags.Fri,
        DayOfWeek.Saturday => DaysOfWeekFlags.Sat,
        DayOfWeek.Sunday => DaysOfWeekFlags.Sun,
        _ => DaysOfWeekFlags.None
    };

    // ---------------- weekly-rotation upload names ----------------

    /// <summary>
    /// SSP file name for the overwrite-weekly rotation upload: one stable name per
    /// weekday, e.g. "OracleOdsS-Mon.bak", overwritten the next time that weekday
    /// uploads; shorter rotations use slot names "D1".."Dn" instead.  Preserves the
    /// extension of <paramref name="uploadedFilePath"/> (.bak).
    /// </summary>
    public static string BuildRotationName(Schedule schedule, string uploadedFilePath, DateTime runDate, int days)
    {
        var baseName = string.IsNullOrWhiteSpace(schedule.BackupFileBaseName)
            ? schedule.DatabaseName ?? $"job_{schedule.JobId}"
            : schedule.BackupFileBaseName;
        // days under 1 use a single slot (always D1); days over 7 fall back to weekday names.
        var period = Math.Clamp(days, 1, 7);
        string suffix;
        if (period == 7)
        {
            suffix = WeekdayAbbrev(runDate.DayOfWeek);
        }
        else
        {
            // Slot counts whole days since the fixed epoch: 4 days after it with period 3 gives 4
            // % 3 = 1, so D2.
            var slot = (int)(runDate.Date - new DateTime(2000, 1, 1)).TotalDays % period;
            // Keeps slots non-negative before the epoch, where % yields negatives: -1 becomes (-1
            // + 3) % 3 = 2, so D3.
            slot = (slot + period) % period;
            suffix = $"D{slot + 1}";
        }
        // E.g. base Sales, a Monday run, and Sales.bak give Sales-Mon.bak.
        return baseName + "-" + suffix + Path.GetExtension(uploadedFilePath);
    }

    /// <summary>Weekday abbreviation "Mon".."Sun" (the Sun..Sat rotation convention).</summary>
    public static string WeekdayAbbrev(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "Mon",
        DayOfWeek.Tuesday => "Tue",
        DayOfWeek.Wednesday => "Wed",
        DayOfWeek.Thursday => "Thu",
        DayOfWeek.Friday => "Fri",
        DayOfWeek.Saturday => "Sat",
        DayOfWeek.Sunday => "Sun",
        _ => "Day"
    };

    /// <summary>
    /// Also creates any missing parent folders; a bare file name needs none.
    /// </summary>
    public static void EnsureDirectoryExists(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Monday is 1 and Sunday 7 here, unlike DayOfWeek where Sunday is 0; IsDaily ignores the day.
    /// </summary>
    private static string GetDayFolderName(DayOfWeek day, bool isDaily) =>
        isDaily ? "0-Daily" : day switch
        {
            DayOfWeek.Monday    => "1-Mon",
            DayOfWeek.Tuesday   => "2-Tue",
            DayOfWeek.Wednesday => "3-Wed",
            DayOfWeek.Thursday  => "4-Thu",
            DayOfWeek.Friday    => "5-Fri",
            DayOfWeek.Saturday  => "6-Sat",
            DayOfWeek.Sunday    => "7-Sun",
            _                   => "0-Daily"
        };
}
