namespace SmartScheduler.Core.Execution;

/// <summary>
/// Retention settings: count of days to keep (0 or none = disabled) and the time of the last cleanup.
/// </summary>
public record LogRetentionSettings(int? RetentionDays, DateTime? LastCleanupAt)
{
    /// <summary>
    /// Null, zero or negative days all mean cleanup is off.
    /// </summary>
    public bool AutoCleanupEnabled => RetentionDays is > 0;
}
