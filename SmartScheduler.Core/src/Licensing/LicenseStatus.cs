namespace SmartScheduler.Core.Licensing;

/// <summary>
/// Result of a licence check, held in memory only. <see cref="LicenseInfo.IsRunAllowed"/> is true
/// for Valid, ExpiringSoon, Expired and ReaderError.
/// </summary>
public enum LicenseStatus
{
    /// <summary>Not checked yet.</summary>
    Unknown,
    Valid,
    ExpiringSoon,
    Expired,
    /// <summary>No licence file was found.</summary>
    NotActivated,
    /// <summary>Licence files were found, but none of their products is active.</summary>
    Deactivated,
    Blocked,
    /// <summary>The licence reader failed; the licence files are present.</summary>
    ReaderError,
}
