using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App.Views;

public partial class AddSspCredentialDialog : MetroWindow
{
    public AddSspCredentialDialog(AddSspCredentialViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // RequestClose comes after a successful connect (IsSuccess true) or on Cancel.
        viewModel.RequestClose += (_, _) => { DialogResult = viewModel.IsSuccess; Close(); };
    }

    // The view model's Password is a plain property: the box's value is copied on each change.
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is AddSspCredentialViewModel vm && sender is PasswordBox box)
            vm.Password = box.Password;
    }
}
