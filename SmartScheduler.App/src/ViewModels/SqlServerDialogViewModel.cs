using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data.Entities;

namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Add / Edit SQL Server connection dialog.
/// <b>Add does not need a name or description</b> — choose a server
/// (or type one), pick authentication, <b>Test</b>, then <b>Save</b>. Name + description
/// stay blank and can be filled in later from the list via In-Line Editing.
/// Test stores nothing: connection settings are applied to this form's state only
/// so an unsaved (or unstable) dialog cannot corrupt the protected list.
/// </summary>
public partial class SqlServerDialogViewModel : ObservableObject
{
    private readonly IServiceScopeFactoryAdapter _scopes;
    private readonly ILogger<SqlServerDialogViewModel> _logger;
    /// <summary>
    /// A null value puts the dialog in add mode; the same value is handed to the duplicate check,
    /// the test and the save.
    /// </summary>
    private int? _connectionId; // null = add mode

    public SqlServerDialogViewModel(IServiceScopeFactoryAdapter scopes, ILogger<SqlServerDialogViewModel> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>Local instances discovered at dialog open.</summary>
    public ObservableCollection<string> LocalInstances { get; } = new();

    public bool IsEdit => _connectionId.HasValue;

    public bool HasTestStatus => !string.IsNullOrEmpty(TestStatus);

    /// <summary>Save/OK is only enabled when Test() succeeded for the current form state.</summary>
    public bool CanSave => TestSucceeded && !IsBusy;

    [ObservableProperty]
    private string title = "Add SQL Server";

    [ObservableProperty]
    private string serverName = "";

    [ObservableProperty]
    private bool useWindowsAuth = true;

    [ObservableProperty]
    private string username = "";

    [ObservableProperty]
    private string password = "";

    /// <summary>True when the edited connection already has an encrypted password saved.</summary>
    [ObservableProperty]
    private bool hasSavedPassword;

    /// <summary>Hint shown under the password box on Edit.</summary>
    public string PasswordHint =>
        IsEdit && HasSavedPassword
            ? "Leave the password blank to keep the one already saved."
            : "";

    [ObservableProperty]
    private string testStatus = "";

    [ObservableProperty]
    private bool testStatusIsError;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>True after a successful Test() for the current values; saving requires it again.</summary>
    [ObservableProperty]
    private bool testSucceeded;

    [ObservableProperty]
    private bool isSuccess;

    public event EventHandler? RequestClose;

    /// <summary>
    /// Any change to a connection field clears TestSucceeded, which makes Save need a new Test.
    /// </summary>
    partial void OnServerNameChanged(string value) => FieldsChanged();
    partial void OnUseWindowsAuthChanged(bool value) => FieldsChanged();
    partial void OnUsernameChanged(string value) => FieldsChanged();
    partial void OnPasswordChanged(string value) => FieldsChanged();
    partial void OnHasSavedPasswordChanged(bool value) => OnPropertyChanged(nameof(PasswordHint));
    partial void OnTestStatusChanged(string value) => OnPropertyChanged(nameof(HasTestStatus));
    /// <summary>
    /// CanSave is computed, so it gets no change notification of its own and must be raised from
    /// both of its inputs.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanSave));
    partial void OnTestSucceededChanged(bool value) => OnPropertyChanged(nameof(CanSave));

    /// <summary>Any edit after a passed test forces a fresh Test() before Save.</summary>
    private void FieldsChanged()
    {
        if (IsBusy) return;
        TestSucceeded = false;
    }

    public async Task InitializeForAddAsync()
    {
        _connectionId = null;
        Title = "Add SQL Server";
        // IsEdit and PasswordHint read _connectionId, which is a plain field, so the UI only
        // learns of the change here.
        OnPropertyChanged(nameof(IsEdit));
        OnPropertyChanged(nameof(PasswordHint));

        using var scope = _scopes.CreateScope();
        var svc = scope.GetRequiredService<SqlServerConnectionService>();
        var saved = await svc.ListAsync();
        // This must fill LocalInstances before the default server is picked from it below.
        LoadLocalInstances();
        // Default server = first local instance that is neither the locator default nor already saved; else blank.
        ServerName =
            LocalInstances.FirstOrDefault(
                i => !SqlServerNames.SameServer(i, svc.DefaultServerName) &&
                     !saved.Any(s => SqlServerNames.SameServer(s.ServerName, i)))
            ?? "";
        // When ServerName ends up unchanged, its setter raises nothing, so TestSucceeded is
        // cleared here as well.
        TestSucceeded = false;
    }

    public async Task InitializeForEditAsync(int connectionId)
    {
        _connectionId = connectionId;
        Title = "Edit SQL Server";
        OnPropertyChanged(nameof(IsEdit));
        LoadLocalInstances();

        using var scope = _scopes.CreateScope();
        var svc = scope.GetRequiredService<SqlServerConnectionService>();
        var row = await svc.GetAsync(connectionId);
        // For a deleted row, the form keeps its earlier values and Title still says Edit; only the
        // red status tells the user.
        if (row is null)
        {
            TestStatusIsError = true;
            TestStatus = "This SQL Server was removed. Close the window and refresh the list.";
            return;
        }

        ServerName = row.ServerName;
        UseWindowsAuth = row.UseWindowsAuth;
        Username = row.Username ?? "";
        Password = ""; // never loaded — blank means keep saved encrypted credential
        // Any non-empty stored value counts as a saved password. This drives PasswordHint.
        HasSavedPassword = !string.IsNullOrEmpty(row.PasswordProtected);
        // Save still requires a fresh Test() of the current form.
        TestSucceeded = false;
        // HasSavedPassword may not change (false to false), so its handler may not fire. IsEdit
        // has changed, so the hint is raised here directly.
        OnPropertyChanged(nameof(PasswordHint));
    }

    private void LoadLocalInstances()
    {
        // This is cleared first so that initialising the dialog again does not add the instances
        // twice.
        LocalInstances.Clear();
        foreach (var instance in SqlInstanceLocator.ListLocalInstances())
            LocalInstances.Add(instance);
    }

    /// <summary>
    /// Test the current values only (no DB rows touched). The stability wrapper
    /// inside <see cref="SqlServerConnectionService.TestAsync"/> means a third-party
    /// crash becomes a red status line instead of killing the app.
    /// </summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        // This stops a second click from starting a test while one is still running.
        if (IsBusy) return;

        if (string.IsNullOrWhiteSpace(ServerName))
        {
            TestStatusIsError = true;
            TestStatus = "Enter the SQL Server name first.";
            return;
        }

        // Only a username is required for SQL login. A blank password is passed on, and on Edit it
        // means keep the saved one.
        if (!UseWindowsAuth && string.IsNullOrWhiteSpace(Username))
        {
            TestStatusIsError = true;
            TestStatus = "Enter the SQL Server username, or tick Use Windows login.";
            return;
        }

        // IsBusy is set before the first await. This blocks re-entry and disables Save while the
        // test runs.
        IsBusy = true;
        TestStatusIsError = false;
        TestStatus = $"Connecting to {ServerName.Trim()}...";
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SqlServerConnectionService>();

            // Don't bother testing a name that is already saved.
            var duplicate = await svc.CheckDuplicateAsync(_connectionId, ServerName.Trim());
            // A non-null result is the message to show; in that case no connection is attempted.
            if (duplicate is not null)
            {
                TestSucceeded = false;
                TestStatusIsError = true;
                TestStatus = duplicate;
                return;
            }

            var tested = (ServerName, UseWindowsAuth, Username, Password);
            var result = await svc.TestAsync(_connectionId, ServerName.Trim(), UseWindowsAuth, Username, Password);
            // A pass counts only for the values tested; an edit made while the test ran voids it.
            TestSucceeded = result.Success && tested == (ServerName, UseWindowsAuth, Username, Password);
            TestStatusIsError = !result.Success;
            TestStatus = result.Message;
        }
        catch (Exception ex)
        {
            // TestAsync already handles unstable calls; anything reaching here is unexpected.
            _logger.LogWarning(ex, "SQL Server test crashed.");
            TestSucceeded = false;
            TestStatusIsError = true;
            TestStatus = "Test failed: " + ex.Message;
        }
        finally
        {
            // Clearing IsBusy raises CanSave, so Save turns on only when the test has passed.
            IsBusy = false;
        }
    }

    /// <summary>Save only after a successful Test() for the current form state.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // The command has no CanExecute, so the same condition is checked again here.
        if (!CanSave) return;

        IsBusy = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SqlServerConnectionService>();
            var result = await svc.SaveAsync(_connectionId, ServerName, UseWindowsAuth, Username, Password);
            // A failed save leaves TestSucceeded as it was, so Save can be retried without another
            // test.
            if (!result.Saved)
            {
                TestStatusIsError = true;
                TestStatus = result.Error ?? "Could not save.";
                return;
            }
            // IsSuccess is set before RequestClose so the handler can tell a save from a cancel.
            IsSuccess = true;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not save the SQL Server.");
            TestStatusIsError = true;
            TestStatus = "Could not save: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel leaves IsSuccess false.
        RequestClose?.Invoke(this, EventArgs.Empty);
    }
}
