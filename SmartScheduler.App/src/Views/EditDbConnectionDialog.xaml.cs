using System.Windows;
using MahApps.Metro.Controls;
using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App.Views;

public partial class EditDbConnectionDialog : MetroWindow
{
    private readonly EditDbConnectionViewModel _viewModel;

    /// <summary>
    /// The view model arrives initialised from the current connection string, so the PasswordBox
    /// starts with its password. ShowDialog returns true only after a successful save.
    /// </summary>
    public EditDbConnectionDialog(EditDbConnectionViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        PasswordBoxControl.Password = viewModel.Password;
        viewModel.RequestClose += (_, _) => { DialogResult = viewModel.IsSuccess; Close(); };
    }

    // PasswordBox.Password cannot be bound, so every change is copied to the view model.
    private void PasswordBoxControl_PasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.Password = PasswordBoxControl.Password;
}
