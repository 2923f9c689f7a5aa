using System;
using System.Threading.Tasks;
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

    /// <summary>
    /// Runs an open dialog's loader; when it fails, shows the error and closes the dialog, so a
    /// form left empty or half-filled cannot be saved.
    /// </summary>
    public static async Task LoadOrCloseAsync(Window dialog, Func<Task> loader)
    {
        try { await loader(); }
        catch (Exception ex)
        {
            Show(dialog, dialog.Title, "The data for this window could not be loaded, so it closes. Nothing was changed.", ex.ToString());
            dialog.Close();
        }
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(DetailsTextBox.Text);
}
