/*
 * Watches every active SSP connection for two conditions, pooled storage usage at or above a
 * configured percent and a licence expiring within the warning window, and emails an alert for
 * each through the shared SMTP alert settings. RunChecksAsync first confirms alerts are enabled
 * with at least one recipient, then loads the threshold and the active credentials. For each
 * credential with a usable token it builds an API client and runs the usage check and the expiry
 * check. Each check swallows its own errors, so one failing connection does not stop the others.
 * Suppression markers are written onto the tracked credential entities and persisted by a single
 * save after the loop.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Notifications;

/// <summary>
/// SSP connection health watch — Malaysia time throughout.
///
/// Two conditions are watched on every active SSP connection, reusing the connection's own token:
///   1. STORAGE — pooled space usage (used vs available) against the configured threshold.
///   2. LICENSE — the organization's licence expiry date, warned about within ExpiryWarningDays.
///
/// Both alerts are emailed through the shared SMTP alert settings, and both repeat-suppression
/// markers are stored per connection on the SspCredential. A connection with no usable token is
/// skipped quietly.
/// </summary>
public class SspHealthAlertService
{
    /// <summary>App-wide storage-usage alert threshold (percent). 0 disables the alert.</summary>
    public const string KeyUsageThresholdPercent = "SspAlert.UsageThresholdPercent";

    /// <summary>Fallback threshold when the setting has not been configured yet.</summary>
    public const int DefaultUsageThresholdPercent = 80;

    /// <summary>Licence-expiry warning window in days.</summary>
    public const int ExpiryWarningDays = 14;

    /// <summary>
    /// Credentials loaded through this context stay tracked, which is how marker changes made
    /// inside the check methods reach the database.
    /// </summary>
    private readonly SchedulerDbContext _db;
    private readonly ISspApiClientFactory _clients;
    private readonly SmtpSettingsService _smtp;
    private readonly ILogger<SspHealthAlertService> _logger;

    public SspHealthAlertService(SchedulerDbContext db, ISspApiClientFactory clients,
        SmtpSettingsService smtp, ILogger<SspHealthAlertService> logger)
    {
        _db = db;
        _clients = clients;
        _smtp = smtp;
        _logger = logger;
    }

    /// <summary>Current threshold from AppSettings (DefaultUsageThresholdPercent when unset).</summary>
    public async Task<int> LoadUsageThresholdAsync(CancellationToken ct = default)
    {
        // This is a read-only lookup. A missing or non-numeric value falls back to 80, and a
        // parsed value is clamped, so a stored "150" reads as 100 and "-5" reads as 0 (alert off).
        var row = await _db.AppSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.SettingKey == KeyUsageThresholdPercent, ct);
        return row != null && int.TryParse(row.SettingValue, out var v)
            ? Math.Clamp(v, 0, 100)
            : DefaultUsageThresholdPercent;
    }

    public async Task SaveUsageThresholdAsync(int percent, CancellationToken ct = default)
    {
        // The value is clamped before storing, so a request of 250 is saved as "100" and
        // LoadUsageThresholdAsync never sees an out-of-range value written here.
        percent = Math.Clamp(percent, 0, 100);
        // The query is tracked, with no AsNoTracking, so the field edits in the else branch are
        // picked up by SaveChangesAsync.
        var row = await _db.AppSettings.FirstOrDefaultAsync(s => s.SettingKey == KeyUsageThresholdPercent, ct);
        if (row == null)
        {
            // The first save creates the row with its description. Later saves touch only the
            // value and the audit fields.
            _db.AppSettings.Add(new AppSetting
            {
                SettingKey = KeyUsageThresholdPercent,
                SettingValue = percent.ToString(),
                Description = "Email an alert when an SSP connection's pooled storage usage reaches this percent. 0 = off.",
                UpdatedAt = MalaysiaTime.Now,
                UpdatedBy = Environment.UserName
            });
        }
        else
        {
            row.SettingValue = percent.ToString();
            row.UpdatedAt = MalaysiaTime.Now;
            row.UpdatedBy = Environment.UserName;
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Per-connection "remind me every day until renewal" switch (true) vs the default
    /// remind-once-per-renewal-window behaviour (false).
    /// </summary>
    public async Task SetNotifyExpiryDailyAsync(int credentialId, bool daily, CancellationToken ct = default)
    {
        // An unknown credential id returns quietly without saving anything.
        var cred = await _db.SspCredentials.FirstOrDefaultAsync(c => c.CredentialId == credentialId, ct);
        if (cred == null) return;
        cred.NotifyExpiryDaily = daily;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Run one health pass over all active SSP connections. Silently does nothing when SMTP
    /// alerts are switched off or have no recipients.
    /// </summary>
    public async Task<SspHealthCheckResult> RunChecksAsync(CancellationToken ct = default)
    {
        var loaded = await _smtp.LoadAsync(ct);
        // A null settings object, a disabled flag or a recipient list that parses to nothing all
        // end the pass before any credential is loaded, so the result reports zero connections.
        if (loaded.Settings == null || !loaded.Settings.IsEnabled
            || !SmtpSettingsService.ParseRecipients(loaded.Settings.Recipients).Any())
        {
            _logger.LogDebug("SSP health check skipped — SMTP alerts not configured/enabled.");
            return new SspHealthCheckResult(0, 0, 0);
        }

        var threshold = await LoadUsageThresholdAsync(ct);
        // Inactive connections are never checked. The list is tracked so that LastUsageAlertAt and
        // the expiry markers set below are saved by the SaveChangesAsync after the loop.
        var creds = await _db.SspCredentials.Where(c => c.IsActive).ToListAsync(ct);
        // Both checks compare against this Malaysia calendar date, so "once per day" means once
        // per Malaysia day.
        var today = MalaysiaTime.Now.Date;
        var usageSent = 0;
        var expirySent = 0;

        foreach (var cred in creds)
        {
            // This throws before the final SaveChangesAsync, so markers already set for earlier
            // connections in this pass are not persisted when cancellation happens mid-loop.
            ct.ThrowIfCancellationRequested();
            var token = SspCredentialService.GetPlaintextToken(cred);
            if (string.IsNullOrEmpty(token))
            {
                _logger.LogDebug("SSP health check: credential {Id} has no usable token — skipped.", cred.CredentialId);
                continue;
            }

            var client = _clients.Create(cred.SspBaseUrl, token);
            // A threshold of 0 skips the usage API call entirely. The expiry check runs regardless
            // of the threshold.
            if (threshold > 0 && await CheckUsageAsync(client, cred, threshold, today, ct)) usageSent++;
            if (await CheckExpiryAsync(client, cred, today, ct)) expirySent++;
        }

        // One save persists the markers for every connection that sent an alert in this pass.
        await _db.SaveChangesAsync(ct);
        if (usageSent > 0 || expirySent > 0)
        {
            _logger.LogInformation("SSP health check: {Creds} connection(s) checked, {Usage} usage alert(s), {Expiry} expiry alert(s) sent.",
                creds.Count, usageSent, expirySent);
        }
        // The first count is all active credentials loaded, including those skipped for having no
        // token.
        return new SspHealthCheckResult(creds.Count, usageSent, expirySent);
    }

    // ------------------------------------------------------------------ usage

    // Returns true when an alert was actually SENT (suppression markers advance only then, so a
    // failed/skipped send is retried on the next pass instead of silently going quiet).
    private async Task<bool> CheckUsageAsync(SspApiClient client, SspCredential cred, int threshold,
        DateTime today, CancellationToken ct)
    {
        try
        {
            var usage = await client.GetSpaceUsageAsync(ct);
            // A missing or non-positive Available value is treated as unknown, which also avoids
            // dividing by zero below.
            if (!usage.Available.HasValue || usage.Available.Value <= 0) return false;
            // Available is the denominator. For example, Used 85 GB against Available 100 GB gives
            // 85.0, which meets a threshold of 80 and triggers an alert.
            var percent = 100.0 * usage.Used / usage.Available.Value;
            if (percent < threshold) return false;
            // If an alert already went out on today's date the check stops here. The next alert
            // can only come on a later Malaysia day, provided usage is still over the threshold.
            if (cred.LastUsageAlertAt is { } last && last.Date >= today) return false;  // at most once per day

            var subject = $"[SmartScheduler] SSP storage {percent:0}% full: {cred.Name}";
            var body = BuildUsageBody(cred, usage.Used, usage.Available.Value, percent, threshold);
            var result = await _smtp.SendAlertAsync(subject, body, ct);
            if (!result.Sent)
            {
                _logger.LogWarning("SSP usage alert for '{Name}' not sent: {Why}", cred.Name, result.Message);
                return false;
            }
            cred.LastUsageAlertAt = MalaysiaTime.Now;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SSP usage check failed for '{Name}' ({Url}).", cred.Name, cred.SspBaseUrl);
            return false;
        }
    }

    // -------------------------------------------------------------- expiry

    private async Task<bool> CheckExpiryAsync(SspApiClient client, SspCredential cred, DateTime today,
        CancellationToken ct)
    {
        try
        {
            var org = await client.GetOrganizationInfoAsync(ct);
            if (org?.LicenseExpiresAt is not { } expires) return false;

            // Only whole dates are subtracted. An expiry on the 20th checked on the 6th gives 14
            // and is alerted, while the 5th gives 15 and is not. A value of 0 means the licence
            // expires today.
            var daysLeft = (int)(expires.Date - today).TotalDays;
            if (daysLeft < 0 || daysLeft > ExpiryWarningDays) return false;   // not near, or already past
            // Default: one alert per (connection × expiry date) — remind once per renewal
            // window. NotifyExpiryDaily connections instead repeat once per Malaysia day until
            // renewal (LastExpiryAlertAt is bumped whenever ANY expiry alert is sent).
            var unTicked = cred.NotifyExpiryDaily
                ? cred.LastExpiryAlertAt is not { } last || last.Date < today
                : cred.LastExpiryAlertForDate != expires.Date;
            // In default mode, a renewed licence with a new expiry date differs from
            // LastExpiryAlertForDate, so it will be announced again once it comes within the
            // window.
            if (!unTicked) return false;

            // The subject reads "TODAY" when 0 days are left, "in 1 day" when 1 day is left, and
            // "in N days" otherwise.
            var subject = $"[SmartScheduler] SSP license expires {(daysLeft == 0 ? "TODAY" : "in " + daysLeft + " day" + (daysLeft == 1 ? "" : "s"))}: {cred.Name}";
            var body = BuildExpiryBody(cred, org.Name, expires, daysLeft);
            var result = await _smtp.SendAlertAsync(subject, body, ct);
            if (!result.Sent)
            {
                _logger.LogWarning("SSP expiry alert for '{Name}' not sent: {Why}", cred.Name, result.Message);
                return false;
            }
            // Both markers are written on every send, whichever mode is active, so switching
            // NotifyExpiryDaily later does not trigger an immediate duplicate for the same date.
            cred.LastExpiryAlertAt = MalaysiaTime.Now;
            cred.LastExpiryAlertForDate = expires.Date;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SSP license check failed for '{Name}' ({Url}).", cred.Name, cred.SspBaseUrl);
            return false;
        }
    }

    // -------------------------------------------------------------- bodies

    private static string BuildUsageBody(SspCredential cred, long used, long available, double percent, int threshold)
    {
        // The body consists of an intro line, aligned label/value fields, advice text, and then
        // the shared footer.
        var body = new StringBuilder();
        body.AppendLine("SmartScheduler checked the SSP storage pool for this connection.");
        body.AppendLine();
        AppendField(body, "Connection", cred.Name);
        AppendField(body, "Server", cred.SspBaseUrl);
        AppendField(body, "Login", cred.LoginEmail);
        AppendField(body, "Used", $"{FormatBytes(used)} of {FormatBytes(available)} ({percent:0}%)");
        AppendField(body, "Alert threshold", $"{threshold}%");
        AppendField(body, "Machine", Environment.MachineName);
        body.AppendLine();
        body.AppendLine("Every file uploaded by your organization counts against the pooled limit —");
        body.AppendLine("including files still in SSP's trash. Free space by emptying the trash or");
        body.AppendLine("deleting old backups, or contact your administrator to increase the limit.");
        body.AppendLine("Uploads start failing once the pool is completely full.");
        AppendFooter(body);
        return body.ToString();
    }

    /// <summary>
    /// The expiry body follows the same layout as the usage body, plus the organization name and a
    /// closing line that depends on the daily-reminder flag.
    /// </summary>
    private static string BuildExpiryBody(SspCredential cred, string? orgName, DateTime expires, int daysLeft)
    {
        var body = new StringBuilder();
        body.AppendLine("The SSP organization license behind this connection is close to its expiry date.");
        body.AppendLine();
        AppendField(body, "Connection", cred.Name);
        AppendField(body, "Server", cred.SspBaseUrl);
        AppendField(body, "Organization", orgName ?? "-");
        AppendField(body, "Login", cred.LoginEmail);
        AppendField(body, "Expires", $"{expires:yyyy-MM-dd}" +
            (daysLeft == 0 ? " (TODAY)" : $" (in {daysLeft} day" + (daysLeft == 1 ? "" : "s") + ")"));
        AppendField(body, "Machine", Environment.MachineName);
        body.AppendLine();
        body.AppendLine("Once the license expires, SSP rejects every API call: scheduled backups will");
        body.AppendLine("still run locally, but uploads to SSP will fail until the license is renewed.");
        body.AppendLine("Please arrange the renewal before the expiry date.");
        body.AppendLine();
        // The closing paragraph describes whichever reminder mode is currently set for this
        // connection, so it always matches how CheckExpiryAsync will repeat the alert.
        body.AppendLine(cred.NotifyExpiryDaily
            ? "Daily reminders are ON for this connection — this email repeats every day until" + Environment.NewLine +
              "renewal. Untick \"Expiry daily\" in Settings → SSP connections for a single reminder."
            : "This reminder is sent once per renewal window. Tick \"Expiry daily\" in" + Environment.NewLine +
              "Settings → SSP connections to repeat it every day until renewal.");
        AppendFooter(body);
        return body.ToString();
    }

    private static void AppendField(StringBuilder body, string label, string value)
    {
        // Labels are padded to 16 characters so the values line up in one column. The longest
        // label used here, "Alert threshold", has 15 characters.
        body.Append(label.PadRight(16));
        // Null, empty or whitespace-only values print as "-", so missing credential fields still
        // give a full line.
        body.AppendLine(string.IsNullOrWhiteSpace(value) ? "-" : value.Trim());
    }

    private static void AppendFooter(StringBuilder body)
    {
        body.AppendLine();
        body.AppendLine("SmartScheduler 2026.2 (Build 0004)");
    }

    /// <summary>Human-readable byte count.</summary>
    private static string FormatBytes(long bytes)
    {
        // The units are binary, 1024-based. Because the constants are doubles, the division keeps
        // its fraction: 1536 formats as "1.5 KB", while anything under 1024 prints as a whole
        // number such as "512 B".
        const double KB = 1024, MB = KB * 1024, GB = MB * 1024, TB = GB * 1024;
        return bytes >= TB ? (bytes / TB).ToString("0.0") + " TB"
             : bytes >= GB ? (bytes / GB).ToString("0.0") + " GB"
             : bytes >= MB ? (bytes / MB).ToString("0.0") + " MB"
             : bytes >= KB ? (bytes / KB).ToString("0.0") + " KB"
             : bytes + " B";
    }
}
