/*
 * Window for adding or editing a SQL Server connection; it closes when the view model raises
 * RequestClose, and its password box is copied into the view model by hand.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App.Views;

public partial class SqlServerDialog : MetroWindow
{
    private readonly SqlServerDialogViewModel _viewModel;

    public SqlServerDialog(SqlServerDialogViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        _viewModel.RequestClose += (_, _) =>
        {
            // DialogResult follows IsSuccess, so ShowDialog returns false on failure. SettingsView
            // refreshes its list either way.
            DialogResult = _viewModel.IsSuccess;
            Close();
        };
    }

    private void PasswordBoxControl_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox pb)
            _viewModel.Password = pb.Password;
    }
}
