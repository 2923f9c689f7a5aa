/*
 * Immutable records hold the groups of settings a bulk schedule update can change, and the result
 * reports whether it saved, the updated count and any error.
 */
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Scheduling;

public sealed record BulkFolderChange(string BackupPath);
public sealed record BulkFileOptionsChange(bool AppendTimestamp, bool AppendMode, bool OrganizeByDay);
public sealed record BulkCompressionChange(bool UseCompression, string SqlCompressionMode, CompressionType CompressionType, bool DeleteBakAfterZip, bool VerifyBackupAfterCreation);
public sealed record BulkSspChange(bool UploadToSsp, int? SspCredentialId, bool DeleteLocalAfterUpload, bool OverwriteWeekly, int OverwriteRetentionDays);

public sealed record ScheduleBulkUpdateResult(bool Saved, int UpdatedCount, string? Error)
{
    /// <summary>
    /// A failure always reports Saved as false and a count of zero, and carries only the error
    /// text.
    /// </summary>
    public static ScheduleBulkUpdateResult Fail(string error) => new(false, 0, error);
}
