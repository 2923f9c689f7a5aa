/*
 * Puts a system-tray icon up for the WPF app, with a context menu to show the main window, pause
 * or resume the scheduler, and quit. Initialize must run first: it moves to the UI dispatcher if
 * needed, loads the embedded icon, builds the menu, wires click handlers and subscribes to
 * SchedulerHost pause changes so the Pause/Resume items and tooltip follow its state. IsAvailable
 * becomes true only when that setup completes; any failure is logged and shown in a message box
 * rather than thrown. Dispose releases both the tray icon and the loaded icon.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Scheduling;
using Application = System.Windows.Application;
using Icon = System.Drawing.Icon;

namespace SmartScheduler.App.Services;

public class TrayService : IDisposable
{
    private readonly IServiceProvider _services;
    private readonly ILogger<TrayService> _logger;
    private H.NotifyIcon.TaskbarIcon? _icon;
    private Icon? _applicationIcon;
    private System.Windows.Controls.MenuItem? _pauseItem;
    private System.Windows.Controls.MenuItem? _resumeItem;

    /// <summary>True once the tray icon is up; while false, closing the main window ends the app.</summary>
    public bool IsAvailable { get; private set; }

    public TrayService(IServiceProvider services, ILogger<TrayService> logger)
    {
        _services = services;
        _logger = logger;
    }

    public void Initialize()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no current Application the dispatcher is null, so setup simply runs on the calling
        // thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so Initialize returns only after setup has finished and
            // IsAvailable already reflects the outcome.
            dispatcher.Invoke(InitializeInternal);
            return;
        }
        InitializeInternal();
    }

    private void InitializeInternal()
    {
        try
        {
            _applicationIcon = LoadApplicationIcon();

            _icon = new H.NotifyIcon.TaskbarIcon
            {
                ToolTipText = "SmartScheduler V2",
                Visibility = Visibility.Visible,
                // Assign the application icon explicitly to the tray icon.
                Icon = _applicationIcon,
            };

            BuildContextMenu();

            // Left-click also shows the app (a convenience on top of double-click).
            _icon.TrayMouseDoubleClick += (_, _) => ShowMainWindow();
            _icon.TrayLeftMouseUp += (_, _) => ShowMainWindow();

            _icon.ForceCreate(true);

            // Keep the Pause/Resume item in sync whenever the scheduler is paused/resumed
            // from somewhere else.
            var host = _services.GetService<SchedulerHost>();
            if (host is not null)
            {
                // The event can be raised off the UI thread, so the menu and tooltip changes are
                // marshalled to the dispatcher before touching WPF objects.
                host.PausedStateChanged += (_, paused) =>
                    Application.Current.Dispatcher.Invoke(() => UpdatePauseMenuState(paused));
                // The event reports only later changes, so the current state is applied once here
                // to start in sync.
                UpdatePauseMenuState(host.IsPaused);
            }
            // Reached only if nothing above threw; the toast below has its own catch, so a failed
            // notification cannot undo this.
            IsAvailable = true;
            _logger.LogInformation("Tray icon initialised.");

            // Start-up nudge: a Windows toast can't be hidden in the system-tray
            // overflow (^) area, so it's a reliable way for someone who launches the
            // app and sees nothing to discover where it went.
            try
            {
                _icon.ShowNotification(
                    title: "SmartScheduler is running",
                    message: "Click the up-arrow (^) on the taskbar to find me, then drag the icon out to pin it.",
                    icon: H.NotifyIcon.Core.NotificationIcon.Info);
            }
            catch (Exception toastEx)
            {
                _logger.LogDebug(toastEx, "Could not show first-run toast (not fatal).");
            }
        }
        catch (Exception ex)
        {
            // IsAvailable stays false on this path, which is what makes closing the main window
            // end the app.
            _logger.LogError(ex, "Could not create tray icon. App will still work but X = real close.");
            // Surface it so the user can see why the icon isn't appearing.
            try
            {
                MessageBox.Show(
                    "Could not create the system-tray icon.\n\n" + ex.Message +
                    "\n\nSmartScheduler will still run, but the X button will now fully exit the app (no minimize-to-tray). Please report this with the log file in " + AppContext.BaseDirectory + ".",
                    "SmartScheduler — tray icon error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch { /* can't show UI either; nothing more to do */ }
        }
    }

    private static Icon LoadApplicationIcon()
    {
        var iconResource = Application.GetResourceStream(new Uri(
            "pack://application:,,,/SmartScheduler.App;component/Resources/smart-scheduler-app-icon.ico",
            UriKind.Absolute))
            ?? throw new InvalidOperationException("The SmartScheduler application icon resource is missing.");

        // The stream and the first Icon are both disposed on return, so a clone is handed back to
        // keep a usable icon; the 32×32 size asks for that image from the .ico.
        using (iconResource.Stream)
        using (var icon = new Icon(iconResource.Stream, 32, 32))
            return (Icon)icon.Clone();
    }

    private void BuildContextMenu()
    {
        if (_icon is null) return;

        var menu = new System.Windows.Controls.ContextMenu();

        var showItem = new System.Windows.Controls.MenuItem { Header = "Show dashboard" };
        showItem.Click += (_, _) => ShowMainWindow();
        menu.Items.Add(showItem);
        menu.Items.Add(new System.Windows.Controls.Separator());

        _pauseItem = new System.Windows.Controls.MenuItem { Header = "Pause scheduler" };
        // An async lambda on a Click event cannot pass exceptions to the caller, which is why
        // PauseAsync and ResumeAsync catch and log their own failures.
        _pauseItem.Click += async (_, _) => await PauseAsync();
        menu.Items.Add(_pauseItem);

        // Resume starts collapsed and UpdatePauseMenuState always shows one of the two items and
        // hides the other, so only one is visible at a time.
        _resumeItem = new System.Windows.Controls.MenuItem { Header = "Resume scheduler", Visibility = Visibility.Collapsed };
        _resumeItem.Click += async (_, _) => await ResumeAsync();
        menu.Items.Add(_resumeItem);

        menu.Items.Add(new System.Windows.Controls.Separator());
        var quitItem = new System.Windows.Controls.MenuItem { Header = "Quit SmartScheduler" };
        quitItem.Click += (_, _) => QuitApp();
        menu.Items.Add(quitItem);

        _icon.ContextMenu = menu;
    }

    private void UpdatePauseMenuState(bool isPaused)
    {
        if (_pauseItem is not null) _pauseItem.Visibility = isPaused ? Visibility.Collapsed : Visibility.Visible;
        if (_resumeItem is not null) _resumeItem.Visibility = isPaused ? Visibility.Visible : Visibility.Collapsed;
        if (_icon is not null) _icon.ToolTipText = isPaused ? "SmartScheduler V2 (paused)" : "SmartScheduler V2";
    }

    private void ShowMainWindow()
    {
        var window = Application.Current.MainWindow;
        if (window is null) return;

        // ShowInTaskbar is set back to true so the window regains its taskbar button whenever it
        // is shown from the tray.
        if (!window.IsVisible) window.Show();
        window.ShowInTaskbar = true;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        // Turning Topmost on and straight off lifts the window above the others without leaving it
        // pinned on top.
        window.Topmost = true;
        window.Topmost = false;
    }

    private async Task PauseAsync()
    {
        var host = _services.GetService<SchedulerHost>();
        // If no SchedulerHost is registered the menu click does nothing.
        if (host is null) return;
        try { await host.PauseAllAsync(); }
        catch (Exception ex) { _logger.LogError(ex, "Pause failed."); }
    }

    private async Task ResumeAsync()
    {
        var host = _services.GetService<SchedulerHost>();
        if (host is null) return;
        try { await host.ResumeAllAsync(); }
        catch (Exception ex) { _logger.LogError(ex, "Resume failed."); }
    }

    public static void QuitApp()
    {
        // Shutdown is requested only when the current Application is App; otherwise this call is a
        // no-op.
        if (Application.Current is App app)
        {
            app.RequestRealShutdown();
        }
    }

    public void Dispose()
    {
        // Each dispose is guarded on its own so a failure with the tray icon still lets the
        // application icon be released, and nulling the fields makes a second Dispose harmless.
        try { _icon?.Dispose(); } catch { }
        _icon = null;
        try { _applicationIcon?.Dispose(); } catch { }
        _applicationIcon = null;
    }
}
