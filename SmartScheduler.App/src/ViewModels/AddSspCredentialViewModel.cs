/*
 * View model for a dialog that gathers SSP connection details, checks them and passes them to
 * SspCredentialService, which is resolved from a new scope on each attempt. Choosing an
 * environment copies its base URL into SspBaseUrl and may rename the credential. The custom choice
 * only sets IsCustomUrl and keeps the current URL. ConnectAsync reports progress and outcome
 * through IsBusy and StatusMessage and raises RequestClose on success; Cancel raises it too.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartScheduler.Core.Ssp;

namespace SmartScheduler.App.ViewModels;

public partial class AddSspCredentialViewModel : ObservableObject
{
    private readonly IServiceScopeFactoryAdapter _scopes;

    public AddSspCredentialViewModel(IServiceScopeFactoryAdapter scopes)
    {
        _scopes = scopes;
        // Setting the property rather than the field runs OnSelectedEnvironmentChanged, so
        // SspBaseUrl starts as the first choice's URL.
        SelectedEnvironment = EnvironmentChoices[0]; // Production
    }

    public IReadOnlyList<SspEnvironmentChoice> EnvironmentChoices { get; } = new[]
    {
        new SspEnvironmentChoice("Production", "https://ssp.provider.example"),
        new SspEnvironmentChoice("Staging",    "https://ssp-staging.provider.example"),
        new SspEnvironmentChoice("Custom URL…", null)
    };

    [ObservableProperty] private SspEnvironmentChoice selectedEnvironment;
    [ObservableProperty] private bool isCustomUrl;

    [ObservableProperty] private string name = "Production SSP";
    [ObservableProperty] private string sspBaseUrl = "https://";
    [ObservableProperty] private string email = "";
    /// <summary>
    /// Plain property with no change notification, unlike the fields around it.
    /// </summary>
    public string Password { get; set; } = "";
    [ObservableProperty] private string tokenName = $"SmartScheduler-{Environment.MachineName}";
    [ObservableProperty] private string description = "";

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private bool isSuccess;

    public event EventHandler? RequestClose;

    partial void OnSelectedEnvironmentChanged(SspEnvironmentChoice value)
    {
        if (value is null) return;
        if (value.BaseUrl is null)
        {
            IsCustomUrl = true;
        }
        else
        {
            IsCustomUrl = false;
            // Example: picking Staging replaces any typed URL with the staging address, and a Name
            // still at "Production SSP" becomes "Staging SSP".
            SspBaseUrl = value.BaseUrl;
            // If the user hasn't typed a custom name yet, suggest one based on the environment.
            if (string.IsNullOrWhiteSpace(Name) || Name is "Production SSP" or "Staging SSP")
                Name = $"{value.Display} SSP";
        }
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        StatusMessage = "";
        // Validation failures return before IsBusy is set, so they only change StatusMessage.
        if (string.IsNullOrWhiteSpace(SspBaseUrl) || !Uri.TryCreate(SspBaseUrl, UriKind.Absolute, out _))
        {
            StatusMessage = "Please enter a valid SSP base URL, e.g. https://ssp.company.example";
            return;
        }
        if (string.IsNullOrWhiteSpace(Email)) { StatusMessage = "Email is required."; return; }
        if (string.IsNullOrWhiteSpace(Password)) { StatusMessage = "Password is required."; return; }

        IsBusy = true;
        StatusMessage = "Connecting to SSP...";
        try
        {
            // The scope is disposed when the method leaves this block, so the service lives only
            // for this one request.
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SspCredentialService>();
            var result = await svc.ConnectAsync(new ConnectSspRequest(Name, SspBaseUrl, Email, Password, TokenName, Description));
            if (result.Success)
            {
                IsSuccess = true;
                StatusMessage = $"Connected. Saved credential id {result.CredentialId}.";
                // Only success closes the dialog; a failure keeps it open with the error shown.
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                StatusMessage = "Failed: " + result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the scope or the service become the same status text instead of
            // escaping the command.
            StatusMessage = "Failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A null BaseUrl marks the choice where the user enters the URL.
/// </summary>
public sealed record SspEnvironmentChoice(string Display, string? BaseUrl);
