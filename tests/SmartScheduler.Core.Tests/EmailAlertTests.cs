/*
 * Tests the e-mail alert paths against a netDumbster SMTP server listening on loopback, one server
 * per test class instance, disposed with it. Each test starts an SspEnv and saves custom SMTP
 * settings through SmtpSettingsService. It then checks the test mail, failure alerts and the SSP
 * health checks by the messages the server received and the rows saved. HealthEnvAsync uploads a
 * file of a chosen size into a 1000-byte pool, so storage use in percent is that size divided by
 * ten.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using netDumbster.smtp;
using SmartScheduler.Core.Notifications;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Tests;

/// <summary>The e-mail alert jobs, sending through a netDumbster SMTP server on loopback.</summary>
public sealed class EmailAlertTests : IDisposable
{
    /// <summary>
    /// Two recipients separated by a semicolon, and the assertions expect them split into two
    /// addresses.
    /// </summary>
    private const string Recipients = "ops@example.test; dba@example.test";
    /// <summary>
    /// The server is built with its own port, which Custom reads back, so no fixed port is needed.
    /// </summary>
    private readonly SimpleSmtpServer _mail = Configuration.Configure().WithAddress(IPAddress.Loopback).Build();

    /// <summary>Settings → e-mail alerts in custom mode, as the Settings card builds them (TLS off: the server has no STARTTLS).</summary>
    private SmtpSettings Custom(string host = "127.0.0.1", string recipients = Recipients, bool enabled = true) => new(
        Host: host, Port: _mail.Configuration.Port, Username: "alerts", Password: "smtp-secret",
        FromAddress: "alerts@example.test", FromName: "SmartScheduler Alert", Domain: "", TargetName: "",
        Recipients: recipients, UseSecure: false, IsEnabled: enabled, UseCustomSmtp: true);

    /// <summary>
    /// A failed backup run with no completion time, file paths or upload data, as a run that failed
    /// at the Backup stage would look.
    /// </summary>
    private static FailureAlert FailedRun() => new(
        LogId: 7, JobId: 3, ScheduleName: "Sales nightly", JobType: "Backup", DatabaseName: "Sales", Status: "Failed",
        FailureStage: "Backup", StartedAt: MalaysiaTime.Now, CompletedAt: null, DurationSeconds: 75, BackupFilePath: null,
        ZipFilePath: null, UploadStatus: null, ErrorMessage: "Login failed for user 'sa'.", UploadError: null);

    [Fact]
    public async Task Test_mail_goes_through_a_custom_server_and_the_saved_password_is_stored_protected()
    {
        await using var env = await SspEnv.StartAsync();
        var smtp = env.Get<SmtpSettingsService>();

        var test = await smtp.TestAsync(Custom());
        await smtp.SaveAsync(Custom());

        // The result message counts the recipients parsed from the semicolon list.
        Assert.Equal(new SmtpTestResult(true, "Test email sent to 2 recipient(s)."), test);
        var mail = Assert.Single(_mail.ReceivedEmail);
        Assert.Equal("SmartScheduler V2 — SMTP test", mail.Subject);
        Assert.Equal(["ops@example.test", "dba@example.test"], mail.ToAddresses.Select(a => a.Address));
        // The saved row must not hold the password as plain text.
        Assert.DoesNotContain("smtp-secret", (await env.Db.NotificationSettings.SingleAsync()).PasswordEncrypted);
        // Loading returns records equal to what was saved, including the password, so the stored
        // form is turned back into the original on load.
        Assert.Equal(Custom(), (await smtp.LoadAsync()).Settings);
    }

    [Fact]
    public async Task Test_of_a_custom_server_with_no_host_fails_with_its_message_and_is_recorded()
    {
        await using var env = await SspEnv.StartAsync();
        var smtp = env.Get<SmtpSettingsService>();
        // Settings are saved first so that a NotificationSettings row exists for the failed test
        // to record its outcome in.
        await smtp.SaveAsync(Custom());

        // A host of only whitespace counts as no host, and the test fails before any mail is sent.
        var test = await smtp.TestAsync(Custom(host: " "));

        Assert.Equal(new SmtpTestResult(false, "Failed: SMTP host is required."), test);
        Assert.Equal(0, _mail.ReceivedEmailCount);
        // AsNoTracking reads the row as stored, not a copy the context may already be tracking.
        var row = await env.Db.NotificationSettings.AsNoTracking().SingleAsync();
        Assert.Equal((false, "SMTP host is required."), (row.LastTestSuccess, row.LastErrorMessage));
    }

    [Fact]
    public async Task Failure_alert_mails_the_saved_recipients_naming_the_schedule_and_the_error()
    {
        await using var env = await SspEnv.StartAsync();
        var smtp = env.Get<SmtpSettingsService>();
        await smtp.SaveAsync(Custom());

        var result = await smtp.SendFailureAlertAsync(FailedRun());

        Assert.True(result.Sent, result.Message);
        var mail = Assert.Single(_mail.ReceivedEmail);
        // The subject names the schedule and the machine the alert came from.
        Assert.Equal($"[SmartScheduler] Failed: Sales nightly on {Environment.MachineName}", mail.Subject);
        Assert.Equal(2, mail.ToAddresses.Length);
        // The plain-text body pads each label to a fixed width before its value.
        Assert.Contains("Schedule        Sales nightly", mail.MessageParts[0].BodyData);
        Assert.Contains("Login failed for user 'sa'.", mail.MessageParts[0].BodyData);
    }

    [Theory]
    [InlineData("", true, "SMTP alerts have no recipients.")]
    [InlineData(Recipients, false, "SMTP alerts are disabled.")]
    public async Task Failure_alert_with_no_recipients_or_alerts_off_is_not_attempted(string recipients, bool enabled, string message)
    {
        await using var env = await SspEnv.StartAsync();
        var smtp = env.Get<SmtpSettingsService>();
        await smtp.SaveAsync(Custom(recipients: recipients, enabled: enabled));

        var result = await smtp.SendFailureAlertAsync(FailedRun());

        // Empty recipients or disabled alerts give a result with both flags false and the reason,
        // and nothing reaches the server.
        Assert.Equal(new FailureAlertSendResult(false, false, message), result);
        Assert.Equal(0, _mail.ReceivedEmailCount);
    }

    [Fact]
    public async Task Health_pass_mails_storage_past_the_threshold_and_the_expiry_reminder_once()
    {
        // 900 of 1000 bytes is 90%, past the 85 threshold, and the licence expires in three days,
        // so both alerts are due.
        await using var env = await HealthEnvAsync(threshold: 85, licenseExpiresAt: MalaysiaTime.Today.AddDays(3));
        var health = env.Get<SspHealthAlertService>();

        var first = await health.RunChecksAsync();
        var second = await health.RunChecksAsync();

        // The second pass sends neither alert again. The subjects are sorted so the check does not
        // depend on the order they were sent.
        Assert.Equal((new SspHealthCheckResult(1, 1, 1), new SspHealthCheckResult(1, 0, 0)), (first, second));
        Assert.Equal(["[SmartScheduler] SSP license expires in 3 days: Portal", "[SmartScheduler] SSP storage 90% full: Portal"],
            _mail.ReceivedEmail.Select(m => m.Subject).Order());
    }

    /// <summary>
    /// 90 against 90% sends, so reaching the threshold is enough, while 91 does not. 101 is kept at
    /// 100 and 1000 bytes is exactly 100%. A threshold of 0 sends nothing even when the pool is
    /// full.
    /// </summary>
    [Theory]
    [InlineData(90, 900, 1)]
    [InlineData(91, 900, 0)]
    [InlineData(101, 1000, 1)]
    [InlineData(0, 1000, 0)]
    public async Task Usage_alert_follows_the_saved_threshold_which_is_kept_within_0_to_100(int threshold, int used, int mails)
    {
        await using var env = await HealthEnvAsync(threshold, used);
        var health = env.Get<SspHealthAlertService>();

        var result = await health.RunChecksAsync();

        Assert.Equal(Math.Clamp(threshold, 0, 100), await health.LoadUsageThresholdAsync());
        Assert.Equal((mails, mails), (result.UsageAlertsSent, _mail.ReceivedEmailCount));
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 1)]
    public async Task Expiry_reminder_repeats_on_a_later_day_only_when_set_daily(bool daily, int repeats)
    {
        await using var env = await HealthEnvAsync(threshold: 0, licenseExpiresAt: MalaysiaTime.Today.AddDays(3));
        var health = env.Get<SspHealthAlertService>();
        var cred = await env.Db.SspCredentials.SingleAsync();
        // The daily flag is set per credential, before the first pass records its reminder time.
        await health.SetNotifyExpiryDailyAsync(cred.CredentialId, daily);
        await health.RunChecksAsync();
        // Moving the last reminder back one day makes the next pass behave as though it ran on a
        // later day, without waiting.
        cred.LastExpiryAlertAt = cred.LastExpiryAlertAt!.Value.AddDays(-1);
        await env.Db.SaveChangesAsync();

        var nextDay = await health.RunChecksAsync();

        // Only the daily setting sends a second reminder, so the total is one mail or two.
        Assert.Equal((repeats, 1 + repeats), (nextDay.ExpiryAlertsSent, _mail.ReceivedEmailCount));
    }

    /// <summary>
    /// A connection to the stand-in holding <paramref name="used"/> bytes of a 1000-byte pool, e-mail alerts saved and
    /// the usage threshold saved.
    /// </summary>
    private async Task<SspEnv> HealthEnvAsync(int threshold, int used = 900, DateTime? licenseExpiresAt = null)
    {
        // The portal offers a 1000-byte pool and, when given, a licence expiry date.
        var env = await SspEnv.StartAsync(portal: o => (o.Available, o.LicenseExpiresAt) = (1000, licenseExpiresAt));
        var id = await env.ConnectAsync();
        var upload = await env.Get<SspUploadService>().UploadAsync(id, env.WriteFile("Sales.bak", used));
        // The upload must succeed, or the usage checks would have nothing stored to measure.
        Assert.True(upload.Success, upload.ErrorMessage);
        await env.Get<SmtpSettingsService>().SaveAsync(Custom());
        // Saved last, on top of the e-mail settings, because usage alerts are mailed through them.
        await env.Get<SspHealthAlertService>().SaveUsageThresholdAsync(threshold);
        return env;
    }

    public void Dispose() => _mail.Dispose();
}
