namespace SmartScheduler.App.Services;

/// <summary>
/// The filters a History export was made with, as the labels printed on the report
/// (filled from ExportHistoryDialog's selection).
/// </summary>
public sealed record HistoryReportContext(string StatusLabel, string ScheduleLabel, string DateRangeLabel);
