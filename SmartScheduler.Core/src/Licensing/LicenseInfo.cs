namespace SmartScheduler.Core.Licensing;


/// <summary>
/// License snapshot: EldeNix product activation are authoritative; the
/// Smart Cover subscription's expiry is informational and never gates
/// whether SmartScheduler X or its backups run.
/// </summary>
public record LicenseInfo(
    LicenseStatus Status,

    string? ProductName                 = null,
    bool ProductIsActivate              = false,
    string? RegisteredCompanyName       = null,
    string? RegisteredCompanyRoc        = null,
    string? ProductSerialKey            = null,
    DateTime? ProductActivationDate     = null,
    string? ProductLicenseType          = null,
    int? ProductLicenseUserCount        = null,
    bool ProductIsBlock                 = false,
    DateTime? ProductBlockFromDate      = null,
    string? ProductBlockMessage         = null,

    bool CoverIsSubscribe               = false,
    string? CoverSerialKey              = null,
    DateTime? CoverActivationDate       = null,
    DateTime? CoverExpiryDate           = null,
    int? CoverDaysToExpire              = null,
    int? CoverYearVersion               = null,

    string? ServiceProviderName         = null,
    string? ServiceProviderContactPerson= null,
    string? ServiceProviderTelephone    = null,
    string? ServiceProviderEmail        = null,
    string? ServiceProviderWebSite      = null,

    string? FoundLicenseFile            = null,
    string? ErrorMessage                = null,

    CoverState CoverState               = CoverState.None,
    DateTime? LatestCoverExpiryDate     = null,
    int? LatestCoverDaysLeft            = null
)
{
    /// <summary>
    /// Whether automatic backup/restore should run in this process.
    /// Smart Cover expiry NEVER blocks SmartScheduler or its backups—it
    /// is purely informational (<see cref="CoverNotice"/>). Only Status
    /// determines this.
    /// </summary>
    public bool IsRunAllowed => Status switch
    {
        LicenseStatus.Valid => true,
        LicenseStatus.ExpiringSoon => true,
        LicenseStatus.Expired => true,
        LicenseStatus.ReaderError => true,
        _ => false,
    };

    /// <summary>
    /// Reads CoverExpiryDate and CoverDaysToExpire, not the LatestCover* fields that CoverNotice
    /// uses, so the two texts can differ for the same snapshot. A null date or day count in an
    /// interpolated string renders as empty text, so ExpiringSoon or Expired with no
    /// CoverExpiryDate reads "expires on  —". For Valid, the Smart Cover clause appears only when
    /// CoverDaysToExpire has a value: with 12 the text is "EldeNix product licence active — Smart
    /// Cover has 12 day(s) remaining." Blocked shows the provider's ProductBlockMessage when
    /// present and otherwise a fixed default. ReaderError names SmartActivation.dll only when
    /// ErrorMessage is null. Any status not listed falls through to the generic unknown text.
    /// </summary>
    public string DisplayMessage => Status switch
    {
        LicenseStatus.Valid =>
            $"EldeNix product licence active"
            + (CoverDaysToExpire is int d ? $" — Smart Cover has {d} day(s) remaining" : "")
            + ".",
        LicenseStatus.ExpiringSoon =>
            $"Your EldeNix subscription expires on {CoverExpiryDate:yyyy-MM-dd} — "
            + $"{CoverDaysToExpire} day(s) remaining. Please renew with your service provider.",
        LicenseStatus.Expired =>
            $"Your EldeNix subscription expired on {CoverExpiryDate:yyyy-MM-dd}. "
            + $"SmartScheduler keeps running — please renew with your service provider "
            + $"to stay current.",
        LicenseStatus.NotActivated =>
            $"No EldeNix license was found on this machine. SmartScheduler is free for "
            + $"EldeNix customers — activate any EldeNix product (DynaMod, SmartBizSQL, "
            + $"TouchPOS, i-Center, etc.) to unlock it.",
        LicenseStatus.Deactivated =>
            $"EldeNix license files were found, but none of their products is active. "
            + $"Activate any EldeNix product to unlock SmartScheduler.",
        LicenseStatus.Blocked =>
            ProductBlockMessage ?? $"This installation has been blocked by your service provider.",
        LicenseStatus.ReaderError =>
            $"License reader error: {ErrorMessage ?? "could not load SmartActivation.dll"}.",
        _ => $"License status unknown.",
    };

    /// <summary>
    /// Non-intrusive Smart Cover banner—never blocks SmartScheduler/backup.
    /// </summary>
    public string? CoverNotice => CoverState switch
    {
        CoverState.ExpiringSoon =>
            (LatestCoverDaysLeft is 0)
                ? $"Your Smart Cover expires today ({LatestCoverExpiryDate:yyyy-MM-dd}). SmartScheduler keeps running. Please renew it with your service provider."
                : $"Your Smart Cover expires on {LatestCoverExpiryDate:yyyy-MM-dd} " +
                  $"({LatestCoverDaysLeft} {(LatestCoverDaysLeft == 1 ? "day" : "days")} left). " +
                  $"SmartScheduler keeps running. Please renew it with your service provider.",
        CoverState.Expired =>
            $"Your Smart Cover expired on {LatestCoverExpiryDate:yyyy-MM-dd}. " +
            $"SmartScheduler and your backups keep running. Please renew it with your service provider.",
        _ => null,
    };
}
