using System.Collections.Concurrent;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Ssp;

/// <summary>
/// In-memory live upload progress per SchedulerLog id, kept while the upload
/// is still running. Separate slots hold upload, zip and backup progress.
/// </summary>
public class UploadProgressTracker
{
    /// <summary>
    /// Each slot is keyed by log id and holds only the latest report. An entry stays until Clear
    /// removes it, so IsLive remains true for as long as any one of the three slots still has an
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<long, UploadProgress> _liveUpload = new();
    private readonly ConcurrentDictionary<long, UploadProgress> _liveZip = new();
    private readonly ConcurrentDictionary<long, UploadProgress> _liveBackup = new();

    public record UploadProgress(long Uploaded, long Total, DateTime At, DateTime StartedAt);

    public void Report(long logId, long uploaded, long total)
    {
        // One timestamp serves both fields, so on the first report At and StartedAt are equal.
        var now = DateTime.UtcNow;
        _liveUpload.AddOrUpdate(
            logId,
            _ => new UploadProgress(uploaded, total, now, now),
            (_, previous) =>
            {
                // A zero-byte report or a drop below the previous count signals
                // a new upload — restart the rate clock so speed/ETA aren't
                // averaged against the previous upload's run time.
                var zeroStart = uploaded <= 0 || uploaded < previous.Uploaded;
                // At moves forward on every report, while StartedAt is carried over so the rate
                // averages over the whole upload.
                return new UploadProgress(uploaded, total, now, zeroStart ? now : previous.StartedAt);
            });
    }

    public UploadProgress? Get(long logId) =>
        _liveUpload.TryGetValue(logId, out var p) ? p : null;

    /// <summary>
    /// Zip compression progress per SchedulerLog id, stored as done/total.
    /// </summary>
    public void ReportZip(long logId, long done, long total)
    {
        var now = DateTime.UtcNow;
        // Each report replaces the entry and resets StartedAt, so zip entries never have elapsed
        // time for a rate.
        _liveZip[logId] = new UploadProgress(done, total, now, now);
    }

    public UploadProgress? GetZip(long logId) =>
        _liveZip.TryGetValue(logId, out var p) ? p : null;

    /// <summary>
    /// Backup progress per SchedulerLog id. Percent is stored as Uploaded
    /// (0–100); Total is fixed at 100.
    /// </summary>
    public void ReportBackup(long logId, int percent)
    {
        var now = DateTime.UtcNow;
        // The percent is stored as given, with no clamping to 0–100.
        _liveBackup[logId] = new UploadProgress(percent, 100, now, now);
    }

    public UploadProgress? GetBackup(long logId) =>
        _liveBackup.TryGetValue(logId, out var p) ? p : null;

    public bool IsLive(long logId) =>
        _liveUpload.ContainsKey(logId) || _liveZip.ContainsKey(logId) || _liveBackup.ContainsKey(logId);

    public void Clear(long logId)
    {
        _liveUpload.TryRemove(logId, out _);
        _liveZip.TryRemove(logId, out _);
        _liveBackup.TryRemove(logId, out _);
    }

    /// <summary>
    /// True when the row is uploading and live progress is available.
    /// </summary>
    public static bool HasLiveProgress(UploadProgress? progress, UploadStatus? status) =>
        status == UploadStatus.Uploading && progress is not null;

    public static string? FormatDisplayText(UploadProgress? progress, UploadStatus? status)
    {
        if (status == UploadStatus.Uploading && progress is not null)
        {
            if (progress.Total > 0)
            {
                var pct = GetPercent(progress);
                var s = $"{FormatBytes(progress.Uploaded)} / {FormatBytes(progress.Total)} ({pct:0}%)";
                var bytesPerSec = GetBytesPerSecond(progress);
                // Skips speed and ETA when the rate is still unknown (0) or the upload has
                // finished, which also avoids dividing by zero.
                if (bytesPerSec > 0 && progress.Uploaded < progress.Total)
                {
                    // For example, Total 100 MB, Uploaded 40 MB at 4 MB/s gives 60 MB / 4 = 15
                    // seconds left.
                    var remaining = TimeSpan.FromSeconds((progress.Total - progress.Uploaded) / bytesPerSec);
                    s += $" | {FormatBytes((long)bytesPerSec)}/s | {FormatRemaining(remaining)} left";
                }
                return s;
            }
            return FormatBytes(progress.Uploaded) + " uploaded";
        }
        // Outside Uploading this shows the enum name; a null status gives null.
        return status?.ToString();
    }

    /// <summary>
    /// Percent uploaded 0–100 for the SSP upload progress bar; 0 when Total is 0 (unknown).
    /// </summary>
    public static double GetPercent(UploadProgress? progress)
    {
        if (progress is null || progress.Total <= 0)
            return 0;
        // Clamped because a report may carry Uploaded greater than Total.
        return Math.Clamp(100.0 * progress.Uploaded / progress.Total, 0.0, 100.0);
    }

    // Below 2 seconds of data the average rate is unreliable, so no rate is
    // reported until it has settled.
    private static double GetBytesPerSecond(UploadProgress progress)
    {
        var elapsed = (DateTime.UtcNow - progress.StartedAt).TotalSeconds;
        if (elapsed < 2 || progress.Uploaded <= 0) return 0;
        return progress.Uploaded / elapsed;
    }

    private static string FormatRemaining(TimeSpan remaining)
    {
        if (remaining.TotalSeconds < 60)
            return $"~{Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds))} sec";
        if (remaining.TotalMinutes < 60)
            return $"~{(int)Math.Ceiling(remaining.TotalMinutes)} min";
        // Hours are truncated and minutes are not rounded: 90.5 min displays as "~1 hr 30 min".
        var hours = (int)remaining.TotalHours;
        return remaining.Minutes == 0
            ? $"~{hours} hr"
            : $"~{hours} hr {remaining.Minutes} min";
    }

    public static string? FormatZipDisplayText(UploadProgress? zip, long? zipSizeBytes)
    {
        // A known final size takes precedence over any live progress.
        if (zipSizeBytes.HasValue)
            return FormatBytes(zipSizeBytes.Value);
        if (zip is null)
            return "—";
        if (zip.Total > 0)
        {
            var pct = (int)Math.Round(100.0 * zip.Uploaded / zip.Total);
            return $"Zipping… {pct}%";
        }
        return "Zipping…";
    }

    public static string? FormatBackupDisplayText(UploadProgress? backup, long? backupSizeBytes)
    {
        if (backupSizeBytes.HasValue)
            return FormatBytes(backupSizeBytes.Value);
        if (backup is null)
            return "—";
        // Before the first percent lands, show a plain "Backing up…".
        return backup.Uploaded <= 0 ? "Backing up…" : $"Backing up… {backup.Uploaded}%";
    }

    private static string FormatBytes(long bytes)
    {
        // Uses 1024-based units with one decimal, so 1536 displays as "1.5 KB".
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
        if (bytes >= 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.0} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes} B";
    }
}
