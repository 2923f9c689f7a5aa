/*
 * Enumerations shared by schedules, execution logs and artifacts. Because stored values are
 * integers, reordering or inserting members changes what existing rows mean. DaysOfWeekFlags alone
 * is a bit set, where Weekdays is 31, Weekend is 96 and All is 127.
 */
namespace SmartScheduler.Core.Data.Enums;

// Stored as integers in SQLite; the names are exported in the schedules JSON and shown to operators.

public enum JobKind
{
    BackupDatabase,
    CustomSql,
    UploadFolder,
    SummaryReport
}

public enum ScheduleType
{
    FixedTime,
    EveryNHours
}

[Flags]
public enum DaysOfWeekFlags
{
    None = 0,
    Mon = 1,
    Tue = 2,
    Wed = 4,
    Thu = 8,
    Fri = 16,
    Sat = 32,
    Sun = 64,
    Weekdays = Mon | Tue | Wed | Thu | Fri,
    Weekend = Sat | Sun,
    All = Weekdays | Weekend
}

public enum CompressionType
{
    None,
    Zip,
    BandiZip,
    SevenZip
}

public enum ExecutionStatus
{
    Running,
    Success,
    SuccessWithError,
    Failed,
    Skipped
}

public enum UploadStatus
{
    Uploading,
    Success,
    Failed,
    Unknown
}

public enum JobStatus
{
    Idle,
    Running,
    Failed
}

public enum ExecutionFailureStage
{
    Upload,
    WeekdayCopy
}

public enum ArtifactType
{
    Bak,
    Zip
}
