/*
 * Records for SMTP delivery settings and job-failure alerts. SmtpSettings either keeps its own
 * server fields or has them replaced by a fixed built-in sender through ForDelivery. Default
 * builds that built-in sender with no recipients. FailureAlert carries one job run's details, and
 * the two result records report the outcome of a test or a send.
 */
namespace SmartScheduler.Core.Notifications;

public record SmtpSettings(
    string Host,
    int Port,
    string Username,
    string Password,
    string FromAddress,
    string FromName,
    string Domain,
    string TargetName,
    string Recipients,
    bool UseSecure,
    bool IsEnabled,
    bool UseCustomSmtp = false)
{
    /// <summary>
    /// Unless UseCustomSmtp is true, replaces server, account, sender and security fields with
    /// built-in values while keeping Recipients and IsEnabled from this instance.
    /// </summary>
    public SmtpSettings ForDelivery()
    {
        if (!UseCustomSmtp)
        {
            return this with
            {
                Host = "smtp-mail.outlook.com",
                Port = 587,
                Username = "no-reply@notify.example",
                Password = "<SMTP_PASSWORD>",
                FromAddress = "no-reply@notify.example",
                FromName = "SmartScheduler Alert",
                Domain = "notify.example",
                TargetName = "smtp.gmail.com",
                UseSecure = true
            };
        }

        return this;
    }

    /// <summary>
    /// Creates a new instance on each access, with an empty Recipients string.
    /// </summary>
    public static SmtpSettings Default => new(
        Host: "smtp-mail.outlook.com",
        Port: 587,
        Username: "no-reply@notify.example",
        Password: "<SMTP_PASSWORD>",
        FromAddress: "no-reply@notify.example",
        FromName: "SmartScheduler Alert",
        Domain: "notify.example",
        TargetName: "smtp.gmail.com",
        Recipients: "",
        UseSecure: true,
        IsEnabled: true,
        UseCustomSmtp: false);
}

public record SmtpTestResult(bool Success, string Message);

/// <summary>
/// ServerName is optional and defaults to null when callers omit it.
/// </summary>
public record FailureAlert(
    long? LogId,
    int JobId,
    string ScheduleName,
    string JobType,
    string DatabaseName,
    string Status,
    string? FailureStage,
    DateTime StartedAt,
    DateTime? CompletedAt,
    int? DurationSeconds,
    string? BackupFilePath,
    string? ZipFilePath,
    string? UploadStatus,
    string? ErrorMessage,
    string? UploadError,
    string? ServerName = null);

public record FailureAlertSendResult(
    bool Attempted,
    bool Sent,
    string Message);
