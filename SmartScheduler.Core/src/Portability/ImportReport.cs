namespace SmartScheduler.Core.Portability;

/// <summary>Result of an import.</summary>
public record ImportReport(
    int SchedulesImported,
    int SchedulesSkipped,
    int SchedulesOverwritten,
    int SchedulesAddedAsNew,
    bool SmtpApplied,
    int SspCredentialsMissing,
    IReadOnlyList<string> Warnings);
