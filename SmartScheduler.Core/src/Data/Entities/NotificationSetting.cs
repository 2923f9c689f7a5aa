namespace SmartScheduler.Core.Data.Entities;

public class NotificationSetting
{
    public int SettingId { get; set; }

    /// <summary>Mailgun | SendGrid | Brevo | Smtp</summary>
    public required string Provider { get; set; }

    /// <summary>
    /// Enabled by default, so a newly added provider row is on until switched off.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// SMTP only: whether <see cref="UseSecure"/> (SSL/TLS) is honored or
    /// overridden to unencrypted.  False (the default) auto-selects SSL/TLS by
    /// port.  API providers ignore this entirely (they have no socket to encrypt).
    /// </summary>
    public bool UseCustomSmtp { get; set; }

    /// <summary>SMTP server hostname or IP.  Null for API providers.</summary>
    public string? Host { get; set; }

    /// <summary>SMTP port.  Null for API providers (cloud HTTPS).</summary>
    public int? Port { get; set; }

    /// <summary>SMTP auth username.  Null for API providers.</summary>
    public string? Username { get; set; }

    /// <summary>DPAPI-encrypted SMTP password or API key.  Never stored in plaintext.</summary>
    public string? PasswordEncrypted { get; set; }

    /// <summary>Envelope or display From address.  Null falls back to the top-level OpsAlert email.</summary>
    public string? FromAddress { get; set; }

    /// <summary>Optional display name for the From header.</summary>
    public string? FromName { get; set; }

    /// <summary>Sending domain (Mailgun).  Null for other providers.</summary>
    public string? Domain { get; set; }

    /// <summary>Sender Identity name (SendGrid).  Null for other providers.</summary>
    public string? TargetName { get; set; }

    /// <summary>
    /// Comma-separated recipient list for this provider.
    /// When null, falls back to the top-level OpsAlert Recipients.
    /// </summary>
    public string? Recipients { get; set; }

    /// <summary>When SMTP only: use an implicit SSL/TLS connection (port 465).</summary>
    public bool UseSecure { get; set; } = true;

    /// <summary>
    /// Last connection test; LastTestSuccess stays null until a test has run, distinct from false
    /// for a failed one.
    /// </summary>
    public DateTime? LastTestedAt { get; set; }
    public bool? LastTestSuccess { get; set; }
    public string? LastErrorMessage { get; set; }

    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// UpdatedAt and UpdatedBy are nullable, so a row never edited since creation can keep both
    /// null.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
