/*
 * Shows a modal summary of a finished export: the record count, the labels of the filters used and
 * the output file path. The constructor is private, so callers go through ShowResult. ShowResult
 * builds the window, attaches an owner when one is given and blocks until it is closed.
 */
using System.Windows;

namespace SmartScheduler.App.Views;

public partial class ExportSuccessDialog : MahApps.Metro.Controls.MetroWindow
{
    private ExportSuccessDialog(
        int recordCount,
        string formatLabel,
        string statusLabel,
        string scheduleLabel,
        string dateRangeLabel,
        string filePath)
    {
        InitializeComponent();
        // "N0" adds group separators with no decimals, so under en-US a count of 12345 shows as
        // "12,345".
        RecordsText.Text = recordCount.ToString("N0");
        FormatText.Text = formatLabel;
        StatusFilterText.Text = statusLabel;
        ScheduleFilterText.Text = scheduleLabel;
        DateFilterText.Text = dateRangeLabel;
        FilePathTextBox.Text = filePath;
    }

    public static void ShowResult(
        Window? owner,
        int recordCount,
        string formatLabel,
        string statusLabel,
        string scheduleLabel,
        string dateRangeLabel,
        string filePath)
    {
        var dialog = new ExportSuccessDialog(
            recordCount,
            formatLabel,
            statusLabel,
            scheduleLabel,
            dateRangeLabel,
            filePath);
        // A null owner is allowed, and the window is then shown without an owner.
        if (owner is not null)
        {
            dialog.Owner = owner;
        }
        dialog.ShowDialog();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
