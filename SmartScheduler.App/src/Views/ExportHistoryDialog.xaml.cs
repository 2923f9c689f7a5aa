/*
 * Collects the options for a history export and hands them back to the caller as one
 * ExportSelection. The constructor fills the schedule list and the default custom dates. The
 * Continue handler reads the format, status and schedule controls, then turns the chosen
 * date-range key into a time window. It sets Selection and closes the dialog only when that window
 * is valid. Otherwise the dialog stays open with a message in ValidationText.
 */
using System.Windows;
using System.Windows.Controls;
using SmartScheduler.Core.Time;

namespace SmartScheduler.App.Views;

public partial class ExportHistoryDialog : MahApps.Metro.Controls.MetroWindow
{
    public enum ReportFormat
    {
        Excel,
        Pdf
    }

    public enum StatusScope
    {
        All,
        Issues,
        Failed,
        Success
    }

    /// <summary>
    /// A null JobId means the export is not limited to one schedule.
    /// </summary>
    public sealed record ScheduleChoice(int? JobId, string DisplayName);

    /// <summary>
    /// Each label is the display text matching its value. Null dates mean the range has no bound on
    /// that side. EndExclusive is the day after the last day included.
    /// </summary>
    public sealed record ExportSelection(
        ReportFormat Format,
        string FormatLabel,
        StatusScope Status,
        string StatusLabel,
        int? JobId,
        string ScheduleLabel,
        DateTime? StartInclusive,
        DateTime? EndExclusive,
        string DateRangeLabel);

    /// <summary>
    /// Stays null until Continue builds a valid selection, so a cancelled or closed dialog leaves
    /// it null.
    /// </summary>
    public ExportSelection? Selection { get; private set; }

    public ExportHistoryDialog(IReadOnlyCollection<ScheduleChoice> schedules)
    {
        InitializeComponent();

        // Puts the unfiltered "All schedules" entry, with a null JobId, first. Selecting index 0
        // then makes it the default.
        var scheduleChoices = new List<ScheduleChoice> { new(null, "All schedules") };
        scheduleChoices.AddRange(schedules);
        ScheduleComboBox.ItemsSource = scheduleChoices;
        ScheduleComboBox.SelectedIndex = 0;
        // The default custom range covers seven calendar days, from today minus 6 through today.
        CustomStartDatePicker.SelectedDate = MalaysiaTime.Today.AddDays(-6);
        CustomEndDatePicker.SelectedDate = MalaysiaTime.Today;
    }

    private void DateRangeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early if the panel field is not yet assigned, which guards against selection
        // events raised while the XAML is still loading.
        if (CustomDatePanel is null)
        {
            return;
        }

        CustomDatePanel.Visibility = GetSelectedDateRangeKey() == "Custom"
            ? Visibility.Visible
            : Visibility.Collapsed;
        ValidationText.Text = "";
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = "";

        // Falls back to the unfiltered choice if nothing is selected, so a schedule is always
        // present.
        if (ScheduleComboBox.SelectedItem is not ScheduleChoice schedule)
        {
            schedule = new ScheduleChoice(null, "All schedules");
        }

        var status = GetStatusScope();
        var statusLabel = status switch
        {
            StatusScope.Issues => "Issues (failed + partial)",
            StatusScope.Failed => "Failed only",
            StatusScope.Success => "Successful only",
            _ => "All runs"
        };

        // On failure the validation text is already set. Returning here leaves the dialog open for
        // correction.
        if (!TryGetDateRange(out var startInclusive, out var endExclusive, out var dateRangeLabel))
        {
            return;
        }

        // The format is PDF only when RadioPdf is explicitly checked. A null or false value gives
        // Excel.
        Selection = new ExportSelection(
            Format: RadioPdf.IsChecked == true ? ReportFormat.Pdf : ReportFormat.Excel,
            FormatLabel: RadioPdf.IsChecked == true ? "PDF" : "Excel",
            Status: status,
            StatusLabel: statusLabel,
            JobId: schedule.JobId,
            ScheduleLabel: schedule.DisplayName,
            StartInclusive: startInclusive,
            EndExclusive: endExclusive,
            DateRangeLabel: dateRangeLabel);
        // Selection is assigned before DialogResult, because setting DialogResult closes the modal
        // dialog.
        DialogResult = true;
    }

    private bool TryGetDateRange(
        out DateTime? startInclusive,
        out DateTime? endExclusive,
        out string label)
    {
        var selectedKey = GetSelectedDateRangeKey();
        // The "All" key exports everything, with both bounds null.
        if (selectedKey == "All")
        {
            startInclusive = null;
            endExclusive = null;
            label = "All available history";
            return true;
        }

        if (selectedKey == "Custom")
        {
            if (CustomStartDatePicker.SelectedDate is not DateTime startSelectedDate
                || CustomEndDatePicker.SelectedDate is not DateTime endSelectedDate)
            {
                startInclusive = null;
                endExclusive = null;
                label = "";
                ValidationText.Text = "Choose both the From and To dates.";
                return false;
            }

            // Drops any time part so both ends are whole days.
            var startDate = startSelectedDate.Date;
            var endDate = endSelectedDate.Date;
            if (endDate < startDate)
            {
                startInclusive = null;
                endExclusive = null;
                label = "";
                ValidationText.Text = "The To date must be the same as or later than the From date.";
                return false;
            }

            startInclusive = startDate;
            // The end is exclusive, so picking the same From and To date gives a one-day window.
            endExclusive = endDate.AddDays(1);
            label = $"{startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}";
            return true;
        }

        // Any other key is read as a day count, and 30 is used when it does not parse. For key
        // "7", start is today minus 6 and the end is tomorrow, which covers seven days including
        // today.
        var days = int.TryParse(selectedKey, out var parsedDays) ? parsedDays : 30;
        startInclusive = MalaysiaTime.Today.AddDays(-(days - 1));
        endExclusive = MalaysiaTime.Today.AddDays(1);
        label = $"Last {days} days";
        return true;
    }

    private StatusScope GetStatusScope()
    {
        // The checks run in a fixed order, and the first checked button wins. If none is checked,
        // the result is All.
        if (RadioIssues.IsChecked == true)
        {
            return StatusScope.Issues;
        }
        if (RadioFailed.IsChecked == true)
        {
            return StatusScope.Failed;
        }
        if (RadioSuccess.IsChecked == true)
        {
            return StatusScope.Success;
        }
        return StatusScope.All;
    }

    private string GetSelectedDateRangeKey()
    {
        // Reads the Tag of the selected ComboBoxItem. It yields "30" when there is no item or no
        // Tag.
        return (DateRangeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "30";
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes the dialog without touching Selection.
        DialogResult = false;
    }
}
