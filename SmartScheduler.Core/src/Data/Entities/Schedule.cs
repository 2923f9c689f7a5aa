using System.ComponentModel.DataAnnotations.Schema;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Data.Entities;

public class Schedule
{
    /// <summary>
    /// JobId also feeds fallback names: with no BackupFileBaseName or DatabaseName the .bak base
    /// becomes job_{JobId}.
    /// </summary>
    public int JobId { get; set; }
    public string? LegacyJobCode { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    public JobKind JobKind { get; set; }

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// DatabaseName is the default .bak base name and the per-database folder under BackupPath;
    /// null gives the "_default" folder.
    /// </summary>
    public string? DatabaseName { get; set; }
    public string? CustomSql { get; set; }

    /// <summary>
    /// FK to sql_server_connections; null for Backup jobs and for SQL jobs
    /// that run against the app's default configured connection.
    /// </summary>
    public int? SqlConnectionId { get; set; }

    // Legacy BASIC job function name preserved for display during migration
    public string? LegacyJobFunction { get; set; }

    // .bak backup settings (mirrors SS_GEN_SCH_JOB)
    public string? BackupPath { get; set; }
    // Filename base (without timestamp/extension); used by {JOB_NAME} tokens
    public string? BackupFileBaseName { get; set; }
    /// <summary>
    /// Adds _yyyyMMdd_HHmmss to the local .bak name, so each run writes a new file; it also makes
    /// BuildDatedUploadName return null.
    /// </summary>
    public bool AppendTimestamp { get; set; }
    // legacy "Backup Overwrite" inverse: when true, append to existing .bak
    // (concatenated databases, e.g. daily log COT inside one .bak)
    public bool AppendMode { get; set; }
    // create day-of-week subfolder (1-Mon..7-Sun) — legacy WhereToDirPath usage
    public bool OrganizeByDay { get; set; }
    /// <summary>
    /// CompressorFactory maps BandiZip and SevenZip both to the built-in zip compressor, and None
    /// or unknown values to the no-op one.
    /// </summary>
    public CompressionType CompressionType { get; set; }
    public bool UseCompression { get; set; } = true;
    // delete the .bak after a confirmed zip (legacy Save bak File = N)
    public bool DeleteBakAfterZip { get; set; }
    /// <summary>After a successful .bak create/append: issue RESTORE VERIFYONLY to
    /// confirm the backup media is readable before the job is reported Queued.
    /// Off by default: on TB-scale databases a media verify costs up to
    /// <see cref="BackupOptions.CommandTimeoutSeconds"/> of job time
    /// per run.  Opt in for jobs where detecting a bad .bak promptly is worth
    /// that cost.
    /// </summary>
    public bool VerifyBackupAfterCreation { get; set; }
    /// <summary>null (default COMPRESSION) | ZSTD_LOW | ZSTD_MEDIUM | ZSTD_HIGH.</summary>
    public string? SqlCompressionMode { get; set; }

    public ScheduleType ScheduleType { get; set; }

    /// <summary>
    /// A bit set; test a weekday with BackupPathBuilder.DayFlag, e.g. Monday maps to
    /// DaysOfWeekFlags.Mon.
    /// </summary>
    public DaysOfWeekFlags DaysOfWeek { get; set; }
    /// <summary>
    /// With OrganizeByDay, IsDaily sends every run into 0-Daily whatever the weekday; DailyCopyDays
    /// then picks days whose .bak is also copied to the weekday folder.
    /// </summary>
    public bool IsDaily { get; set; }            // fire every day in Daily Copy Days
    public DaysOfWeekFlags DailyCopyDays { get; set; } // which days produce a weekday copy of a daily job

    /// <summary>
    /// Fixed wall-clock time of day (Schedule type = FixedTime). Independent
    /// of when the row was created — anyone can set "always run at 02:30" regardless
    /// of the timezone in which the row entry was saved.
    /// </summary>
    public TimeOnly? FixedTime { get; set; }

    public decimal? IntervalHours { get; set; }

    public bool UploadToSsp { get; set; }
    public int? SspCredentialId { get; set; }
    public string? SspFolderPath { get; set; }
    /// <summary>
    /// Separate from DeleteAfterUpload, which is documented for the Rotation job kind.
    /// </summary>
    public bool DeleteLocalAfterUpload { get; set; }
    /// <summary>
    /// Weekly-rotation overwrite: when true (and OrganizeByDay is false), each day's
    /// upload reuses one stable name per weekday and overwrites the same SSP file next
    /// week, replacing the {JOB_NAME} token with the day abbreviation (Sun..Sat).
    /// </summary>
    public bool OverwriteWeekly { get; set; }

    /// <summary>
    /// When true (and <see cref="OverwriteWeekly"/> is false), the local .bak keeps its
    /// build-time timestamped name — matching the weekday-subfolder/Daily-copy layout —
    /// but the SSP-uploaded copy is renamed "{JOB_NAME}_yyyyMMdd_HHmmss.&lt;ext&gt;" using
    /// the run time.  Suppressed by AppendTimestamp (collision risk; SP warns too).
    /// </summary>
    public bool DateInUploadName { get; set; }
    public int OverwriteRetentionDays { get; set; } = 3; // .bak older than this purges (2..5)

    /// <summary>
    /// Rotation job kind: token-substituted local folder to mirror to SSP.  Same
    /// "{YYYY}/{MM}/{DD}/{HH}/{MI}/{SS}/{JOB_NAME}" tokens as the upload filename;
    /// Mid-Day/Evening subfolders the operator creates locally are picked up too.
    /// </summary>
    public string? SourceFolderPath { get; set; }

    /// <summary>Rotation job kind: filename glob (e.g. "*.zip", "*PICT*.txt"); null = all files.</summary>
    public string? FilePattern { get; set; }

    /// <summary>Rotation job kind: delete the local file after a confirmed upload (vendor export move).</summary>
    public bool DeleteAfterUpload { get; set; }

    /// <summary>
    /// Rotation job kind: when <see cref="OverwriteWeekly"/> is false, <c>true</c> pins the
    /// SSP upload to the exact same path every run (overwrite same-name files, logging
    /// what was replaced), <c>false</c> creates a new file each run.  Backup jobs ignore
    /// this — their upload path is computed and they always pin the same name.
    /// </summary>
    public bool ReplaceSameNameOnUpload { get; set; }

    /// <summary>
    /// Last-run summary fields are all nullable, so they can stay null before a first run.
    /// </summary>
    public DateTime? LastRunAt { get; set; }
    public JobStatus? LastStatus { get; set; }
    public string? LastErrorMessage { get; set; }

    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    public SspCredential? SspCredential { get; set; }
    public SqlServerConnection? SqlConnection { get; set; }
    /// <summary>
    /// Both collections start empty rather than null, so code can add to them before a load.
    /// </summary>
    public ICollection<ExecutionLog> ExecutionLogs { get; set; } = new List<ExecutionLog>();

    /// <summary>
    /// Every file this job has produced — the relationship the log page's ZIP
    /// Variants/Retry/Cleanup actions are scoped against.
    /// </summary>
    public ICollection<BackupArtifact> Artifacts { get; set; } = new List<BackupArtifact>();
}
