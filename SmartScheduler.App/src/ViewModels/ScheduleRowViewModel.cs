using CommunityToolkit.Mvvm.ComponentModel;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using System.Linq;

namespace SmartScheduler.App.ViewModels;

/// <summary>
/// <see cref="Schedule"/> + the UI state the list needs (selection checkbox). The display columns are worked out once, when the row is built.
/// </summary>
public partial class ScheduleRowViewModel(Schedule schedule, string defaultServerName = "") : ObservableObject
{
    /// <summary>
    /// The display columns below are computed once from the constructor arguments, so later changes
    /// to Schedule do not reach them; rebuild the row to refresh them.
    /// </summary>
    public Schedule Schedule { get; } = schedule;

    /// <summary>Database-backup schedules show their connection's server name, or the connection id, or else the default server passed at construction; everything else shows nothing.</summary>
    public string ServerDisplay { get; } =
        schedule.JobKind == JobKind.BackupDatabase
            ? schedule.SqlConnection?.ServerName ?? (schedule.SqlConnectionId.HasValue ? $"#{schedule.SqlConnectionId}" : defaultServerName)
            : "";

    /// <summary>The days the schedule fires on, as described by <see cref="DescribeDays"/>.</summary>
    public string DaysDisplay { get; } = DescribeDays(schedule);

    /// <summary>Human-readable <see cref="Schedule.ScheduleType"/> (<c>"Fixed time"</c> / <c>"Every N hours"</c>, else the enum's own <c>ToString</c>).</summary>
    public string ScheduleTypeDisplay { get; } = DescribeScheduleType(schedule.ScheduleType);

    /// <summary>Weekly schedules show their day list, or <c>"No days"</c> when none is set. Daily schedules show <c>"Every day"</c>; a daily
    /// database-backup schedule that organizes copies by day and has copy days configured appends them, e.g. <c>"Every day (copies: Mon, Tue, Thu)"</c>.</summary>
    public static string DescribeDays(Schedule s)
    {
        // The None check keeps DescribeDayList from ever producing an empty string for a weekly
        // schedule.
        if (!s.IsDaily) return s.DaysOfWeek == DaysOfWeekFlags.None ? "No days" : DescribeDayList(s.DaysOfWeek);
        // All three conditions must hold for the copies suffix; otherwise copy days are hidden and
        // the row shows just "Every day".
        return s.JobKind == JobKind.BackupDatabase && s.OrganizeByDay && s.DailyCopyDays != DaysOfWeekFlags.None
            ? $"Every day (copies: {DescribeDayList(s.DailyCopyDays)})"
            : "Every day";
    }

    /// <summary>Public so other views can render a schedule's type with the same shorthand as each row's <see cref="ScheduleTypeDisplay"/>, without
    /// duplicating the switch there.</summary>
    public static string DescribeScheduleType(ScheduleType type) => type switch
    {
        ScheduleType.FixedTime => "Fixed time",
        ScheduleType.EveryNHours => "Every N hours",
        _ => type.ToString(),
    };

    private static readonly DaysOfWeekFlags[] WeekOrder =
        [DaysOfWeekFlags.Sun, DaysOfWeekFlags.Mon, DaysOfWeekFlags.Tue, DaysOfWeekFlags.Wed, DaysOfWeekFlags.Thu, DaysOfWeekFlags.Fri, DaysOfWeekFlags.Sat];

    /// <summary>The whole week (All) and the weekdays (Weekdays) collapse to shorthand; anything else is the day list joined with <c>", "</c> in <see cref="WeekOrder"/> order.</summary>
    private static string DescribeDayList(DaysOfWeekFlags days)
    {
        // Masking with All ignores bits above the low seven, so extra high bits still match these
        // shorthands.
        if ((days & DaysOfWeekFlags.All) == DaysOfWeekFlags.All) return "Mon to Sun";
        if ((days & DaysOfWeekFlags.All) == DaysOfWeekFlags.Weekdays) return "Mon to Fri";
        // The output follows WeekOrder (Sunday first), not the numeric flag order.
        return string.Join(", ", WeekOrder.Where(d => (days & d) != 0).Select(d => d.ToString()));
    }

    /// <summary>
    /// The toolkit generates IsSelected with change notification for the checkbox; this is the
    /// row's only mutable state.
    /// </summary>
    [ObservableProperty] private bool isSelected;
}
