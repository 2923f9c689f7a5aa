/*
 * Hosts BulkEditViewModel and supplies what it needs from a window: closing, yes/no confirmations
 * and a folder picker. When the view model raises RequestClose, IsSuccess becomes DialogResult
 * before Close, so the opener's ShowDialog returns true only on success. Confirm and
 * ConfirmSameBackupFile are delegates the view model calls; both show a warning box owned by this
 * window.
 */
using System.IO;
using System.Windows;
using Ookii.Dialogs.Wpf;
using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App.Views;

/// <summary>
/// Edits the ticked sections of several backup schedules at once; closes with DialogResult from
/// the view model's IsSuccess.
/// </summary>
public partial class BulkEditWindow : MahApps.Metro.Controls.MetroWindow
{
    private readonly BulkEditViewModel _viewModel;

    public BulkEditWindow(BulkEditViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.RequestClose += (_, _) =>
        {
            DialogResult = viewModel.IsSuccess;
            Close();
        };
        viewModel.Confirm = question => AskYesNo(question, "Edit schedules");
        viewModel.ConfirmSameBackupFile = message => AskYesNo(message, "Same backup file");
    }

    private bool AskYesNo(string message, string title) =>
        MessageBox.Show(this, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new VistaFolderBrowserDialog { Description = "Pick a folder for the backup output", UseDescriptionForTitle = true };
        // The picker starts at the current path only when that folder exists. Cancelling leaves
        // BackupPath unchanged.
        if (Directory.Exists(_viewModel.BackupPath)) dialog.SelectedPath = _viewModel.BackupPath;
        if (dialog.ShowDialog(this) == true) _viewModel.BackupPath = dialog.SelectedPath;
    }
}
