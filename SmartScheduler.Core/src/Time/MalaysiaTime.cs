namespace SmartScheduler.Core.Time;

/// <summary>
/// Malaysia wall-clock time (UTC+8, no daylight saving): the clock of every stored time.
/// </summary>
public static class MalaysiaTime
{
    public static readonly TimeSpan Offset = TimeSpan.FromHours(8);

    public static DateTime Now => FromUtc(DateTime.UtcNow);

    public static DateTime Today => Now.Date;

    public static DateTime FromUtc(DateTime utc)
        => DateTime.SpecifyKind(utc.Add(Offset), DateTimeKind.Unspecified);
}
