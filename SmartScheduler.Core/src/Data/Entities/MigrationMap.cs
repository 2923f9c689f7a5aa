namespace SmartScheduler.Core.Data.Entities;

/// <summary>
/// Bridges the old SS_JOB_CODE text keys to the new integer JobId so historical
/// logs (which keep the legacy code) can be linked back to migrated jobs.
/// </summary>
public class MigrationMap
{
    /// <summary>
    /// Required: a map row without the legacy code could not link any historical log to NewJobId.
    /// </summary>
    public required string OldJobCode { get; set; }
    public int NewJobId { get; set; }
    public string? OldDatabaseName { get; set; }
    public DateTime MigratedAt { get; set; }
    public string? Notes { get; set; }

    public Schedule? NewJob { get; set; }
}
