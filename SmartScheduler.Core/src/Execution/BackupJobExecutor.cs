/*
 * ExecuteAsync checks the licence, then either records a Skipped row or hands over to RunAsync.
 * RunAsync holds a shutdown marker, a per-job gate and a concurrency slot, re-reads the schedule
 * and inserts a Running ExecutionLog. It then dispatches by JobKind, settles the final status,
 * saves it without cancellation and mails an alert for anything but Success. Step methods report
 * problems by setting fields on the shared log (Fail, WeekdayCopyError, the upload fields) and
 * return early instead of throwing. The shared UploadProgressTracker carries live backup, zip and
 * upload progress keyed by LogId until RunAsync clears it.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Compression;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Licensing;
using SmartScheduler.Core.Notifications;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Execution;

/// <summary>
/// Runs one schedule end to end — the single runner behind the timer, Run now and the queue.
/// A database backup goes: slot → backup → weekday copy → verify → zip → upload → history row →
/// failure mail. An upload-folder schedule uploads the matching files of its folder.
/// </summary>
public class BackupJobExecutor
{
    private readonly SchedulerDbContext _db;
    private readonly BackupRunner _runner;
    private readonly SqlServerConnectionService _servers;
    private readonly CompressorFactory _compressors;
    private readonly SspUploadService _uploads;
    private readonly UploadProgressTracker _tracker;
    private readonly JobConcurrencyCoordinator _concurrency;
    private readonly ShutdownCoordinator _shutdown;
    private readonly SmtpSettingsService _smtp;
    private readonly ILicenseService _licence;
    private readonly ILogger<BackupJobExecutor> _logger;

    public BackupJobExecutor(
        SchedulerDbContext db,
        BackupRunner runner,
        SqlServerConnectionService servers,
        CompressorFactory compressors,
        SspUploadService uploads,
        UploadProgressTracker tracker,
        JobConcurrencyCoordinator concurrency,
        ShutdownCoordinator shutdown,
        SmtpSettingsService smtp,
        ILicenseService licence,
        ILogger<BackupJobExecutor> logger)
    {
        _db = db;
        _runner = runner;
        _servers = servers;
        _compressors = compressors;
        _uploads = uploads;
        _tracker = tracker;
        _concurrency = concurrency;
        _shutdown = shutdown;
        _smtp = smtp;
        _licence = licence;
        _logger = logger;
    }

    /// <summary>
    /// <paramref name="dueAt"/> is the Malaysia-time slot this run serves; day folders and names
    /// follow its day. LogId is null when the run gave up before it was recorded (schedule gone or
    /// switched off). Cancellation while waiting for a slot is thrown to the caller. The licence
    /// is asked first: a run it does not allow is only recorded as Skipped with its message.
    /// </summary>
    public async Task<BackupExecutionResult> ExecuteAsync(
        int jobId,
        CancellationToken ct = default,
        IProgress<JobQueueState>? progress = null,
        DateTime? dueAt = null)
    {
        // The first check may not have finished yet at start; then this run waits for one.
        var licence = _licence.Current.Status == LicenseStatus.Unknown ? await _licence.CheckAsync(ct) : _licence.Current;
        // A disallowed run never waits for a slot and never changes the schedule's last status.
        return licence.IsRunAllowed
            ? await RunAsync(jobId, ct, progress, dueAt)
            : await RecordSkippedAsync(jobId, licence.DisplayMessage, ct);
    }

    /// <summary>The run itself, once the licence allows it.</summary>
    internal async Task<BackupExecutionResult> RunAsync(
        int jobId, CancellationToken ct, IProgress<JobQueueState>? progress, DateTime? dueAt)
    {
        // Started before the waits, so DurationSeconds includes the time queued for the gate and
        // slot.
        var stopwatch = Stopwatch.StartNew();
        using var busy = _shutdown.BeginBackup();
        // Either the caller's token or shutdown stops the run; every later step uses the linked
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        var token = linked.Token;

        // The gate for this job id is entered before a slot is acquired; the using declarations
        // release them in reverse order on return.
        using var jobGate = await _concurrency.EnterJobAsync(jobId, progress, token);
        using var slot = await _concurrency.AcquireAsync(jobId, progress, token);

        // Read at its turn: the schedule may have been deleted or switched off while it waited.
        var schedule = await _db.Schedules.FirstOrDefaultAsync(s => s.JobId == jobId, token);
        if (schedule is null || !schedule.IsEnabled)
        {
            var why = schedule is null ? $"Schedule {jobId} no longer exists." : $"Schedule '{schedule.Name}' is switched off.";
            // No log row exists here, so LogId is null and no alert is sent.
            return new BackupExecutionResult(null, false, null, null, null, null, stopwatch.Elapsed, why);
        }

        var log = new ExecutionLog
        {
            JobId = jobId,
            DatabaseName = schedule.DatabaseName,
            StartedAt = MalaysiaTime.Now,
            Status = ExecutionStatus.Running,
        };
        _db.ExecutionLogs.Add(log);
        schedule.LastStatus = JobStatus.Running;
        // This save assigns log.LogId, which the tracker keys and later saves rely on.
        await _db.SaveChangesAsync(token);
        _logger.LogInformation("JobId={JobId} ('{Name}') started, log #{LogId}.", jobId, schedule.Name, log.LogId);

        try
        {
            if (schedule.JobKind == JobKind.BackupDatabase)
                await RunBackupAsync(schedule, log, dueAt, token);
            else if (schedule.JobKind == JobKind.UploadFolder)
                await RunFolderUploadAsync(schedule, log, token);
            else
                Fail(log, "This task type cannot run.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Fail(log, "Cancelled: the run was stopped before it finished.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "JobId={JobId} failed.", jobId);
            Fail(log, ex.Message);
        }
        finally
        {
            // Live progress for this LogId is dropped whatever happened, so readers fall back to
            // the row's own upload status.
            _tracker.Clear(log.LogId);
        }

        // Still Running here means every step passed; a failed weekday copy alone makes it partial.
        if (log.Status == ExecutionStatus.Running)
        {
            // Example: a good backup whose weekday copy failed ends as SuccessWithError with the
            // copy error as ErrorMessage. With no copy error, it ends as Success with ErrorMessage
            // null. Upload failures set SuccessWithError earlier, so this branch skips them.
            log.Status = log.WeekdayCopyError is null ? ExecutionStatus.Success : ExecutionStatus.SuccessWithError;
            log.ErrorMessage = log.WeekdayCopyError;
        }
        log.CompletedAt = MalaysiaTime.Now;
        log.DurationSeconds = (int)Math.Round(stopwatch.Elapsed.TotalSeconds);
        schedule.LastRunAt = log.StartedAt;
        // SuccessWithError also leaves the schedule marked Failed.
        schedule.LastStatus = log.Status == ExecutionStatus.Success ? JobStatus.Idle : JobStatus.Failed;
        schedule.LastErrorMessage = log.ErrorMessage;
        // The final state is saved even when the run was cancelled, so the row never stays Running.
        await _db.SaveChangesAsync(CancellationToken.None);

        // Alerts go out for SuccessWithError too, such as a failed upload after a good backup.
        if (log.Status != ExecutionStatus.Success)
            await SendFailureAlertAsync(schedule, log);

        stopwatch.Stop();
        // Success in the result means "not Failed", so callers treat SuccessWithError as a
        // success.
        return new BackupExecutionResult(log.LogId, log.Status != ExecutionStatus.Failed, log.BackupFilePath,
            log.BackupFileSizeBytes, log.ZipFilePath, log.ZipFileSizeBytes, stopwatch.Elapsed, log.ErrorMessage, log.Status);
    }

    /// <summary>One Skipped row with the licence's message; the schedule's last run stays as it was.</summary>
    private async Task<BackupExecutionResult> RecordSkippedAsync(int jobId, string message, CancellationToken ct)
    {
        // Read without tracking because the schedule's LastRunAt and LastStatus stay untouched
        // here.
        var schedule = await _db.Schedules.AsNoTracking().FirstOrDefaultAsync(s => s.JobId == jobId, ct);
        if (schedule is null)
            return new BackupExecutionResult(null, false, null, null, null, null, TimeSpan.Zero, $"Schedule {jobId} no longer exists.");
        var now = MalaysiaTime.Now;
        var log = new ExecutionLog
        {
            JobId = jobId,
            DatabaseName = schedule.DatabaseName,
            StartedAt = now,
            CompletedAt = now,
            Status = ExecutionStatus.Skipped,
            ErrorMessage = message,
        };
        _db.ExecutionLogs.Add(log);
        await _db.SaveChangesAsync(ct);
        _logger.LogWarning("JobId={JobId} ('{Name}') skipped: {Message}", jobId, schedule.Name, message);
        // Zero duration, since nothing ran.
        return new BackupExecutionResult(log.LogId, false, null, null, null, null, TimeSpan.Zero, message, ExecutionStatus.Skipped);
    }

    private async Task RunBackupAsync(Schedule schedule, ExecutionLog log, DateTime? dueAt, CancellationToken ct)
    {
        var server = await _servers.ResolveAsync(schedule.SqlConnectionId, ct);
        // Recorded before the connection check, so the row names the server even when it cannot be
        // reached.
        log.ServerName = server.ServerName;
        if (server.ConnectionString is null)
        {
            Fail(log, server.Error ?? "The SQL Server of this schedule cannot be reached.");
            return;
        }
        if (string.IsNullOrWhiteSpace(schedule.DatabaseName))
        {
            Fail(log, "No database is chosen for this schedule.");
            return;
        }

        // The due slot, not the start time, decides names and folders. With no dueAt (Run now),
        // the start time is used and no weekday is passed.
        var runTime = dueAt ?? log.StartedAt;
        var bakPath = BackupPathBuilder.BuildBackupFilePath(schedule, runTime, dueAt?.DayOfWeek);
        log.BackupFilePath = bakPath;
        // The path is saved before the backup starts, so the row shows which file was being
        // written even if the run stops midway.
        await _db.SaveChangesAsync(ct);

        var backup = await _runner.RunAsync(
            new BackupRequest(schedule.DatabaseName, bakPath, schedule.AppendMode, schedule.UseCompression,
                SqlCompressionMode: schedule.SqlCompressionMode, UseChecksum: schedule.VerifyBackupAfterCreation,
                ConnectionString: server.ConnectionString),
            ct,
            new BackupRetryService.DelegateProgress<int>(percent => _tracker.ReportBackup(log.LogId, percent)));
        if (!backup.Success)
        {
            Fail(log, backup.ErrorMessage ?? "The backup did not complete.");
            return;
        }
        log.BackupFileSizeBytes = backup.FileSizeBytes;

        // The weekday copy applies only to names without a timestamp. A copy failure is recorded
        // on the log, but the run carries on.
        if (!schedule.AppendTimestamp && BackupPathBuilder.KeepsWeekdayCopy(schedule, runTime))
            CopyToWeekdayFolder(schedule, log, bakPath, runTime);

        // Verifies separately only when the backup step did not already verify.
        if (schedule.VerifyBackupAfterCreation && !backup.WasVerified)
        {
            var verification = await _runner.VerifyAsync(bakPath, verifyChecksum: true, ct, server.ConnectionString);
            if (!verification.Success)
            {
                Fail(log, $"Backup verification failed: {verification.ErrorMessage}");
                return;
            }
        }

        var uploadPath = bakPath;
        if (schedule.CompressionType != CompressionType.None)
        {
            var zipPath = BackupPathBuilder.GetZipFilePath(bakPath);
            // Zip progress is measured against the .bak size; an unknown size gives a total of 0.
            var total = backup.FileSizeBytes ?? 0;
            var zip = await _compressors.Create(schedule.CompressionType).CompressAsync(bakPath, zipPath,
                new BackupRetryService.DelegateProgress<long>(done => _tracker.ReportZip(log.LogId, done, total)), ct);
            if (!zip.Success)
            {
                Fail(log, $"Zip failed: {zip.ErrorMessage}");
                return;
            }
            log.ZipFilePath = zip.ArchivePath;
            log.ZipFileSizeBytes = zip.ArchiveSizeBytes;
            uploadPath = zip.ArchivePath;
            // The .bak is removed only after a non-empty archive; a delete failure is only logged.
            if (schedule.DeleteBakAfterZip && zip.ArchiveSizeBytes > 0)
                TryDelete(bakPath);
        }

        // Without upload or a credential, the run ends here and later counts as a success.
        if (!schedule.UploadToSsp || schedule.SspCredentialId is null) return;

        string? remoteName;
        string? duplicateStrategy = null;
        // A rotation name reuses the remote name and passes "replace"; a dated name passes no
        // duplicate strategy.
        if (schedule.OverwriteWeekly)
        {
            remoteName = BackupPathBuilder.BuildRotationName(schedule, uploadPath, runTime, schedule.OverwriteRetentionDays);
            duplicateStrategy = "replace";
        }
        else
        {
            remoteName = BackupPathBuilder.BuildDatedUploadName(schedule, uploadPath, runTime);
        }

        // A single file: sentBefore is 0 and the total is the local file's size.
        var upload = await UploadAsync(schedule.SspCredentialId.Value, log, uploadPath, remoteName, duplicateStrategy, 0, new FileInfo(uploadPath).Length, ct);
        if (upload.Success)
        {
            log.SspFileId = upload.FileEntryHash;
            // While a weekday copy error stands, the uploaded local file is kept.
            if (schedule.DeleteLocalAfterUpload && log.WeekdayCopyError is null)
                TryDelete(uploadPath);
        }
        else
        {
            // A failed upload after a good backup is partial, not Failed. With a weekday copy
            // error as well, both messages are joined.
            log.Status = ExecutionStatus.SuccessWithError;
            log.FailureStage = ExecutionFailureStage.Upload;
            log.ErrorMessage = log.WeekdayCopyError is null
                ? upload.ErrorMessage
                : log.WeekdayCopyError + " Backup OK, upload failed: " + upload.ErrorMessage;
        }
    }

    private async Task RunFolderUploadAsync(Schedule schedule, ExecutionLog log, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(schedule.SourceFolderPath) || !Directory.Exists(schedule.SourceFolderPath))
        {
            Fail(log, $"The folder '{schedule.SourceFolderPath}' does not exist.");
            return;
        }
        if (schedule.SspCredentialId is null)
        {
            Fail(log, "No SSP connection is chosen for this schedule.");
            return;
        }

        // A blank pattern means every file, and subfolders are searched too.
        var pattern = string.IsNullOrWhiteSpace(schedule.FilePattern) ? "*" : schedule.FilePattern.Trim();
        var files = Directory.GetFiles(schedule.SourceFolderPath, pattern, SearchOption.AllDirectories);
        // Progress spans the whole batch. For files of 10 and 30 bytes, the total is 40, and the
        // second file reports from 10 upward.
        var total = files.Sum(f => new FileInfo(f).Length);
        long done = 0;
        var failures = new List<string>();
        foreach (var file in files)
        {
            var size = new FileInfo(file).Length;
            var upload = await UploadAsync(schedule.SspCredentialId.Value, log, file, null,
                schedule.ReplaceSameNameOnUpload ? "replace" : null, done, total, ct);
            // done advances even for a failed file, so overall progress keeps moving.
            done += size;
            if (!upload.Success)
                failures.Add($"{Path.GetFileName(file)}: {upload.ErrorMessage}");
            else if (schedule.DeleteAfterUpload)
                TryDelete(file);
        }

        if (failures.Count > 0)
        {
            // One failed file fails the whole run, and UploadStatus is forced to Failed even if
            // the last file succeeded.
            Fail(log, $"{failures.Count} of {files.Length} file(s) were not uploaded. {string.Join(" ", failures)}");
            log.FailureStage = ExecutionFailureStage.Upload;
            log.UploadStatus = UploadStatus.Failed;
        }
    }

    /// <summary>Uploads one file, keeping the row's upload fields and the live progress current.</summary>
    private async Task<SspUploadResult> UploadAsync(int credentialId, ExecutionLog log, string file,
        string? remoteName, string? duplicateStrategy, long sentBefore, long total, CancellationToken ct)
    {
        // Uploading is saved before sending so the row reads as live. UploadStartedAt keeps the
        // first file's time across a folder batch.
        log.UploadStatus = UploadStatus.Uploading;
        log.UploadStartedAt ??= MalaysiaTime.Now;
        await _db.SaveChangesAsync(ct);
        _tracker.Report(log.LogId, sentBefore, total);

        SspUploadResult result;
        try
        {
            result = await _uploads.UploadAsync(credentialId, file,
                bytesSent: new BackupRetryService.DelegateProgress<long>(sent => _tracker.Report(log.LogId, sentBefore + sent, total)),
                ct: ct, remoteFileName: remoteName, duplicateStrategy: duplicateStrategy);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Upload of {File} crashed.", file);
            result = new SspUploadResult(false, null, null, null, ex.Message);
        }

        // These fields are persisted by the next save on this context: the next file's start or
        // RunAsync's final save.
        log.UploadFinishedAt = MalaysiaTime.Now;
        // CompletionUnknown maps to Unknown rather than Failed.
        log.UploadStatus = result.Success ? UploadStatus.Success
            : result.CompletionUnknown ? UploadStatus.Unknown : UploadStatus.Failed;
        log.UploadError = result.Success ? null : result.ErrorMessage;
        return result;
    }

    private void CopyToWeekdayFolder(Schedule schedule, ExecutionLog log, string bakPath, DateTime runTime)
    {
        var copyPath = BackupPathBuilder.BuildWeekdayCopyPath(schedule, bakPath, runTime);
        try
        {
            BackupPathBuilder.EnsureDirectoryExists(copyPath);
            // overwrite: true replaces any copy already at that path.
            File.Copy(bakPath, copyPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Weekday copy to {Path} failed.", copyPath);
            // FailureStage is set, but Status is left as it is; RunAsync turns this into
            // SuccessWithError.
            log.WeekdayCopyError = $"The weekday copy to {copyPath} failed: {ex.Message}";
            log.FailureStage = ExecutionFailureStage.WeekdayCopy;
        }
    }

    private async Task SendFailureAlertAsync(Schedule schedule, ExecutionLog log)
    {
        try
        {
            var sent = await _smtp.SendFailureAlertAsync(new FailureAlert(
                log.LogId, schedule.JobId, schedule.Name, schedule.JobKind.ToString(), schedule.DatabaseName ?? "",
                log.Status.ToString(), log.FailureStage?.ToString(), log.StartedAt, log.CompletedAt, log.DurationSeconds,
                log.BackupFilePath, log.ZipFilePath, log.UploadStatus?.ToString(), log.ErrorMessage, log.UploadError,
                log.ServerName));
            _logger.LogInformation("Failure alert for log #{LogId}: {Message}", log.LogId, sent.Message);
        }
        catch (Exception ex)
        {
            // Mail problems are only logged and never change the run's result.
            _logger.LogWarning(ex, "Failure alert for log #{LogId} could not be sent.", log.LogId);
        }
    }

    private static void Fail(ExecutionLog log, string message)
    {
        // Sets only the status and message; callers stop their step right after.
        log.Status = ExecutionStatus.Failed;
        log.ErrorMessage = message;
    }

    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not delete {Path}.", path); }
    }
}
