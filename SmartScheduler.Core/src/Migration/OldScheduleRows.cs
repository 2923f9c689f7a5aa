/*
 * Plain holders for rows read from two tables of the old version, with one property per column.
 * Every property is nullable, so a NULL column arrives as null instead of failing the read. Every
 * value except LastRunDate stays as raw text, so turning these strings into typed settings is left
 * to the code that consumes the rows.
 */
namespace SmartScheduler.Core.Migration;

/// <summary>
/// One row of the old version's master.dbo.ScheduleTime. Flags are the old 'Y'/'N' text.
/// </summary>
public class OldScheduleTimeRow
{
    public string? JobCode { get; set; }
    public string? JobFunction { get; set; }
    public string? Mon { get; set; }
    public string? Tue { get; set; }
    public string? Wed { get; set; }
    public string? Thu { get; set; }
    public string? Fri { get; set; }
    public string? Sat { get; set; }
    public string? Sun { get; set; }
    public string? IsDaily { get; set; }
    public string? IsEveryHour { get; set; }
    public string? FixTime { get; set; }
    public string? EveryHour { get; set; }
    public string? DBName { get; set; }
    public string? JobDesc { get; set; }
    /// <summary>
    /// The only typed column; it is null when the row carries no date.
    /// </summary>
    public DateTime? LastRunDate { get; set; }
    public string? ZipDB { get; set; }
    public string? SevenzipDB { get; set; }
    public string? BackupFileName { get; set; }
    public string? DelBackupFile { get; set; }
    public string? SplitBackupFile { get; set; }
    public string? BackupinSameFile { get; set; }
    public string? Backuptimestamp { get; set; }
}

/// <summary>
/// One row of the old version's master.dbo.ScheduleLog.
/// </summary>
public class OldScheduleLogRow
{
    public string? DBName { get; set; }
    public string? JobCode { get; set; }
    public DateTime? LastRunDate { get; set; }
}
