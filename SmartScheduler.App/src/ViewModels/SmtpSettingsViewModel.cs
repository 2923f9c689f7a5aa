using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Notifications;

namespace SmartScheduler.App.ViewModels;

public partial class SmtpSettingsViewModel : ObservableObject
{
    private readonly IServiceScopeFactoryAdapter _scopes;
    private readonly ILogger<SmtpSettingsViewModel> _logger;

    [ObservableProperty] private bool useCustomSmtp;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private bool testSucceeded;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isSuccess;
    public event EventHandler? RequestClose;

    // Server details (used only when UseCustomSmtp is on). Any change after a
    // successful test invalidates that test, forcing the user to re-test
    // before saving.
    [ObservableProperty] private string host = "";
    [ObservableProperty] private int port = 587;
    [ObservableProperty] private string username = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string fromAddress = "";
    [ObservableProperty] private string fromName = "SmartScheduler";
    [ObservableProperty] private string domain = "";
    [ObservableProperty] private string targetName = "";
    // Notification recipients apply to both built-in and custom transport.
    [ObservableProperty] private string recipients = "";
    [ObservableProperty] private bool useSecure = true;
    [ObservableProperty] private bool isEnabled = true;
    [ObservableProperty] private string statusText = "";

    // The row's stored password, so echoing the form back (Snapshot) can
    // keep it when the password box is left untouched.
    private string _savedCustomPassword = "";

    public SmtpSettingsViewModel(
        IServiceScopeFactoryAdapter scopes,
        ILogger<SmtpSettingsViewModel> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    // Mirrors the current form fields into an SmtpSettings snapshot so Test
    // and Save share one construction instead of repeating the whole
    // parameter list. The "keep the saved password if the box is blank"
    // rule lives here.
    private SmtpSettings Snapshot() => new(
        Host.Trim(),
        Port <= 0 ? 587 : Port,
        Username.Trim(),
        UseCustomSmtp && string.IsNullOrEmpty(Password) ? _savedCustomPassword : Password,
        FromAddress.Trim(),
        string.IsNullOrWhiteSpace(FromName) ? "SmartScheduler" : FromName.Trim(),
        Domain?.Trim() ?? "",
        TargetName?.Trim() ?? "",
        Recipients.Trim(),
        UseSecure,
        IsEnabled,
        UseCustomSmtp
    );

    public async Task LoadAsync()
    {
        // Clear everything first, including the remembered password, so a failed or empty load
        // shows built-in defaults rather than values left from an earlier load. Every assignment
        // here also clears TestSucceeded through the change hooks.
        ResetToSafeBuiltInDisplay();

        using var scope = _scopes.CreateScope();
        var result = await scope.GetRequiredService<SmtpSettingsService>().LoadAsync();
        if (result.Error != null)
        {
            StatusIsError = true;
            StatusText = "Couldn't load existing SMTP settings from the local scheduler database. Restart SmartScheduler to retry its automatic database repair.";
            return;
        }

        var settings = result.Settings;
        if (settings == null)
            return;

        // Recipients belong to the notification row in both transport
        // modes, so load them independently of Custom SMTP.
        Recipients = settings.Recipients;
        IsEnabled = settings.IsEnabled;
        // Reflect the stored transport: server details show for editing,
        // Test/Save are required to act on them.
        UseCustomSmtp = settings.UseCustomSmtp;
        // In built-in mode the server fields keep their reset defaults and the saved custom
        // password stays empty, so Snapshot sends the password box as typed.
        if (!settings.UseCustomSmtp)
            return;

        Host = settings.Host ?? "";
        // A stored port of zero or less shows as 587.
        Port = settings.Port <= 0 ? 587 : settings.Port;
        Username = settings.Username ?? "";
        FromAddress = settings.FromAddress ?? "";
        FromName = string.IsNullOrWhiteSpace(settings.FromName)
            ? "SmartScheduler"
            : settings.FromName;
        Domain = settings.Domain ?? "";
        TargetName = settings.TargetName ?? "";
        UseSecure = settings.UseSecure;
        _savedCustomPassword = settings.Password ?? "";
        Password = ""; // never prefill the box; blank on save keeps the stored value
    }

    private void ResetToSafeBuiltInDisplay()
    {
        Host = "";
        Port = 587;
        Username = "";
        Password = "";
        FromAddress = "";
        FromName = "SmartScheduler";
        Domain = "";
        TargetName = "";
        Recipients = "";
        UseSecure = true;
        IsEnabled = true;
        UseCustomSmtp = false;
        TestSucceeded = false;
        IsSuccess = false;
        StatusText = "";
        StatusIsError = false;
        _savedCustomPassword = "";
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        // A test sends a real email, so a second click while one is running is ignored instead of
        // sending another.
        if (IsBusy) return;
        IsBusy = true;
        StatusIsError = false;
        StatusText = "Sending test email...";

        try
        {
            using var scope = _scopes.CreateScope();
            var service = scope.GetRequiredService<SmtpSettingsService>();
            var tested = Snapshot();
            var result = await service.TestAsync(tested);
            // The pass applies only to the fields as they were snapshotted. A later edit clears it
            // through the change hooks below; one made while the test ran voids it here.
            TestSucceeded = result.Success && tested == Snapshot();
            StatusIsError = !result.Success;
            StatusText = result.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SMTP test crashed.");
            TestSucceeded = false;
            StatusIsError = true;
            StatusText = "Test failed: " + ex.Message;
        }
        finally
        {
            // Cleared even after an exception, so Test and Save are not left blocked.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy) return;
        // Saving needs a successful test of the current fields.
        if (!TestSucceeded)
        {
            StatusIsError = true;
            StatusText = "Please run a successful Test (sends a real email) before saving.";
            return;
        }

        IsBusy = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var service = scope.GetRequiredService<SmtpSettingsService>();
            var settings = Snapshot();
            await service.SaveAsync(settings);
            IsSuccess = true;
            // The dialog closes only after SaveAsync returns without throwing. On failure it stays
            // open with the error, and IsSuccess stays false.
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SMTP settings save failed.");
            StatusIsError = true;
            StatusText = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    // Any edit to the server/credentials invalidates the previous successful
    // test — forces a fresh successful Test before Save is allowed again.
    partial void OnHostChanged(string value) => TestSucceeded = false;
    /// <summary>
    /// The generated setter calls these hooks only when the value actually differs, so re-entering
    /// the same value keeps the test valid.
    /// </summary>
    partial void OnPortChanged(int value) => TestSucceeded = false;
    partial void OnUsernameChanged(string value) => TestSucceeded = false;
    /// <summary>
    /// Clearing the box also voids the test, even though Snapshot then falls back to the saved
    /// password.
    /// </summary>
    partial void OnPasswordChanged(string value) => TestSucceeded = false;
    partial void OnFromAddressChanged(string value) => TestSucceeded = false;
    partial void OnFromNameChanged(string value) => TestSucceeded = false;
    partial void OnDomainChanged(string value) => TestSucceeded = false;
    partial void OnTargetNameChanged(string value) => TestSucceeded = false;
    /// <summary>
    /// Recipients count too, because the test email goes to them.
    /// </summary>
    partial void OnRecipientsChanged(string value) => TestSucceeded = false;
    partial void OnUseSecureChanged(bool value) => TestSucceeded = false;
    /// <summary>
    /// Switching transport voids the test, since Snapshot then picks the password differently.
    /// </summary>
    partial void OnUseCustomSmtpChanged(bool value) => TestSucceeded = false;
}
