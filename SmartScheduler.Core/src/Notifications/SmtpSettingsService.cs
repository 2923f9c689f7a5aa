using System.Net;
using System.Net.Mail;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Notifications;

/// <summary>
/// Loads/saves the single SMTP notification row in
/// <c>NotificationSettings</c> (Provider="SMTP") and exposes a
/// <see cref="TestAsync"/> helper that sends a real probe email so
/// the operator can validate the credentials from the UI before
/// any backup job needs the same pipe.
///
/// <para>
/// The password is stored with the same DPAPI <c>v1|...</c> format
/// as SSP and SQL connection secrets, so disk theft or a copied
/// SQLite file can't expose the plaintext SMTP credentials. The
/// plaintext is only returned to the caller after
/// <see cref="DataProtection.Unprotect"/> decrypts it, and never
/// logged.
/// </para>
/// </summary>
public class SmtpSettingsService
{
    /// <summary>
    /// Every query matches on this provider value, so the table holds at most one SMTP row that is
    /// read and updated in place.
    /// </summary>
    public const string SmtpProvider = "SMTP";

    private readonly SchedulerDbContext _db;
    private readonly ILogger<SmtpSettingsService> _logger;

    public SmtpSettingsService(SchedulerDbContext db, ILogger<SmtpSettingsService> logger)
    {
        _db     = db;
        _logger = logger;
    }

    /// <summary>
    /// Returns the persisted settings row, or <c>(Settings: null)</c>
    /// when no row has been saved yet so the UI can show a
    /// "not configured" empty-state instead of a generic error.
    ///
    /// <para>
    /// Failure modes:
    /// <list type="bullet">
    /// <item>Cannot reach the local scheduler database (missing directory,
    /// locked, corrupt): <c>Error</c> carries a short, user-friendly
    /// summary the UI paints as an inline red message — never a popup.</item>
    /// <item>The NotificationSetting table missing the expected columns (very
    /// old DB that pre-dates a column addition): same — surface
    /// a clear message, leave defaults showing.</item>
    /// </list>
    /// </para>
    /// </summary>
    public async Task<LoadResult> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            // The read is untracked, so nothing returned here gets written back by a later
            // SaveChangesAsync on the same context.
            var entity = await _db.NotificationSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(n => n.Provider == SmtpProvider, ct);

            if (entity is null)
            {
                return new LoadResult(Settings: null, Error: null);
            }

            // A ciphertext that fails to decrypt produces an empty password, not an error. Saving
            // those settings back unchanged then clears the stored ciphertext, because SaveAsync
            // treats an empty password as "clear".
            string pwPlain = "";
            if (!string.IsNullOrEmpty(entity.PasswordEncrypted)
                && DataProtection.TryUnprotect(entity.PasswordEncrypted, out var pw))
            {
                pwPlain = pw;
            }

            // Null columns fall back to defaults the form can show, such as port 587 and the
            // sender name "SmartScheduler".
            return new LoadResult(
                Settings: new SmtpSettings(
                    Host:        entity.Host ?? "",
                    Port:        entity.Port ?? 587,
                    Username:    entity.Username ?? "",
                    Password:    pwPlain,
                    FromAddress: entity.FromAddress ?? "",
                    FromName:    entity.FromName ?? "SmartScheduler",
                    Domain:      entity.Domain ?? "",
                    TargetName:  entity.TargetName ?? "",
                    Recipients:  entity.Recipients ?? "",
                    UseSecure:   entity.UseSecure,
                    IsEnabled:   entity.IsEnabled,
                    UseCustomSmtp: entity.UseCustomSmtp),
                Error: null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not load SMTP settings — DB or table may be missing.");
            // First line of the exception message is usually the
            // most useful one for "the SMTP tab won't load" — keep
            // it short so the inline error box stays one-liner.
            var first = (ex.Message ?? "").Split('\n').FirstOrDefault()?.Trim()
                        ?? ex.GetType().Name;
            // Error is non-null even when the exception message is empty. Callers that test "Error
            // is not null" still treat that case as a failure.
            return new LoadResult(Settings: null, Error: first);
        }
    }

    /// <summary>
    /// Persists the supplied settings to <c>NotificationSettings</c>. The
    /// password is DPAPI-protected before the entity is touched so
    /// the SQLite file never holds the plaintext. An empty Password
    /// clears the stored ciphertext.
    /// </summary>
    public async Task SaveAsync(SmtpSettings settings, CancellationToken ct = default)
    {
        NotificationSetting? entity;
        // Only the lookup is wrapped. An exception from SaveChangesAsync further down reaches the
        // caller unchanged.
        try
        {
            entity = await _db.NotificationSettings
                .FirstOrDefaultAsync(n => n.Provider == SmtpProvider, ct);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Cannot save SMTP settings because the local scheduler database is unavailable. "
                + "Restart SmartScheduler to retry its automatic database repair.",
                ex);
        }

        // CreatedAt is set only when the row is inserted. Later saves touch only the Updated*
        // columns.
        if (entity is null)
        {
            entity = new NotificationSetting
            {
                Provider  = SmtpProvider,
                CreatedAt = MalaysiaTime.Now,
            };
            _db.NotificationSettings.Add(entity);
        }

        entity.Host          = settings.Host;
        entity.Port          = settings.Port;
        entity.Username      = settings.Username;
        // An empty password stores null, which clears the saved secret. The plaintext is never
        // assigned to the entity.
        entity.PasswordEncrypted = string.IsNullOrEmpty(settings.Password)
            ? null
            : DataProtection.Protect(settings.Password);
        entity.FromAddress   = settings.FromAddress;
        entity.FromName      = settings.FromName;
        // Blank values are stored as null. LoadAsync maps them back to "", and the send paths then
        // use the two-argument NetworkCredential.
        entity.Domain        = string.IsNullOrWhiteSpace(settings.Domain) ? null : settings.Domain;
        // Blank values are stored as null so the client's default
        // target name applies at send time.
        entity.TargetName    = string.IsNullOrWhiteSpace(settings.TargetName) ? null : settings.TargetName;
        // The recipients text is stored exactly as typed. It is parsed only at send time, by
        // ParseRecipients.
        entity.Recipients    = settings.Recipients;
        entity.UseSecure     = settings.UseSecure;
        entity.IsEnabled     = settings.IsEnabled;
        entity.UseCustomSmtp = settings.UseCustomSmtp;
        entity.UpdatedAt     = MalaysiaTime.Now;
        // This records the OS account the process runs under, not an application user.
        entity.UpdatedBy     = Environment.UserName;

        await _db.SaveChangesAsync(ct);
        // Only the host and sender are logged, never the username or password.
        _logger.LogInformation(
            "SMTP notification settings saved (Host={Host}, From={From}).",
            settings.Host, settings.FromAddress);
    }

    /// <summary>
    /// Sends a probe email to the saved recipients list with the
    /// supplied credentials. Used by the "Send test email" button
    /// on the Notifications page so the operator sees an inline
    /// ✓ / ✗ result without having to run a real backup with
    /// notifications enabled.
    ///
    /// <para>
    /// After each attempt the row's LastTestedAt + LastTestSuccess are
    /// updated so the page can render an "Last tested 2026‑…"
    /// hint underneath the form. Persisted only if the row
    /// already exists — ad-hoc tests against unsaved credentials
    /// still report their result without polluting the table.
    /// </para>
    /// </summary>
    public async Task<SmtpTestResult> TestAsync(SmtpSettings requested, CancellationToken ct = default)
    {
        // All checks and the send below use the result of ForDelivery, not the raw input.
        var settings = requested.ForDelivery();

        string summary;
        try
        {
            // The validation throws inside the try, so missing fields come back as a failed result
            // and are recorded as a failed test.
            ValidateForSend(settings);

            // The 10 s timeout keeps the test button responsive. The alert paths allow 15 s.
            using var smtp = new SmtpClient(settings.Host, settings.Port)
            {
                EnableSsl            = settings.UseSecure,
                Credentials          = string.IsNullOrWhiteSpace(settings.Domain)
                    ? new NetworkCredential(settings.Username, settings.Password)
                    : new NetworkCredential(settings.Username, settings.Password, settings.Domain),
                DeliveryMethod       = SmtpDeliveryMethod.Network,
                Timeout              = 10_000,
            };
            // When Target Name is set it is used as the service
            // principal name for authentication.
            if (!string.IsNullOrWhiteSpace(settings.TargetName))
                smtp.TargetName = settings.TargetName;

            using var msg = new MailMessage
            {
                From    = new MailAddress(settings.FromAddress, settings.FromName),
                Subject = "SmartScheduler V2 — SMTP test",
                Body    = "This is a test email from SmartScheduler V2 confirming that the "
                        + "SMTP credentials saved on this machine work.\n\n"
                        + $"Sent at {MalaysiaTime.Now:yyyy-MM-dd HH:mm:ss} from {Environment.MachineName}.",
                IsBodyHtml = false
            };
            // A malformed address makes Add throw, which is reported as a failed test. Duplicate
            // addresses are not removed.
            foreach (var addr in ParseRecipients(settings.Recipients))
                msg.To.Add(addr);

            await smtp.SendMailAsync(msg, ct);
            summary = $"Test email sent to {msg.To.Count} recipient(s).";

            // UpdateTestStatusAsync swallows its own errors, so a failed bookkeeping write can't
            // turn a delivered test into a reported failure.
            await UpdateTestStatusAsync(success: true, summary, ct);
            return new SmtpTestResult(true, summary);
        }
        catch (Exception ex)
        {
            // Cancellation is also caught here and returned as a failed result rather than
            // rethrown.
            var first = (ex.Message ?? "").Split('\n').FirstOrDefault()?.Trim()
                        ?? ex.GetType().Name;
            // The summary is capped at 200 characters. For example, a 250-character line becomes
            // its first 197 characters plus "...".
            summary = "Failed: " + (first.Length > 200 ? first[..197] + "..." : first);

            // The stored error is the full first line, without the "Failed: " prefix or
            // truncation.
            await UpdateTestStatusAsync(success: false, first, ct);
            return new SmtpTestResult(false, summary);
        }
    }

    /// <summary>
    /// Sends a job-failure alert using the persisted SMTP settings. This is
    /// intentionally separate from <see cref="TestAsync"/> so the UI test
    /// button never creates backup-failure emails.
    /// </summary>
    public async Task<FailureAlertSendResult> SendFailureAlertAsync(
        FailureAlert alert,
        CancellationToken ct = default)
    {
        // Result flags follow one pattern. Configuration problems return (false, false), meaning
        // no send was attempted. A failed send returns (true, false) and a delivered one returns
        // (true, true).
        var loaded = await LoadAsync(ct);
        if (loaded.Error is not null)
            return new FailureAlertSendResult(false, false,
                $"SMTP settings could not be loaded: {loaded.Error}");

        if (loaded.Settings is null)
            return new FailureAlertSendResult(false, false,
                "SMTP alerts are not configured.");

        var settings = loaded.Settings.ForDelivery();
        if (!settings.IsEnabled)
            return new FailureAlertSendResult(false, false,
                "SMTP alerts are disabled.");

        // Checking this before the try makes an empty list read as "not attempted", not as a
        // failed send.
        var recipients = ParseRecipients(settings.Recipients).ToArray();
        if (recipients.Length == 0)
            return new FailureAlertSendResult(false, false,
                "SMTP alerts have no recipients.");

        try
        {
            // A missing host, port or sender from here on counts as an attempted send that failed.
            ValidateForSend(settings);

            using var smtp = new SmtpClient(settings.Host, settings.Port)
            {
                EnableSsl      = settings.UseSecure,
                Credentials    = string.IsNullOrWhiteSpace(settings.Domain)
                    ? new NetworkCredential(settings.Username, settings.Password)
                    : new NetworkCredential(settings.Username, settings.Password, settings.Domain),
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout        = 15_000,
            };
            if (!string.IsNullOrWhiteSpace(settings.TargetName))
                smtp.TargetName = settings.TargetName;

            // SingleLine keeps header text on one line and bounded: 100 characters for the
            // schedule, 40 for the status and 80 for the machine name.
            var subject = SingleLine(alert.ScheduleName, 100);
            // The same shortened machine name is used in the body, so the subject and body agree.
            var machine = SingleLine(Environment.MachineName, 80);
            using var msg = new MailMessage
            {
                From    = new MailAddress(settings.FromAddress, settings.FromName),
                Subject = $"[SmartScheduler] {SingleLine(alert.Status, 40)}: {subject} on {machine}",
                Body    = BuildFailureAlertBody(alert, machine),
                IsBodyHtml = false,
                Priority   = MailPriority.High
            };
            foreach (var address in recipients)
                msg.To.Add(address);

            await smtp.SendMailAsync(msg, ct);
            var okMessage = $"Failure alert sent to {msg.To.Count} recipient(s) for JobId={alert.JobId}.";
            _logger.LogInformation(okMessage);
            return new FailureAlertSendResult(true, true, okMessage);
        }
        catch (Exception ex)
        {
            // The error is collapsed to one line of at most 300 characters, i.e. 297 characters
            // plus "...".
            var message = SingleLine(ex.Message ?? ex.GetType().Name, 300);
            _logger.LogWarning(ex,
                "Could not send failure alert for JobId={JobId}.", alert.JobId);
            return new FailureAlertSendResult(true, false, message);
        }
    }

    /// <summary>
    /// Sends an ad-hoc operational alert using the persisted SMTP settings.
    /// Used by non-job subsystems (SSP credential lifecycle, health checks)
    /// that need to page the notification recipients independently of a
    /// backup/zip job failure.
    /// </summary>
    public async Task<FailureAlertSendResult> SendAlertAsync(
        string subject,
        string body,
        CancellationToken ct = default)
    {
        var loaded = await LoadAsync(ct);
        if (loaded.Error is not null)
            return new FailureAlertSendResult(false, false,
                $"SMTP settings could not be loaded: {loaded.Error}");

        if (loaded.Settings is null)
            return new FailureAlertSendResult(false, false,
                "SMTP alerts are not configured.");

        var settings = loaded.Settings.ForDelivery();
        if (!settings.IsEnabled)
            return new FailureAlertSendResult(false, false,
                "SMTP alerts are disabled.");

        var recipients = ParseRecipients(settings.Recipients).ToArray();
        if (recipients.Length == 0)
            return new FailureAlertSendResult(false, false,
                "SMTP alerts have no recipients.");

        try
        {
            ValidateForSend(settings);

            using var smtp = new SmtpClient(settings.Host, settings.Port)
            {
                EnableSsl      = settings.UseSecure,
                Credentials    = string.IsNullOrWhiteSpace(settings.Domain)
                    ? new NetworkCredential(settings.Username, settings.Password)
                    : new NetworkCredential(settings.Username, settings.Password, settings.Domain),
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout        = 15_000,
            };
            if (!string.IsNullOrWhiteSpace(settings.TargetName))
                smtp.TargetName = settings.TargetName;

            // The caller's body is sent as given, without truncation. Only the subject is
            // shortened, to 180 characters.
            using var msg = new MailMessage
            {
                From       = new MailAddress(settings.FromAddress, settings.FromName),
                Subject    = SingleLine(subject, 180),
                Body       = body,
                IsBodyHtml = false
            };
            foreach (var address in recipients)
                msg.To.Add(address);

            await smtp.SendMailAsync(msg, ct);
            // The logged subject is capped at 120 characters, shorter than the one sent.
            var okMessage = $"Alert sent to {msg.To.Count} recipient(s): {SingleLine(subject, 120)}";
            _logger.LogInformation(okMessage);
            return new FailureAlertSendResult(true, true, okMessage);
        }
        catch (Exception ex)
        {
            var message = SingleLine(ex.Message ?? ex.GetType().Name, 300);
            _logger.LogWarning(ex, "Could not send alert email: {Subject}", subject);
            return new FailureAlertSendResult(true, false, message);
        }
    }

    /// <summary>Parse a comma / semicolon / newline delimited list of
    /// recipient addresses into the trimmed list the SMTP client
    /// expects. Empty entries and whitespace-only entries are dropped
    /// silently — pasting a list from Outlook happens often enough
    /// that the parser is intentionally forgiving.</summary>
    public static IEnumerable<string> ParseRecipients(string? raw)
    {
        // Null, empty or whitespace-only input yields no addresses rather than throwing.
        if (string.IsNullOrWhiteSpace(raw)) yield break;
        // CR and LF are split separately, so a CRLF pair leaves an empty piece that
        // RemoveEmptyEntries drops. The enumeration is lazy and is re-parsed every time it is
        // enumerated.
        foreach (var piece in raw.Split(new[] { ',', ';', '\n', '\r' },
            StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = piece.Trim();
            // This drops whitespace-only pieces such as " " that survive the split.
            if (trimmed.Length > 0) yield return trimmed;
        }
    }

    // ──────────────────────────────────────────────────────────────
    // Helpers
    // ──────────────────────────────────────────────────────────────

    private static string BuildFailureAlertBody(FailureAlert alert, string machineName)
    {
        var builder = new System.Text.StringBuilder();

        builder.AppendLine("SmartScheduler detected a scheduled job problem.");
        builder.AppendLine();
        AppendField(builder, "Status", alert.Status);
        AppendField(builder, "Failed stage", alert.FailureStage);
        AppendField(builder, "Schedule", alert.ScheduleName);
        AppendField(builder, "Job ID", alert.JobId.ToString());
        AppendField(builder, "Job type", alert.JobType);
        AppendField(builder, "Database", alert.DatabaseName);
        AppendField(builder, "SQL Server", alert.ServerName);
        AppendField(builder, "Machine", machineName);
        AppendField(builder, "Log ID", alert.LogId?.ToString());
        AppendField(builder, "Started", alert.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        AppendField(builder, "Completed", alert.CompletedAt?.ToString("yyyy-MM-dd HH:mm:ss"));
        AppendField(builder, "Duration", FormatDuration(alert.DurationSeconds));
        AppendField(builder, "Upload status", alert.UploadStatus);
        AppendField(builder, "Backup file", alert.BackupFilePath);
        AppendField(builder, "ZIP file", alert.ZipFilePath);

        builder.AppendLine();
        builder.AppendLine("Failure reason");
        builder.AppendLine("--------------");
        builder.AppendLine(LimitDetail(alert.ErrorMessage));

        // The upload section is shown only when its text differs exactly, case-sensitively, from
        // the failure reason. This avoids printing the same text twice.
        if (!string.IsNullOrWhiteSpace(alert.UploadError)
            && !string.Equals(alert.UploadError, alert.ErrorMessage, StringComparison.Ordinal))
        {
            builder.AppendLine();
            builder.AppendLine("Upload details");
            builder.AppendLine("--------------");
            builder.AppendLine(LimitDetail(alert.UploadError));
        }

        builder.AppendLine();
        builder.AppendLine("SmartScheduler 2026.2 (Build 0004)");
        builder.AppendLine("Open Dashboard or History on the listed machine for the complete execution record.");
        return builder.ToString();
    }

    private static void AppendField(System.Text.StringBuilder body, string label, string? value)
    {
        // Labels are padded to 16 characters so the values line up. The longest label, "Upload
        // status", fits.
        body.Append(label.PadRight(16));
        // Blank values print as "-" so every label still appears in the body.
        body.AppendLine(string.IsNullOrWhiteSpace(value) ? "-" : value.Trim());
    }

    private static string FormatDuration(int? seconds)
    {
        // Null or negative durations print as "-". For example, 75 s prints as "1:15", 3725 s
        // as "1:02:05" and 90000 s as "25:00:00".
        if (!seconds.HasValue || seconds.Value < 0) return "-";
        var value = TimeSpan.FromSeconds(seconds.Value);
        return seconds.Value >= 3600 ? $"{(int)value.TotalHours}:{value:mm\\:ss}" : value.ToString(@"m\:ss");
    }

    private static string LimitDetail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "No detailed reason was recorded.";
        var trimmed = value.Trim();
        // Reasons longer than 6000 characters keep their first 6000, followed by "[truncated]" on
        // its own line.
        const int max = 6000;
        return trimmed.Length <= max
            ? trimmed
            : trimmed[..max] + Environment.NewLine + "[truncated]";
    }

    private static string SingleLine(string value, int maximumLength)
    {
        // A null separator splits on any whitespace, and RemoveEmptyEntries collapses runs. For
        // example, "Nightly\r\n  backup" becomes "Nightly backup". A 120-character value with a
        // limit of 100 gives 97 characters plus "...".
        var oneLine = string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return oneLine.Length <= maximumLength
            ? oneLine
            : oneLine[..(maximumLength - 3)] + "...";
    }

    /// <summary>
    /// Only presence is checked here. Address format is checked later, when MailAddress and To.Add
    /// parse the values.
    /// </summary>
    private static void ValidateForSend(SmtpSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.Host))
            throw new InvalidOperationException("SMTP host is required.");
        if (s.Port <= 0)
            throw new InvalidOperationException("SMTP port must be > 0.");
        if (string.IsNullOrWhiteSpace(s.FromAddress))
            throw new InvalidOperationException("From address is required.");
        if (!ParseRecipients(s.Recipients).Any())
            throw new InvalidOperationException("At least one recipient is required.");
    }

    /// <summary>
    /// Any exception here is logged at Debug and swallowed, so callers can await this without their
    /// own handling.
    /// </summary>
    private async Task UpdateTestStatusAsync(bool success, string message, CancellationToken ct)
    {
        try
        {
            var entity = await _db.NotificationSettings
                .FirstOrDefaultAsync(n => n.Provider == SmtpProvider, ct);
            // The row is looked up again with tracking because only a tracked entity is saved by
            // SaveChangesAsync.
            if (entity is null) return; // probe used unsaved credentials — nothing to update

            entity.LastTestedAt   = MalaysiaTime.Now;
            entity.LastTestSuccess = success;
            // A successful test clears the previous error text.
            entity.LastErrorMessage = success ? null : message;
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Non-fatal — the test outcome is still returned to the
            // caller, the bookkeeping write failure just means the
            // "Last tested …" hint won't update this round.
            _logger.LogDebug(ex, "Could not write last-test status row (non-fatal).");
        }
    }

    /// <summary>
    /// Tuple-style result so the UI can distinguish between an
    /// empty (no settings yet) DB and a transient/broken DB.
    /// When Error is null and Settings is null, the load succeeded
    /// but no row was found — staff can see "Configure SMTP" prompt
    /// cleanly in that case. When Error is non-null the load
    /// actually hit a problem (file missing, locked, malformed,
    /// schema mismatch); the UI should show that message inline.
    /// </summary>
    public record LoadResult(SmtpSettings? Settings, string? Error);
}
