using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartScheduler.App.ViewModels;
using SmartScheduler.Core.Licensing;

namespace SmartScheduler.App.ViewModels;

/// <summary>
/// SmartScheduler V2: the four primary pages — Dashboard, Schedules,
/// History, Settings. Only mirrors the licence state; a muted banner shows licence and cover notices.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;
    // licence-expired modal is shown at most once per launch
    private bool _expiredModalShown;
    private bool _coverExpiredPopupShown;

    public DashboardViewModel Dashboard { get; }
    public SchedulesViewModel Schedules { get; }
    public HistoryViewModel History { get; }
    public SettingsViewModel Settings { get; }

    [ObservableProperty] private object? currentViewModel;
    [ObservableProperty] private string activePage = "Dashboard";

    /// <summary>Mirrors the licence state from the licence service (read-only).</summary>
    [ObservableProperty] private LicenseStatus licenseStatus;
    [ObservableProperty] private string licenseBannerText = "";
    [ObservableProperty] private string licenseBannerBackground = "#FFFAE6";
    [ObservableProperty] private string licenseBannerForeground = "#6B5400";
    [ObservableProperty] private bool isLicenseBannerVisible;
    [ObservableProperty] private bool isAppLocked;
    // True until the first licence check resolves (avoids a false "locked" flash on launch).
    [ObservableProperty] private bool isLicenseChecking = true;

    public string WindowTitle => "SmartScheduler V2 - Version 2026.2 (Build 0004)";
    public string CopyrightText => $"Copyright {DateTime.Now.Year} TelnoRia. All rights reserved.";

    public MainWindowViewModel(DashboardViewModel dashboard, SchedulesViewModel schedules,
        HistoryViewModel history, SettingsViewModel settings, ILicenseService licenseService)
    {
        Dashboard = dashboard;
        Schedules = schedules;
        History = history;
        Settings = settings;
        _licenseService = licenseService;
        // After history is cleared the Dashboard must refresh.
        History.HistoryCleared += (_, _) => Dashboard.RequestRefresh();
        CurrentViewModel = Dashboard;
        // Subscribing before reading Current means a change arriving in between is still applied
        // afterwards rather than lost.
        _licenseService.StatusChanged += OnLicenseChanged;
        // apply the current licence status right away
        ApplyLicense(_licenseService.Current);
    }

    private void OnLicenseChanged(object? sender, LicenseInfo info)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Status changes may be raised off the UI thread, and the bound properties and dialogs
        // need it; with no Application the update runs inline.
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(new Action(() => ApplyLicense(info)), DispatcherPriority.Background);
        else ApplyLicense(info);
    }

    private void ApplyLicense(LicenseInfo info)
    {
        // Set before the Unknown check so the mirrored status stays current even while checking.
        LicenseStatus = info.Status;
        // status unknown (still checking) — stay unlocked and hide the banner so we never flash "locked"
        if (info.Status == LicenseStatus.Unknown)
        {
            IsLicenseChecking = true;
            IsAppLocked = false;
            IsLicenseBannerVisible = false;
            return;
        }
        IsLicenseChecking = false;
        // a resolved licence decides the lock directly
        IsAppLocked = !info.IsRunAllowed;

        switch (info.Status)
        {
            case LicenseStatus.Valid or LicenseStatus.ExpiringSoon or LicenseStatus.Expired:
                ApplyCoverNotice(info);
                break;
            case LicenseStatus.ReaderError:
                LicenseBannerBackground = "#FFFAE6"; LicenseBannerForeground = "#6B5400";
                LicenseBannerText = info.DisplayMessage;
                IsLicenseBannerVisible = true;
                break;
            case LicenseStatus.NotActivated or LicenseStatus.Deactivated or LicenseStatus.Blocked:
                LicenseBannerBackground = "#FDECEC"; LicenseBannerForeground = "#9A1F1F";
                LicenseBannerText = info.DisplayMessage;
                IsLicenseBannerVisible = true;
                // The flag is set before the modal is shown, so a status change handled while the
                // dialog is open cannot show a second one.
                if (!_expiredModalShown)
                {
                    _expiredModalShown = true;
                    MessageBox.Show(
                        info.DisplayMessage + "\n\nScheduled backups will not run until an active EldeNix product license is available.",
                        "SmartScheduler — active EldeNix license required",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                break;
            // Only visibility changes here; the previous text and colours stay in place.
            default:
                IsLicenseBannerVisible = false;
                break;
        }
    }

    /// <summary>
    /// Cover-layer notice: a muted amber banner;
    /// a modal warning fires once when the cover has expired.
    /// </summary>
    private void ApplyCoverNotice(LicenseInfo info)
    {
        var notice = info.CoverNotice;
        if (notice is null)
        {
            // A cover status without a notice also clears the text, unlike the default branch.
            IsLicenseBannerVisible = false;
            LicenseBannerText = "";
            return;
        }
        LicenseBannerBackground = "#FFFAE6"; LicenseBannerForeground = "#6B5400";
        LicenseBannerText = notice;
        IsLicenseBannerVisible = true;
        if (info.CoverState == CoverState.Expired && !_coverExpiredPopupShown)
        {
            _coverExpiredPopupShown = true;
            // Queued at Background priority so the banner update finishes first; with no
            // Application no popup appears, yet the flag still blocks later ones.
            _ = Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                MessageBox.Show(notice, "SmartScheduler — Smart Cover expired",
                    MessageBoxButton.OK, MessageBoxImage.Warning)), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// The refresh task is discarded, so switching pages never waits for data; Settings has no
    /// refresh.
    /// </summary>
    [RelayCommand] private void ShowDashboard() { CurrentViewModel = Dashboard; ActivePage = "Dashboard"; _ = Dashboard.RefreshAsync(); }
    [RelayCommand] private void ShowSchedules() { CurrentViewModel = Schedules; ActivePage = "Schedules"; _ = Schedules.RefreshAsync(); }
    [RelayCommand] private void ShowHistory() { CurrentViewModel = History; ActivePage = "History"; _ = History.RefreshAsync(); }
    [RelayCommand] private void ShowSettings() { CurrentViewModel = Settings; ActivePage = "Settings"; }
}
