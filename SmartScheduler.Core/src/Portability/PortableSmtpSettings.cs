namespace SmartScheduler.Core.Portability;

/// <summary>
/// SMTP profile usable on another machine. Deliberately NOT sensitive:
/// the password is omitted.
/// </summary>
public class PortableSmtpSettings
{
    /// <summary>
    /// Provider defaults to "SMTP", and UseSecure and IsEnabled to true, when not set.
    /// </summary>
    public string Provider { get; set; } = "SMTP";
    public string? Host { get; set; }
    public int? Port { get; set; }
    public bool UseSecure { get; set; } = true;
    /// <summary>
    /// No password field exists here, so only Username travels.
    /// </summary>
    public string? Username { get; set; }
    public string? FromAddress { get; set; }
    public string? FromName { get; set; }
    public string? Domain { get; set; }
    public string? TargetName { get; set; }
    public string? Recipients { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool UseCustomSmtp { get; set; }
}
