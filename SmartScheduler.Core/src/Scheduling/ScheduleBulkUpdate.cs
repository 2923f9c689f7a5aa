using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Scheduling;

/// <summary>
/// A single bulk change, applied to every selected schedule.
///
/// Each section is null-able: only sections that are set are non-null, so a
/// bulk operation leaves every other setting untouched.
/// </summary>
public sealed record ScheduleBulkUpdate(
    BulkStatusChange? Status = null,
    BulkRunTimeChange? RunTime = null,
    BulkDaysChange? Days = null,
    BulkFolderChange? BackupFolder = null,
    BulkFileOptionsChange? FileOptions = null,
    BulkCompressionChange? Compression = null,
    BulkSspChange? SspUpload = null)
{
    /// <summary>
    /// The order follows the record's parameters, not the order the changes were set in. The list
    /// is rebuilt on every access.
    /// </summary>
    public IReadOnlyList<BulkSection> Sections =>
        new[]
        {
            Status is not null ? BulkSection.Status : (BulkSection?)null,
            RunTime is not null ? BulkSection.RunTime : (BulkSection?)null,
            Days is not null ? BulkSection.Days : (BulkSection?)null,
            BackupFolder is not null ? BulkSection.BackupFolder : (BulkSection?)null,
            FileOptions is not null ? BulkSection.FileOptions : (BulkSection?)null,
            Compression is not null ? BulkSection.Compression : (BulkSection?)null,
            SspUpload is not null ? BulkSection.SspUpload : (BulkSection?)null,
        }.Where(s => s is not null).Cast<BulkSection>().ToList();

    /// <summary>
    /// False when every section is null, so the bulk update would change nothing on any selected
    /// schedule.
    /// </summary>
    public bool HasChanges => Sections.Count > 0;
}

/// <summary>Sets whether every selected schedule is enabled.</summary>
public sealed record BulkStatusChange(bool IsEnabled);

/// <summary>
/// Sets the run-time mode for every selected schedule.
/// </summary>
public sealed record BulkRunTimeChange(
    ScheduleType ScheduleType,
    TimeOnly? FixedTime,
    decimal? IntervalHours);

/// <summary>
/// Day-of-week: either every day, or a specific set of days (possibly one).
/// </summary>
public sealed record BulkDaysChange(bool EveryDay, DaysOfWeekFlags Days);
