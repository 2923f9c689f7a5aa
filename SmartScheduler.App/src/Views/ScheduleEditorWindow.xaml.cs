/*
 * Hosts the schedule editor around its view model. The window supplies the parts that need UI:
 * closing with a result, a Yes/No confirmation and folder pickers. The view model raises
 * RequestClose and calls ConfirmSameBackupFile, and the window answers with DialogResult and a
 * message box.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using Ookii.Dialogs.Wpf;
using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App.Views;

public partial class ScheduleEditorWindow : MahApps.Metro.Controls.MetroWindow
{
    private readonly ScheduleEditorViewModel _viewModel;

    public ScheduleEditorWindow(ScheduleEditorViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // DialogResult is set from IsSuccess before closing so that ShowDialog returns that
        // outcome. WPF allows setting DialogResult only on a window opened with ShowDialog.
        _viewModel.RequestClose += (_, _) =>
        {
            DialogResult = _viewModel.IsSuccess;
            Close();
        };
        // Returns true only when the user answers Yes. Closing the box counts as No.
        _viewModel.ConfirmSameBackupFile = message =>
            MessageBox.Show(
                this,
                message,
                "Same backup file",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Reads the view model's IsSuccess when requested, so it reflects the state at that moment.
    /// </summary>
    public bool SavedSuccessfully => _viewModel.IsSuccess;

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new VistaFolderBrowserDialog
        {
            Description = "Pick a folder for the backup output",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        // Starts the picker at the current backup path only when it names an existing folder.
        if (!string.IsNullOrWhiteSpace(_viewModel.BackupPath) && Directory.Exists(_viewModel.BackupPath))
        {
            dialog.SelectedPath = _viewModel.BackupPath;
        }

        // The path changes only when the picker returns true, so a cancelled picker keeps the old
        // value.
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.BackupPath = dialog.SelectedPath;
        }
    }

    private void BrowseSourceFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new VistaFolderBrowserDialog
        {
            Description = "Pick the folder to scan for files to upload",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        // Works like the backup picker, but reads and writes SourceFolderPath.
        if (!string.IsNullOrWhiteSpace(_viewModel.SourceFolderPath) && Directory.Exists(_viewModel.SourceFolderPath))
        {
            dialog.SelectedPath = _viewModel.SourceFolderPath;
        }

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.SourceFolderPath = dialog.SelectedPath;
        }
    }

}
