using System.ComponentModel.DataAnnotations.Schema;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Data.Entities;

public class ExecutionLog
{
    public long LogId { get; set; }

    // Nullable so legacy migrated rows can have it null
    public int? JobId { get; set; }

    // Legacy reference preserved during migration (SS_JOB_CODE -> JobId map)
    public string? LegacyJobCode { get; set; }

    public string? DatabaseName { get; set; }
    public string? ServerName { get; set; }

    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int? DurationSeconds { get; set; }

    public ExecutionStatus Status { get; set; }
    /// <summary>
    /// Nullable: a run without a recorded failure stage leaves this null.
    /// </summary>
    public ExecutionFailureStage? FailureStage { get; set; }

    public string? BackupFilePath { get; set; }
    public long? BackupFileSizeBytes { get; set; }

    public string? ZipFilePath { get; set; }
    public long? ZipFileSizeBytes { get; set; }
    public UploadStatus? UploadStatus { get; set; }
    public DateTime? UploadStartedAt { get; set; }
    public DateTime? UploadFinishedAt { get; set; }
    public string? SspFileId { get; set; }
    public string? UploadError { get; set; }
    /// <summary>
    /// Kept apart from ErrorMessage so a weekday copy failure can be recorded without replacing the
    /// run's main error.
    /// </summary>
    public string? WeekdayCopyError { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Legacy rows may have a null JobId and only LegacyJobCode, which MigrationMap links back to a
    /// job.
    /// </summary>
    public bool IsLegacy { get; set; }

    public Schedule? Job { get; set; }

    /// <summary>
    /// One row per file this run produced (the .bak, each compressed variant).
    /// Empty for logs older than artifacts and SQL-type runs that only report rollup
    /// counters — the page falls back to those fields then.
    /// </summary>
    public ICollection<BackupArtifact> Artifacts { get; set; } = new List<BackupArtifact>();

    // Raw upload counters are recorded by the system; these derived values are
    // what operators watching Job Detail actually need.
    [NotMapped]
    public string? UploadDisplayText { get; set; }

    /// <summary>
    /// None of the NotMapped fields are stored; a row loaded from the database has them at defaults
    /// until something fills them.
    /// </summary>
    [NotMapped]
    public double UploadProgressPercent { get; set; }

    [NotMapped]
    public string? ZipDisplayText { get; set; }

    [NotMapped]
    public string? BackupDisplayText { get; set; }

    [NotMapped]
    public bool HasLiveUploadProgress { get; set; }

    /// <summary>
    /// True when this row is a failed upload eligible for manual re-queue —
    /// the run left its .zip on disk (not deleted by the artifact retention
    /// policy or post-upload delete) and nothing is pending/uploading for the
    /// same job already.  Strictly narrower than <see cref="BackupArtifact.FilePath"/>
    /// IS NOT NULL, which (pre-retention) included the .bak itself and let
    /// retrying a compression-only failure wrongly collapse onto that .bak.
    /// </summary>
    [NotMapped]
    public bool CanRetryUpload { get; set; }
}
