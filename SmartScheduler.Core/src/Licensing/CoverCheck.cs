namespace SmartScheduler.Core.Licensing;

/// <summary>The Smart Cover notice rule.</summary>
public static class CoverCheck
{
    /// <summary>
    /// Takes the latest of the given cover expiries. Expired once that day has passed;
    /// ExpiringSoon from <paramref name="warningDays"/> days before it up to the day itself
    /// (0 days left = expires today); otherwise None. No expiry: None with no date.
    /// </summary>
    public static (CoverState State, DateTime? Expiry, int? Days) Evaluate(
        IEnumerable<DateTime?> expiries, DateTime today, int warningDays)
    {
        var latest = expiries.Max();
        if (latest is not { } expiry)
            return (CoverState.None, null, null);

        var days = (expiry.Date - today.Date).Days;
        var state = days < 0 ? CoverState.Expired
                  : days <= warningDays ? CoverState.ExpiringSoon
                  : CoverState.None;
        return (state, expiry, days);
    }
}
