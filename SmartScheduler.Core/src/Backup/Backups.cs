using System;

namespace SmartScheduler.Core.Backup;

/// <summary>
/// Parameters for starting a single SQL Server database backup.
/// </summary>
public record BackupRequest(
    string DatabaseName,
    string TargetFilePath,
    bool AppendMode,
    bool UseCompression = true,
    string? BackupName = null,
    string? SqlCompressionMode = null,
    bool UseChecksum = false,
    string? ConnectionString = null);

/// <summary>
/// Result of a SQL Server backup execution step.
/// </summary>
public record BackupResult(
    bool Success,
    string TargetFilePath,
    long? FileSizeBytes,
    TimeSpan Duration,
    string? ErrorMessage = null,
    bool WasVerified = false,
    bool VerificationFailed = false);
