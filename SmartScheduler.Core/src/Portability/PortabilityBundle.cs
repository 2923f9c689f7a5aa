using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Portability;

/// <summary>
/// Portable format for exporting schedules from one machine and importing them
/// on another.
/// </summary>
public class PortabilityBundle
{
    /// <summary>The bundle's own format version.</summary>
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// This is set in Malaysia time when the object is created. A bundle read back with this field
    /// present gets its stored value instead.
    /// </summary>
    public DateTime ExportedAt { get; set; } = MalaysiaTime.Now;
    public string? ExportedBy { get; set; }
    public string? SourceMachine { get; set; }
    public string? SmartSchedulerVersion { get; set; }

    /// <summary>
    /// Optional mail-server setup bundled with the export.
    /// </summary>
    public PortableSmtpSettings? SmtpSettings { get; set; }

    /// <summary>
    /// The list starts empty, so an export without schedules carries an empty list.
    /// </summary>
    public List<PortableSchedule> Schedules { get; set; } = new();
}
