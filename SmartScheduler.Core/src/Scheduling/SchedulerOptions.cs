namespace SmartScheduler.Core.Scheduling;

/// <summary>
/// Configuration for the hosted Quartz scheduler. Bind from configuration under
/// the "Scheduler" section (e.g. appsettings.json) so deployment can tune the
/// reload interval without a rebuild.
/// </summary>
public class SchedulerOptions
{
    /// <summary>
    /// This is the section to bind. When it or SyncInterval is absent, the five-minute default
    /// applies between syncs.
    /// </summary>
    public const string SectionName = "Scheduler";

    /// <summary>
    /// How often the host re-reads the Schedules table to pick up changes made in
    /// the UI (new/edited/disabled schedules take effect within roughly this interval).
    /// </summary>
    public TimeSpan SyncInterval { get; set; } = TimeSpan.FromMinutes(5);
}
