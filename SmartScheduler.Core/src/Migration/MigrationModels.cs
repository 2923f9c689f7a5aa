namespace SmartScheduler.Core.Migration;

/// <summary>Summary of a migration run, for the check before migrating.</summary>
public record MigrationPreview(
    int OldScheduleCount,
    int OldLogCount,
    int AlreadyMigratedCount,
    int ToMigrateCount,
    int OrphanLogCount,
    List<string> Warnings)
{
    /// <summary>Whether there are warnings.</summary>
    public bool HasWarnings => Warnings.Count > 0;
}

/// <summary>Result of a migration run.</summary>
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
    /// <summary>Whether there are warnings.</summary>
    public bool HasWarnings => Warnings.Count > 0;
}
