namespace SmartScheduler.Core.Data.Entities;

public class SspCredential
{
    public int CredentialId { get; set; }
    public required string Name { get; set; }
    public required string SspBaseUrl { get; set; }
    public required string LoginEmail { get; set; }
    public string? TokenName { get; set; }
    public string? AccessTokenProtected { get; set; }  // DPAPI-encrypted token
    /// <summary>
    /// Nullable: a credential without an issued token leaves the token fields null.
    /// </summary>
    public int? AccessTokenId { get; set; }
    public DateTime? TokenIssuedAt { get; set; }
    public DateTime? LastTestedAt { get; set; }
    /// <summary>
    /// Null means never tested, distinct from false for a failed test.
    /// </summary>
    public bool? LastTestSuccess { get; set; }
    public string? LastErrorMessage { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// New credentials start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }

    /// <summary>When true a daily token-expiry reminder email is sent once per day while the token is expired.</summary>
    public bool NotifyExpiryDaily { get; set; } = false;

    /// <summary>UTC timestamp of the most recent daily expiry reminder this credential has triggered. Null if never.</summary>
    public DateTime? LastExpiryAlertAt { get; set; }

    /// <summary>Latest local calendar day a daily expiry reminder was recorded for.</summary>
    public DateTime? LastExpiryAlertForDate { get; set; }

    /// <summary>UTC timestamp of the last storage-usage warning email sent for this credential. Null if no warning has been sent yet (first breach alerts immediately; repeats are gated by the 18-hour window).</summary>
    public DateTime? LastUsageAlertAt { get; set; }

    /// <summary>
    /// Schedules whose SspCredentialId points here; the inverse of Schedule.SspCredential, starting
    /// empty rather than null.
    /// </summary>
    public ICollection<Schedule> Schedules { get; set; } = new List<Schedule>();
}
