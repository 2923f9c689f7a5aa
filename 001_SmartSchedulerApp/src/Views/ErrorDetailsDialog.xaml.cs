using System.Windows;

namespace SmartScheduler.App.Views;

/// <summary>A run's or an error's full text, read-only, with Copy to hand it on.</summary>
public partial class ErrorDetailsDialog : MahApps.Metro.Controls.MetroWindow
{
    private ErrorDetailsDialog(string title, string summary, string details)
    {
        InitializeComponent();
        Title = title;
        SummaryText.Text = summary;
        DetailsTextBox.Text = details;
    }

    /// <summary>Shows the dialog modally; a null owner leaves it unowned.</summary>
    public static void Show(Window? owner, string title, string summary, string details)
    {
        var dialog = new ErrorDetailsDialog(title, summary, details);
        if (owner is { IsVisible: true }) dialog.Owner = owner;
        dialog.ShowDialog();
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(DetailsTextBox.Text);
}
