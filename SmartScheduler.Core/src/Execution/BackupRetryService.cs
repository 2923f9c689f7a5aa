/*
 * Re-uploads a local backup file for an execution log whose upload failed or ended in an unknown
 * state. CanRetry and RetryUploadAsync apply the same two checks. First, the log's status, failure
 * stage and upload status must allow a retry. Second, a ZIP or BAK must exist whose size matches
 * the recorded size, or exceeds it for append-mode jobs. RetryUploadAsync then finds the schedule
 * and credential and saves the log as Uploading. It uploads while reporting progress to the
 * tracker, then saves the outcome with its own timeout rather than the caller's token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Execution;

/// <summary>
/// Outcome of re-uploading a local backup artifact after an unknown/failed upload outcome.
/// </summary>
public record RetryUploadResult(bool Success, string? SspFileId, string? ErrorMessage);

public class BackupRetryService
{
    private readonly SchedulerDbContext _db;
    private readonly SspUploadService _uploadService;
    private readonly UploadProgressTracker _progressTracker;
    private readonly ILogger<BackupRetryService> _logger;

    public BackupRetryService(
        SchedulerDbContext db,
        SspUploadService uploadService,
        UploadProgressTracker progressTracker,
        ILogger<BackupRetryService> logger)
    {
        _db = db;
        _uploadService = uploadService;
        _progressTracker = progressTracker;
        _logger = logger;
    }

    /// <summary>
    /// Returns true when the run's upload failed or ended in an unknown state and a complete local
    /// artifact bound to its backup metadata still exists.
    /// </summary>
    public static bool CanRetry(ExecutionLog log)
    {
        // Append-mode jobs may have grown the file since the run, so a larger file still counts as
        // complete. With a null Job this is false and the size must match exactly.
        bool allowGrown = log.Job?.AppendMode == true;
        return IsRetryableUploadFailure(log)
            && TrySelectCompleteArtifact(log, allowGrown, out _);
    }

    public async Task<RetryUploadResult> RetryUploadAsync(long executionLogId, CancellationToken ct = default)
    {
        var log = await _db.ExecutionLogs.FirstOrDefaultAsync(l => l.LogId == executionLogId, ct);
        if (log is null)
            return new RetryUploadResult(false, null, $"Execution log #{executionLogId} not found.");

        if (!IsRetryableUploadFailure(log))
        {
            return new RetryUploadResult(
                false,
                null,
                "Retry is only available for runs where the local backup completed but the SSP upload did not.");
        }

        if (log.JobId == null)
            return new RetryUploadResult(false, null, "Log row has no JobId — can't find the source schedule.");

        var schedule = await _db.Schedules.FirstOrDefaultAsync(s => s.JobId == log.JobId.Value, ct);
        if (schedule is null)
            return new RetryUploadResult(false, null, "The original schedule has been deleted — can't determine the SSP target.");

        if (schedule.SspCredentialId is null)
            return new RetryUploadResult(false, null, "The schedule no longer has an SSP connection linked.");

        // Here allowGrown comes from the schedule's AppendMode, and the ZIP is tried before the
        // BAK.
        if (!TrySelectCompleteArtifact(log, schedule.AppendMode, out var candidate))
        {
            return new RetryUploadResult(
                false,
                null,
                "No complete local ZIP or BAK remains for this run. The file is missing or its size no longer matches the completed backup record. Trigger a fresh Run now on the schedule instead.");
        }

        // Uploading is saved before the transfer starts so the in-progress retry is visible on the
        // log. Clearing UploadFinishedAt and UploadError drops stale values from the earlier
        // attempt.
        log.UploadStatus = UploadStatus.Uploading;
        log.UploadStartedAt = MalaysiaTime.Now;
        log.UploadFinishedAt = null;
        log.UploadError = null;
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Retrying upload for log #{LogId} using {File}", log.LogId, candidate);

        // Compute the same target filename used by the scheduler (so metadata stays consistent).
        string? uploadOverride = null;
        string? overwriteMode = null;
        // With OverwriteWeekly, the file is uploaded under a rotation name with the "replace"
        // duplicate strategy. Otherwise a dated name is built from the run's StartedAt and
        // overwriteMode stays null.
        if (schedule.OverwriteWeekly)
        {
            uploadOverride = BackupPathBuilder.BuildRotationName(schedule, candidate, log.StartedAt, schedule.OverwriteRetentionDays);
            overwriteMode = "replace";
        }
        else
        {
            uploadOverride = BackupPathBuilder.BuildDatedUploadName(schedule, candidate, log.StartedAt);
        }

        long candidateSize;
        // If the file can't be read for its length, progress is reported against a total of 0
        // instead of aborting the retry.
        try { candidateSize = new FileInfo(candidate).Length; }
        catch { candidateSize = 0; }
        _progressTracker.Report(log.LogId, 0, candidateSize);
        // Every bytes-sent callback goes to the tracker against the same total. The tracker entry
        // is cleared in finally whatever the outcome.
        var progress = new DelegateProgress<long>(sent => _progressTracker.Report(log.LogId, sent, candidateSize));

        SspUploadResult result;
        // Only cancellation of ct itself becomes a "cancelled" result. Any other exception is
        // logged and its message becomes the failure result, so the log still gets a final state
        // below.
        try
        {
            result = await _uploadService.UploadAsync(schedule.SspCredentialId.Value, candidate, remoteFileName: uploadOverride, bytesSent: progress, ct: ct, duplicateStrategy: overwriteMode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            result = new SspUploadResult(false, null, null, null, "Upload retry was cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Upload retry crashed for log #{LogId}.", log.LogId);
            result = new SspUploadResult(false, null, null, null, ex.Message);
        }
        finally
        {
            _progressTracker.Clear(log.LogId);
        }

        log.UploadFinishedAt = MalaysiaTime.Now;

        if (result.Success)
        {
            log.UploadStatus = UploadStatus.Success;
            // FileEntryHash from the upload result is stored as the log's remote file id and also
            // returned to the caller.
            log.SspFileId = result.FileEntryHash;
            // A weekday copy error from the original run survives a successful upload: status
            // becomes SuccessWithError and that error stays in ErrorMessage.
            log.Status = string.IsNullOrEmpty(log.WeekdayCopyError) ? ExecutionStatus.Success : ExecutionStatus.SuccessWithError;
            log.FailureStage = string.IsNullOrEmpty(log.WeekdayCopyError) ? null : ExecutionFailureStage.WeekdayCopy;
            log.ErrorMessage = log.WeekdayCopyError;
            log.UploadError = null;
            await SaveFinalRetryStateAsync();

            // The local file is kept whenever a weekday copy error exists. A failed delete is only
            // logged and the retry still reports success.
            if (schedule.DeleteLocalAfterUpload && string.IsNullOrEmpty(log.WeekdayCopyError))
            {
                try
                {
                    File.Delete(candidate);
                    _logger.LogInformation("Deleted local file after successful retry: {File}", candidate);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Retry upload succeeded but could not delete local file: {File}", candidate);
                }
            }
            return new RetryUploadResult(true, result.FileEntryHash, null);
        }

        // After either Unknown or Failed, the log still passes IsRetryableUploadFailure. Status is
        // left unchanged and FailureStage becomes Upload, so another retry stays possible while
        // the artifact remains.
        log.UploadStatus = result.CompletionUnknown ? UploadStatus.Unknown : UploadStatus.Failed;
        log.FailureStage = ExecutionFailureStage.Upload;
        log.UploadError = result.ErrorMessage;
        // Example: weekday error "Copy failed." and upload error "Timeout" produce "Copy failed.
        // Backup OK, upload failed: Timeout".
        log.ErrorMessage = string.IsNullOrEmpty(log.WeekdayCopyError)
            ? result.ErrorMessage
            : log.WeekdayCopyError + " Backup OK, upload failed: " + result.ErrorMessage;
        await SaveFinalRetryStateAsync();
        return new RetryUploadResult(false, null, result.ErrorMessage);
    }

    // Keep final retry persistence independent of a request/background CancellationToken.
    private async Task SaveFinalRetryStateAsync()
    {
        using var finalSaveCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await _db.SaveChangesAsync(finalSaveCts.Token);
    }

    private static bool IsRetryableUploadFailure(ExecutionLog log)
    {
        // Example: Status Failed, FailureStage null, UploadStatus Unknown is retryable. Any
        // FailureStage other than Upload is not, because the run failed before uploading.
        bool isRetryableStatus = log.Status is ExecutionStatus.Failed or ExecutionStatus.SuccessWithError;
        bool isRetryableStage = log.FailureStage is null or ExecutionFailureStage.Upload;
        bool isRetryableUpload = log.UploadStatus is UploadStatus.Failed or UploadStatus.Unknown;
        return isRetryableStatus && isRetryableStage && isRetryableUpload;
    }

    private static bool TrySelectCompleteArtifact(ExecutionLog log, bool allowGrown, out string candidate)
    {
        // Prefer ZIP; fall back to BAK otherwise.
        if (IsCompleteArtifact(log.ZipFilePath, log.ZipFileSizeBytes, allowGrown))
        {
            candidate = log.ZipFilePath!;
            return true;
        }
        if (IsCompleteArtifact(log.BackupFilePath, log.BackupFileSizeBytes, allowGrown))
        {
            candidate = log.BackupFilePath!;
            return true;
        }
        candidate = null!;
        return false;
    }

    private static bool IsCompleteArtifact(string? path, long? recordedSize, bool allowGrown)
    {
        // Without a path or a positive recorded size, there is no completed backup to compare
        // against. Any IO error during the check also counts as incomplete.
        if (string.IsNullOrWhiteSpace(path)
            || recordedSize is null or <= 0)
        {
            return false;
        }
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return false;
            // Example: recorded 1000 bytes and a file now at 1200 is complete only when allowGrown
            // is true. A 900-byte file is rejected in both modes.
            return allowGrown ? fi.Length >= recordedSize.Value : fi.Length == recordedSize.Value;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Adapts a callback to IProgress&lt;T&gt;, invoking it directly on the reporting thread rather
    /// than posting to a captured context as Progress&lt;T&gt; does.
    /// </summary>
    internal sealed class DelegateProgress<T> : IProgress<T>
    {
        private readonly Action<T> _action;
        public DelegateProgress(Action<T> action) => _action = action;
        public void Report(T value) => _action(value);
    }
}
