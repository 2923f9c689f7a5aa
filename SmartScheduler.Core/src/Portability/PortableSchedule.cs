/*
 * Holds one schedule's settings as plain mutable properties with no logic or validation; the
 * initializers make a new instance enabled, compressed and keeping overwrite copies for three days
 * unless other values are assigned.
 */
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Portability;

/// <summary>
/// Schedule usable on another machine. Contains none of the local-only fields
/// such as database ids.
/// </summary>
public class PortableSchedule
{
    /// <summary>
    /// Because this is required, the compiler rejects creating an instance without assigning a
    /// name.
    /// </summary>
    public required string Name { get; set; }
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;

    public JobKind JobKind { get; set; }
    public string? DatabaseName { get; set; }
    public string? CustomSql { get; set; }

    public string? BackupPath { get; set; }
    public string? BackupFileBaseName { get; set; }
    public bool AppendTimestamp { get; set; }
    public bool AppendMode { get; set; }
    public bool OrganizeByDay { get; set; }
    public bool VerifyBackupAfterCreation { get; set; }
    public bool UseCompression { get; set; } = true;
    public CompressionType CompressionType { get; set; }
    public bool DeleteBakAfterZip { get; set; }
    public string? SqlCompressionMode { get; set; }
    public bool OverwriteWeekly { get; set; }
    /// <summary>
    /// Defaults to 3; nothing here limits the range, so zero or negative values pass through
    /// unchanged.
    /// </summary>
    public int OverwriteRetentionDays { get; set; } = 3;

    public string? SourceFolderPath { get; set; }
    public string? FilePattern { get; set; }
    public bool DeleteAfterUpload { get; set; }
    public bool ReplaceSameNameOnUpload { get; set; }

    public ScheduleType ScheduleType { get; set; }
    public DaysOfWeekFlags DaysOfWeek { get; set; }
    public bool IsDaily { get; set; }
    public DaysOfWeekFlags DailyCopyDays { get; set; }
    public bool DateInUploadName { get; set; }
    /// <summary>
    /// Both timing fields are nullable and independent; this class does not check that the one
    /// matching ScheduleType is set.
    /// </summary>
    public TimeOnly? FixedTime { get; set; }
    public decimal? IntervalHours { get; set; }

    public bool UploadToSsp { get; set; }
    /// <summary>NAME of the SSP credential — the secret is NOT portable.</summary>
    public string? SspCredentialName { get; set; }
    public bool DeleteLocalAfterUpload { get; set; }

    /// <summary>
    /// Only the server, authentication mode and user name are carried; the class has no property
    /// for a SQL password.
    /// </summary>
    public string? SqlServerName { get; set; }
    public bool? SqlUseWindowsAuth { get; set; }
    public string? SqlUsername { get; set; }
}
