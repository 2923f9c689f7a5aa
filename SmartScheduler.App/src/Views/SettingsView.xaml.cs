/*
 * Code-behind for the settings page. It fills SettingsViewModel's request callbacks with methods
 * that open dialogs for credentials, the database connection, the migration wizard and SQL Server
 * connections, and it clears the custom SMTP password box; on unload the callbacks are removed
 * again. Each dialog gets its view model from App.Services, and the window's owner is the hosting
 * window. After most dialogs close, the matching part of the settings view model is refreshed.
 * Credential checkbox clicks and password edits are forwarded to the view model, and a
 * triple-click on the version text opens the SMTP settings dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        Loaded += SettingsView_Loaded;
        Unloaded += SettingsView_Unloaded;
    }

    private void SettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            vm.AddCredentialRequested = OpenAddDialog;
            vm.EditDbConnectionRequested = OpenEditDbDialog;
            vm.OpenMigrationWizardRequested = OpenMigrationWizard;
            vm.ClearCustomSmtpPasswordRequested = ClearCustomSmtpPassword;
            vm.AddSqlServerRequested = OpenAddSqlServerDialog;
            vm.EditSqlServerRequested = OpenEditSqlServerDialog;
            // The SQL Server list refresh is started without awaiting, and the custom SMTP
            // password box is emptied on every load of the view.
            _ = vm.RefreshSqlServersAsync();
            ClearCustomSmtpPassword();
        }
    }

    private void SettingsView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            // A callback is removed only while it still points at this view's method, which leaves
            // any replacement set elsewhere intact.
            if (vm.AddCredentialRequested == OpenAddDialog) vm.AddCredentialRequested = null;
            if (vm.EditDbConnectionRequested == OpenEditDbDialog) vm.EditDbConnectionRequested = null;
            if (vm.OpenMigrationWizardRequested == OpenMigrationWizard) vm.OpenMigrationWizardRequested = null;
            if (vm.ClearCustomSmtpPasswordRequested == ClearCustomSmtpPassword) vm.ClearCustomSmtpPasswordRequested = null;
            if (vm.AddSqlServerRequested == OpenAddSqlServerDialog) vm.AddSqlServerRequested = null;
            if (vm.EditSqlServerRequested == OpenEditSqlServerDialog) vm.EditSqlServerRequested = null;
        }
    }

    /// <summary>
    /// Both paths share ShowSqlServerDialog; the loader is handed that dialog's own view model once
    /// the window is up.
    /// </summary>
    private void OpenAddSqlServerDialog() => ShowSqlServerDialog(vm => vm.InitializeForAddAsync());
    private void OpenEditSqlServerDialog(int connectionId) => ShowSqlServerDialog(vm => vm.InitializeForEditAsync(connectionId));

    private void ShowSqlServerDialog(Func<SqlServerDialogViewModel, Task> loader)
    {
        var dialogVm = App.Services.GetRequiredService<SqlServerDialogViewModel>();
        var dialog = new SqlServerDialog(dialogVm) { Owner = Window.GetWindow(this) };
        dialog.Loaded += async (_, _) => await ErrorDetailsDialog.LoadOrCloseAsync(dialog, () => loader(dialogVm));
        // The result of ShowDialog is ignored, so the SQL Server list is refreshed after every
        // close, including a cancel.
        dialog.ShowDialog();
        if (DataContext is SettingsViewModel settingsVm)
            _ = settingsVm.RefreshSqlServersAsync();
    }

    private void SqlServersGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is SettingsViewModel vm && vm.SelectedSqlServer != null)
            OpenEditSqlServerDialog(vm.SelectedSqlServer.ConnectionId);
    }

    private void OpenMigrationWizard()
    {
        // Nothing on the settings page is refreshed after the wizard closes.
        var window = new MigrationWizardWindow(App.Services.GetRequiredService<MigrationWizardViewModel>());
        window.Owner = Window.GetWindow(this);
        window.ShowDialog();
    }

    /// <summary>
    /// This is the only dialog here whose data loads before it opens. The method is async void, so
    /// an exception from InitializeAsync is caught here and shown instead of the dialog.
    /// </summary>
    private async void OpenEditDbDialog()
    {
        var vm = App.Services.GetRequiredService<EditDbConnectionViewModel>();
        try { await vm.InitializeAsync(); }
        catch (Exception ex)
        {
            ErrorDetailsDialog.Show(Window.GetWindow(this), "Database connection",
                "The connection settings could not be read, so the window did not open.", ex.ToString());
            return;
        }
        var dialog = new EditDbConnectionDialog(vm);
        dialog.Owner = Window.GetWindow(this);
        dialog.ShowDialog();
        // The connection display is refreshed whatever the dialog returned.
        if (DataContext is SettingsViewModel settingsVm)
            settingsVm.RefreshConnectionDisplay();
    }

    private void ActiveCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        // The credential comes from the clicked row's DataContext, and its current IsActive value
        // is passed to the view model.
        if (cb.DataContext is not SmartScheduler.Core.Data.Entities.SspCredential cred) return;
        if (DataContext is not SettingsViewModel vm) return;
        // A blank or whitespace name falls back to the id, so credential 7 with no name is
        // reported as "#7".
        var name = string.IsNullOrWhiteSpace(cred.Name) ? $"#{cred.CredentialId}" : cred.Name!;
        _ = vm.SetCredentialActiveAsync(cred.CredentialId, cred.IsActive, name);
    }

    private void CustomSmtpPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox pb) return;
        if (DataContext is not SettingsViewModel vm) return;
        // PasswordBox.Password is not a dependency property and cannot be bound, so each change is
        // copied into the view model here.
        vm.SmtpCustomPassword = pb.Password;
    }

    /// <summary>
    /// Runs on every load and whenever the view model calls ClearCustomSmtpPasswordRequested.
    /// </summary>
    private void ClearCustomSmtpPassword() => CustomSmtpPasswordBox.Clear();

    private void ExpiryDailyCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        if (cb.DataContext is not SmartScheduler.Core.Data.Entities.SspCredential cred) return;
        if (DataContext is not SettingsViewModel vm) return;

        var name = string.IsNullOrWhiteSpace(cred.Name) ? $"#{cred.CredentialId}" : cred.Name!;
        // Same row lookup and name fallback as the active checkbox, but NotifyExpiryDaily is
        // passed on.
        _ = vm.SetCredentialExpiryDailyAsync(cred.CredentialId, cred.NotifyExpiryDaily, name);
    }

    /// <summary>
    /// The hidden admin SMTP dialog: a triple-click on the version text opens it with the saved
    /// profile loaded; after a save the e-mail card re-reads the settings.
    /// </summary>
    private async void VersionText_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The first two clicks of a sequence return here, and so does any click count above three.
        if (e.ClickCount != 3) return;
        var vm = App.Services.GetRequiredService<SmtpSettingsViewModel>();
        try { await vm.LoadAsync(); } catch { /* the dialog shows the built-in defaults */ }
        var dialog = new SmtpSettingsDialog(vm) { Owner = Window.GetWindow(this) };
        // Unlike the other dialogs here, the refresh runs only after a successful save, and it is
        // awaited.
        if (dialog.ShowDialog() == true && DataContext is SettingsViewModel settingsVm)
            await settingsVm.RefreshSmtpDisplayAsync();
    }

    private void OpenAddDialog()
    {
        var window = new AddSspCredentialDialog(App.Services.GetRequiredService<AddSspCredentialViewModel>());
        window.Owner = Window.GetWindow(this);
        window.ShowDialog();
        // The credential list is refreshed after every close, whether or not a credential was
        // added.
        if (DataContext is SettingsViewModel vm)
            _ = vm.RefreshCredentialsAsync();
    }
}
