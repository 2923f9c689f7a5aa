using Microsoft.EntityFrameworkCore;
using SmartScheduler.Core.Data;

namespace SmartScheduler.Core.Migration;

public static partial class LegacyImportRepair
{
    /// <summary>
    /// Imported history rows that kept only their old job code are linked to the schedule that
    /// code was imported as, through MigrationMap. Returns the number of rows linked.
    /// </summary>
    private static async Task<int> LinkOrphanHistoryAsync(SchedulerDbContext db, CancellationToken ct)
    {
        var map = await db.MigrationMap.AsNoTracking()
            .ToDictionaryAsync(m => m.OldJobCode.Trim(), m => m.NewJobId, StringComparer.OrdinalIgnoreCase, ct);
        if (map.Count == 0) return 0;

        var orphans = await db.ExecutionLogs
            .Where(l => l.JobId == null && l.LegacyJobCode != null)
            .ToListAsync(ct);
        var linked = 0;
        foreach (var log in orphans)
        {
            if (!map.TryGetValue(log.LegacyJobCode!.Trim(), out var jobId)) continue;
            log.JobId = jobId;
            linked++;
        }
        if (linked > 0) await db.SaveChangesAsync(ct);
        return linked;
    }
}
