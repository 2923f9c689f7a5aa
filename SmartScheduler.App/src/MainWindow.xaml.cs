using System.ComponentModel;
using SmartScheduler.App.Services;
using SmartScheduler.App.ViewModels;

namespace SmartScheduler.App;

/// <summary>
/// The shell: sidebar, licence banner and lock overlay around the current page. Closing it hides
/// it to the tray, unless a real shutdown was asked or the tray icon failed to start (then the
/// close ends the app, asking first while a backup runs).
/// </summary>
public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
{
    private readonly TrayService _tray;

    public MainWindow(MainWindowViewModel viewModel, TrayService tray)
    {
        InitializeComponent();
        DataContext = viewModel;
        _tray = tray;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (System.Windows.Application.Current is App { IsRealShutdownRequested: false } app)
        {
            e.Cancel = true;
            if (_tray.IsAvailable)
                Hide();
            else
                // Shutdown closes every window, which may not start inside this Closing handler.
                Dispatcher.BeginInvoke(new Action(app.RequestRealShutdown));
            return;
        }
        base.OnClosing(e);
    }
}
