using System.Windows.Controls;

namespace SmartScheduler.App.Views;

/// <summary>
/// The Dashboard page; its DataContext is the DashboardViewModel (MainWindow's page template),
/// which opens its own dialogs.
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
