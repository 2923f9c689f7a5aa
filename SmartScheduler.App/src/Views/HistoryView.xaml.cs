/*
 * Code-behind for the history view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace SmartScheduler.App.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }
}
