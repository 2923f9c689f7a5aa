using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Execution;

/// <summary>
/// Log retention policy. Reads/writes the
/// retention-policy keys in the <c>AppSettings</c> table and performs bulk
/// deletes against <see cref="ExecutionLog"/>.
/// </summary>
/// <remarks>
/// Always uses <see cref="MalaysiaTime.Now"/> for the cutoff so the
/// retention semantics match the operator's wall-clock view of "30 days ago"
/// rather than UTC midnight.
/// </remarks>
public class LogRetentionService
{
    public const string KeyRetentionDays  = "Log.RetentionDays";
    public const string KeyLastCleanupAt  = "Log.LastCleanupAt";

    private readonly SchedulerDbContext _db;
    private readonly ILogger<LogRetentionService> _logger;

    public LogRetentionService(
        SchedulerDbContext db,
        ILogger<LogRetentionService> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<LogRetentionSettings> LoadAsync(CancellationToken ct = default)
    {
        var rows = await _db.AppSettings
            .AsNoTracking()
            .Where(s => s.SettingKey == KeyRetentionDays
                     || s.SettingKey == KeyLastCleanupAt)
            .ToListAsync(ct);

        int?      days          = null;
        DateTime? lastCleanupAt = null;

        var daysRow = rows.FirstOrDefault(r => r.SettingKey == KeyRetentionDays);
        // Non-numeric, zero or negative values leave days null.
        if (daysRow is not null
            && int.TryParse(daysRow.SettingValue, out var parsedDays)
            && parsedDays > 0)
        {
            days = parsedDays;
        }

        var lastRow = rows.FirstOrDefault(r => r.SettingKey == KeyLastCleanupAt);
        if (lastRow is not null
            && DateTime.TryParse(lastRow.SettingValue, out var parsedLast))
        {
            // We store ISO 8601 / round-trip 'O' format, which
            // DateTime.TryParse reads back.
            lastCleanupAt = parsedLast;
        }

        return new LogRetentionSettings(days, lastCleanupAt);
    }

    public async Task SaveRetentionDaysAsync(int? days, CancellationToken ct = default)
    {
        var existing = await _db.AppSettings
            .FirstOrDefaultAsync(s => s.SettingKey == KeyRetentionDays, ct);

        // Null or non-positive days delete the row instead of storing the value, so LoadAsync
        // later finds the key missing.
        if (days is null or <= 0)
        {
            if (existing is not null)
                _db.AppSettings.Remove(existing);
        }
        else if (existing is null)
        {
            _db.AppSettings.Add(new AppSetting
            {
                SettingKey   = KeyRetentionDays,
                SettingValue = days.Value.ToString(),
                Description  = "Auto-delete ExecutionLog rows older than this many days. Null/missing = keep forever.",
                UpdatedAt    = MalaysiaTime.Now,
                UpdatedBy    = Environment.UserName,
            });
        }
        else
        {
            existing.SettingValue = days.Value.ToString();
            existing.UpdatedAt    = MalaysiaTime.Now;
            existing.UpdatedBy    = Environment.UserName;
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task<int> RunCleanupNowAsync(CancellationToken ct = default)
    {
        var settings = await LoadAsync(ct);
        // The null-forgiving read of RetentionDays below relies on this check.
        if (!settings.AutoCleanupEnabled)
            return 0;

        // Cutoff is computed against MalaysiaTime.Now because ExecutionLog.StartedAt
        // is stored in MYT — comparing against UTC would delete rows up to
        // eight hours earlier than the admin expects.
        var cutoff = MalaysiaTime.Now.AddDays(-settings.RetentionDays!.Value);

        // ExecuteDeleteAsync issues one set-based delete in the database, bypassing the change
        // tracker, so no SaveChanges is needed for it. Rows still running or uploading are kept
        // whatever their age. With 30 days and a current time of 10 March 14:00, the cutoff is 8
        // February 14:00, and only rows started strictly before it go.
        var deleted = await _db.ExecutionLogs
            .Where(l => l.StartedAt < cutoff
                     && l.Status      != ExecutionStatus.Running
                     && l.UploadStatus != UploadStatus.Uploading)
            .ExecuteDeleteAsync(ct);

        // The timestamp is written only after the delete returns, so a delete that throws leaves
        // the old value and the next RunIfDueAsync call tries again.
        await UpsertLastCleanupAsync(MalaysiaTime.Now, ct);

        _logger.LogInformation(
            "Log retention cleanup: deleted {Deleted} rows older than {Days} days.",
            deleted, settings.RetentionDays);

        return deleted;
    }

    /// <summary>
    /// Triggers a cleanup pass only when the persisted settings are enabled AND
    /// at least 24 hours have elapsed since the previous run. Safe to call
    /// on every host startup.
    /// </summary>
    public async Task<int> RunIfDueAsync(CancellationToken ct = default)
    {
        var settings = await LoadAsync(ct);
        if (!settings.AutoCleanupEnabled)
            return 0;

        // A missing or unparsable timestamp counts as never run, so cleanup starts at once. A run
        // at 09:00 followed by a call at 08:59 the next day is 23h59m later and is skipped.
        if (settings.LastCleanupAt is { } last
            && MalaysiaTime.Now - last < TimeSpan.FromHours(24))
        {
            return 0;
        }

        return await RunCleanupNowAsync(ct);
    }

    /// <summary>
    /// Stores the value in round-trip "o" format, which LoadAsync parses back.
    /// </summary>
    private async Task UpsertLastCleanupAsync(DateTime cleanedAt, CancellationToken ct)
    {
        var existing = await _db.AppSettings
            .FirstOrDefaultAsync(s => s.SettingKey == KeyLastCleanupAt, ct);

        if (existing is null)
        {
            _db.AppSettings.Add(new AppSetting
            {
                SettingKey   = KeyLastCleanupAt,
                SettingValue = cleanedAt.ToString("o"),
                Description  = "Timestamp of the last successful LogRetentionService cleanup (UTC ISO 8601).",
                UpdatedAt    = MalaysiaTime.Now,
                UpdatedBy    = Environment.UserName,
            });
        }
        else
        {
            existing.SettingValue = cleanedAt.ToString("o");
            existing.UpdatedAt    = MalaysiaTime.Now;
            existing.UpdatedBy    = Environment.UserName;
        }

        await _db.SaveChangesAsync(ct);
    }
}
