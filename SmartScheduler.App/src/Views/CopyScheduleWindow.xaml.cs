using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App.Views;

/// <summary>
/// Copies one backup schedule to the databases ticked; closes with DialogResult from the view
/// model's IsSuccess.
/// </summary>
public partial class CopyScheduleWindow : MahApps.Metro.Controls.MetroWindow
{
    public CopyScheduleWindow(CopyScheduleViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += (_, _) =>
        {
            DialogResult = viewModel.IsSuccess;
            Close();
        };
    }
}
