/*
 * Window for the SMTP notification settings; the view model's RequestClose event closes it. The
 * password is synced by hand: the box starts with the view model's value, and each change is
 * pushed back. The show-password checkbox swaps the password box for a plain text box and copies
 * the text across in both directions.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App.Views;

public partial class SmtpSettingsDialog : MetroWindow
{
    private readonly SmtpSettingsViewModel _viewModel;

    public SmtpSettingsDialog(SmtpSettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // _viewModel is assigned first because setting Password here can raise PasswordChanged,
        // and its handler writes to _viewModel.
        PasswordBoxControl.Password = viewModel.Password;

        _viewModel.RequestClose += (_, _) =>
        {
            if (_viewModel.IsSuccess)
            {
                // DialogResult is set only on success. Otherwise the window closes with no result,
                // so ShowDialog returns false and the caller skips its refresh.
                DialogResult = true;
                MessageBox.Show(
                    "SMTP notification settings saved.\n\nFailure reports will now be emailed to the configured recipients when scheduled backups fail.",
                    "Saved",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            Close();
        };
    }

    private void PasswordBoxControl_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox pb)
        {
            _viewModel.Password = pb.Password;
        }
    }

    private void ShowPasswordCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // The current password is copied into the text box before the swap, so the visible text
        // matches it.
        VisiblePasswordTextBox.Text = PasswordBoxControl.Password;
        PasswordBoxControl.Visibility = Visibility.Hidden;
        VisiblePasswordTextBox.Visibility = Visibility.Visible;
        ShowPasswordCheckBox.Content = "Hide password";
        VisiblePasswordTextBox.Focus();
        VisiblePasswordTextBox.CaretIndex = VisiblePasswordTextBox.Text.Length;
    }

    private void ShowPasswordCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        // Edits made in the visible text box reach the view model only through this copy, which
        // raises PasswordChanged on the password box.
        PasswordBoxControl.Password = VisiblePasswordTextBox.Text;
        VisiblePasswordTextBox.Visibility = Visibility.Hidden;
        PasswordBoxControl.Visibility = Visibility.Visible;
        ShowPasswordCheckBox.Content = "Show password";
        PasswordBoxControl.Focus();
    }
}
