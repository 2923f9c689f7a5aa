/*
 * Seven sections, numbered by the language from Status = 0 to SspUpload = 6.
 */
namespace SmartScheduler.Core.Scheduling;

public enum BulkSection
{
    Status,
    RunTime,
    Days,
    BackupFolder,
    FileOptions,
    Compression,
    SspUpload
}
