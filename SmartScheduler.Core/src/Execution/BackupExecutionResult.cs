using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Execution;

/// <summary>
/// Result of a backup execution.
/// </summary>
/// <param name="LogId">The execution log ID where results were saved</param>
/// <param name="Success">Whether the backup completed successfully</param>
/// <param name="BackupFilePath">Path to the created backup file</param>
/// <param name="BackupSizeBytes">Size of the backup file</param>
/// <param name="ZipFilePath">Path to the zip file</param>
/// <param name="ZipSizeBytes">Size of the zip file</param>
/// <param name="Duration">How long the backup took</param>
/// <param name="ErrorMessage">Error message if the backup failed</param>
/// <param name="Status">Execution status</param>
public record BackupExecutionResult(
    long? LogId,
    bool Success,
    string? BackupFilePath,
    long? BackupSizeBytes,
    string? ZipFilePath,
    long? ZipSizeBytes,
    TimeSpan Duration,
    string? ErrorMessage = null,
    ExecutionStatus? Status = null);
