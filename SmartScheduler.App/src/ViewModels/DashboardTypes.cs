/*
 * Defines the display types for a dashboard. The records carry precomputed bar heights, labels and
 * summaries for trend and metric charts, range choices counted in days, and donut segments that
 * hold a WPF Geometry. DashboardScheduleHealth holds a per-job snapshot whose values are set once
 * through init and turns it into display strings. Missing dates, durations, sizes, failure stages
 * and errors show as a dash, and the enabled flag together with the last status picks a state
 * label and its paired color.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.App.ViewModels;

public sealed record DashboardTrendPoint(
    string DayLabel,
    double SuccessHeight,
    double PartialHeight,
    double FailedHeight,
    string Summary);

public sealed record DashboardMetricPoint(
    string DayLabel,
    string ValueLabel,
    double Height,
    string Summary);

public sealed record DashboardRangeOption(string Label, int Days);

public sealed record DashboardDonutSegment(
    string Label,
    int Count,
    string Color,
    Geometry Geometry,
    string Summary);

public sealed class DashboardScheduleHealth
{
    public int JobId { get; init; }
    public required string Name { get; init; }
    public bool IsEnabled { get; init; }
    public JobStatus? LastStatus { get; init; }
    public DateTime? LastRunAt { get; init; }
    public DateTime? LastSuccessAt { get; init; }
    public DateTime? EstimatedNextRunAt { get; init; }
    public int ConsecutiveIssues { get; init; }
    /// <summary>
    /// This does not check IsEnabled, so a disabled job still counts as needing attention when it
    /// has issues, even though StateText shows it as "Disabled".
    /// </summary>
    public bool NeedsAttention => ConsecutiveIssues > 0 || LastStatus == JobStatus.Failed;
    public double? AverageDurationSeconds { get; init; }
    public long? LatestSizeBytes { get; init; }
    public ExecutionFailureStage? LatestFailureStage { get; init; }
    public string? LatestError { get; init; }
    /// <summary>
    /// HasLog and LatestLogId are both derived from LatestLog, so they always agree with it.
    /// </summary>
    public bool HasLog => LatestLog != null;
    public long? LatestLogId => LatestLog?.LogId;
    public ExecutionLog? LatestLog { get; init; }
    public required IReadOnlyList<ExecutionLog> RecentLogs { get; init; }

    /// <summary>
    /// The disabled check comes first and overrides any status. A null status, or any status other
    /// than the three listed, reads as "Never run".
    /// </summary>
    public string StateText =>
        !IsEnabled ? "Disabled" :
        LastStatus switch
        {
            JobStatus.Running => "Running",
            JobStatus.Failed => "Attention",
            JobStatus.Idle => "Healthy",
            _ => "Never run"
        };

    /// <summary>
    /// This follows the same branch order as StateText, so each label gets its matching color
    /// string.
    /// </summary>
    public string StateColor =>
        !IsEnabled ? "#7A7E89" :
        LastStatus switch
        {
            JobStatus.Running => "#1E66D0",
            JobStatus.Failed => "#C0392B",
            JobStatus.Idle => "#2D9B5E",
            _ => "#7A7E89"
        };

    public string LastRunText => LastRunAt?.ToString("yyyy-MM-dd HH:mm") ?? "—";
    public string LastSuccessText => LastSuccessAt?.ToString("yyyy-MM-dd HH:mm") ?? "—";
    public string EstimatedNextRunText => EstimatedNextRunAt?.ToString("yyyy-MM-dd HH:mm") ?? "—";

    public string AverageDurationText =>
        AverageDurationSeconds == null ? "—" : FormatMetricDuration(AverageDurationSeconds.Value);

    public string LatestSizeText =>
        LatestSizeBytes == null ? "—" : FormatMetricBytes(LatestSizeBytes.Value);

    public string FailureStageText => LatestFailureStage?.ToString() ?? "—";
    public string LatestErrorText => string.IsNullOrWhiteSpace(LatestError) ? "—" : LatestError;

    /// <summary>
    /// For example, 42.5 gives "42.5s" and 3725 gives "01:02:05".
    /// </summary>
    private static string FormatMetricDuration(double seconds)
    {
        if (seconds < 60)
        {
            return $"{seconds:0.#}s";
        }

        var duration = TimeSpan.FromSeconds(seconds);
        // Casting TotalHours to int keeps hours past a day, so 90000 seconds gives "25:00:00".
        // Minutes and seconds come from the TimeSpan components.
        return $"{(int)duration.TotalHours:00}:{duration:mm\\:ss}";
    }

    private static string FormatMetricBytes(long bytes)
    {
        // Uses 1024-based units, with the arms checked largest first. For example, 1_572_864 bytes
        // gives "1.5 MB" and 1023 bytes gives "1023 B".
        return bytes switch
        {
            >= 1_073_741_824L => $"{bytes / 1_073_741_824d:0.##} GB",
            >= 1_048_576L => $"{bytes / 1_048_576d:0.#} MB",
            >= 1024L => $"{bytes / 1024d:0.#} KB",
            _ => $"{bytes} B"
        };
    }
}
