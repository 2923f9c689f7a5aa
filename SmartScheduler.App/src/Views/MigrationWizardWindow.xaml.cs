/*
 * Hosts the migration wizard, with the view model driving its state and the window closing when
 * the view model asks.
 */
using System.Windows;
using System.Windows.Controls;
using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App.Views;

public partial class MigrationWizardWindow : MahApps.Metro.Controls.MetroWindow
{
    private readonly MigrationWizardViewModel _viewModel;

    public MigrationWizardWindow(MigrationWizardViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.RequestClose += (_, _) => Close();
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so each change is copied into the view model by
    /// hand.
    /// </summary>
    private void PasswordBoxControl_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            _viewModel.Password = passwordBox.Password;
        }
    }
}
