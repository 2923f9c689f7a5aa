namespace SmartScheduler.Core.Migration;

/// <summary>移行実行の概要（移行前チェック用）。</summary>
public record MigrationPreview(
    int OldScheduleCount,
    int OldLogCount,
    int AlreadyMigratedCount,
    int ToMigrateCount,
    int OrphanLogCount,
    List<string> Warnings)
{
    /// <summary>警告があるか。</summary>
    public bool HasWarnings => Warnings.Count > 0;
}

/// <summary>移行実行の結果。</summary>
public record MigrationReport(
    bool Success,
    int SchedulesMigrated,
    int SchedulesSkipped,
    int LogsMigrated,
    int LogsSkipped,
    int OrphanLogs,
    TimeSpan Duration,
    List<string> Warnings,
    string? ErrorMessage = null)
{
    /// <summary>警告があるか。</summary>
    public bool HasWarnings => Warnings.Count > 0;
}
