using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Data.Entities;

/// <summary>
/// A single on-disk file produced by a run — the .bak *and* every compressed
/// .zip variant share one log row, so each is a distinct file to answer
/// "where is it, how big, did it survive, was it uploaded" for, plus a place
/// to stamp a SHA-256 integrity check.  Rolled-up counters on
/// <see cref="ExecutionLog"/> stay as-is for the happy path; this table is the
/// finer-grained record operators reach for once they've opened a run.
/// </summary>
public class BackupArtifact
{
    public long ArtifactId { get; set; }
    public int? JobId { get; set; }
    /// <summary>
    /// Both foreign keys are nullable, so an artifact row can exist without a job or run link.
    /// </summary>
    public long? LogId { get; set; }
    public required string FilePath { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? Sha256Hash { get; set; }
    public ArtifactType ArtifactType { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// A set DeletedAt records that the file is gone while the row stays for history.
    /// </summary>
    public DateTime? DeletedAt { get; set; }
    public DateTime? UploadedAt { get; set; }
    public string? SspFileId { get; set; }

    public Schedule? Job { get; set; }
    public ExecutionLog? ExecutionLog { get; set; }
}
