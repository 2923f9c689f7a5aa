/*
 * Backs a WPF settings window through CommunityToolkit observable properties and relay commands,
 * grouped into cards: database and SQL Server connections, license, email alerts, log retention,
 * simultaneous jobs, SSP storage alerts, theme, auto-start, schedule import and export, and
 * updates. The constructor copies display values from configuration, then starts each card's async
 * loader without awaiting it; each loader opens its own service scope and fills the bound
 * properties. The editable cards' loaders also record a saved baseline, and the live fields are
 * compared with it to drive the "Unsaved changes" text and whether Save is enabled. Suppress flags
 * stop values set in code from counting as user edits or being written straight back. The shared
 * IsBusy flag guards most long commands, while the email and retention cards use their own busy
 * flags, and dialogs the view must open are requested through Action properties that the window
 * sets.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SmartScheduler.App.Services;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Execution;
using SmartScheduler.Core.Notifications;
using SmartScheduler.Core.Portability;
using SmartScheduler.Core.Preferences;
using SmartScheduler.Core.Scheduling;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;
using SmartScheduler.Core.Updates;
using SmartScheduler.Core.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace SmartScheduler.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Read once in the constructor for the connection-string display; RefreshConnectionDisplay
    /// later rereads appsettings.json itself instead of going back through this configuration.
    /// </summary>
    private readonly IConfiguration _config;
    /// <summary>
    /// Every service call opens a short-lived scope from this adapter and disposes it when the call
    /// ends, so each load, test or save resolves its own service instances.
    /// </summary>
    private readonly IServiceScopeFactoryAdapter _scopes;
    /// <summary>
    /// Used by OnStartWithWindowsChanged, whose Enable or Disable result decides whether the toggle
    /// is reverted by rereading IsEnabled.
    /// </summary>
    private readonly AutoStartService _autoStart;
    /// <summary>
    /// Supplies the license shown at construction; its StatusChanged event keeps the license card
    /// current afterwards, and RefreshLicenseAsync asks it to check again.
    /// </summary>
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Coordinator shared with running jobs: it loads and saves the limit, and its StateChanged
    /// event keeps the live counts on the job card current.
    /// </summary>
    private readonly JobConcurrencyCoordinator _jobConcurrency;
    /// <summary>
    /// Lists the theme choices for the picker and applies a chosen theme at once; the choice is
    /// saved separately through UiPreferences.
    /// </summary>
    private readonly AppThemeService _themeService;
    /// <summary>
    /// Injected preferences hold the theme key and the last update check time; the auto-refresh
    /// flag is instead read and written through a UiPreferences resolved from a new scope.
    /// </summary>
    private readonly UiPreferences _uiPreferences;
    private readonly ILogger<SettingsViewModel> _logger;
    /// <summary>
    /// Set while code assigns StartWithWindows, so the change hook does not call Enable or Disable
    /// for a value that only mirrors the current state.
    /// </summary>
    private bool _suppressAutoStartHandler;
    /// <summary>
    /// These display strings are assigned in the constructor before the view can bind, so the
    /// null-forgiving initializers are never what the UI shows.
    /// </summary>
    [ObservableProperty] private string schedulerDbDisplay = null!;
    [ObservableProperty] private string backupServerConnectionString = null!;
    [ObservableProperty] private string backupServerSummary = "";
    [ObservableProperty] private string appsettingsPath = null!;
    /// <summary>
    /// Selected row in the SQL Server grid; the edit, test and remove commands act on it and return
    /// at once while it is null.
    /// </summary>
    [ObservableProperty] private SqlServerConnectionInfo? selectedSqlServer;
    /// <summary>
    /// Selected row in the SSP connection grid; the test and delete commands return at once while
    /// it is null.
    /// </summary>
    [ObservableProperty] private SspCredential? selectedCredential;
    /// <summary>
    /// One status line shared by every card's commands; whichever command writes last decides what
    /// the user sees.
    /// </summary>
    [ObservableProperty] private string statusText = "Ready";
    /// <summary>
    /// Shared busy flag for most long-running commands; each change re-raises the job-limit and
    /// SSP-alert enablement properties through OnIsBusyChanged.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Product name, version and build are fixed strings set in the constructor; LastUpdateCheck
    /// comes from saved preferences and is restamped after the updater launches.
    /// </summary>
    [ObservableProperty] private string productName = null!;
    [ObservableProperty] private string currentVersion = null!;
    [ObservableProperty] private string currentBuild = null!;
    [ObservableProperty] private string lastUpdateCheck = "Never";
    /// <summary>
    /// Starts as the auto-start state read at construction; user changes go through
    /// OnStartWithWindowsChanged, which can revert it.
    /// </summary>
    [ObservableProperty] private bool startWithWindows;

    /// <summary>SQL Server connections shown in the grid.</summary>
    public ObservableCollection<SqlServerConnectionInfo> SqlServers { get; } = new();

    /// <summary>
    /// Fires when the "Add connection" button is clicked. The window
    /// subscribes and opens the popup dialog modally.
    /// </summary>
    public Action? AddSqlServerRequested { get; set; }

    /// <summary>Fires with the connection id when "Edit selected" is clicked.</summary>
    public Action<int>? EditSqlServerRequested { get; set; }
    /// <summary>
    /// Placeholder text shown until ApplyLicense runs, which the constructor does straight away
    /// with the service's current info; the color fields are hex strings bound directly by the
    /// view.
    /// </summary>
    [ObservableProperty] private string licenseStatusText = "Reading...";
    [ObservableProperty] private string licenseStatusColor = "#7A7E89";
    [ObservableProperty] private string licenseAccessSummary = "Checking for an activated EldeNix product license...";
    [ObservableProperty] private string licenseProduct = "";
    [ObservableProperty] private string licenseCompany = "";
    [ObservableProperty] private string licenseType = "";
    [ObservableProperty] private string licenseActivationDate = "";
    [ObservableProperty] private string licenseExpiryDate = "";
    [ObservableProperty] private string licenseDaysRemaining = "";
    [ObservableProperty] private string licenseDaysRemainingColor = "#1F2430";
    [ObservableProperty] private string licenseUserCount = "";
    [ObservableProperty] private string licenseProvider = "";
    [ObservableProperty] private string licenseProviderPhone = "";
    [ObservableProperty] private string licenseProviderEmail = "";
    [ObservableProperty] private string licenseProviderWebsite = "";
    [ObservableProperty] private bool licenseShowReaderHelp;
    [ObservableProperty] private string licenseReaderErrorDetail = "";
    /// <summary>
    /// Read-only summary lines of the email card, filled by RefreshSmtpDisplayAsync; SmtpHasRow
    /// tells whether a settings row was found at all.
    /// </summary>
    [ObservableProperty] private string smtpStatusText = "Reading...";
    [ObservableProperty] private string smtpStatusColor = "#7A7E89";
    [ObservableProperty] private string smtpServerSummary = "";
    [ObservableProperty] private string smtpFromDisplay = "";
    [ObservableProperty] private string smtpLastTestedText = "";
    [ObservableProperty] private bool smtpHasRow;

    /// <summary>
    /// Recipient text as typed; it is trimmed when saved and split into addresses by
    /// SmtpSettingsService.ParseRecipients when the card reloads.
    /// </summary>
    [ObservableProperty]
    private string smtpRecipientsInput = "";

    /// <summary>
    /// Defaults to true for a fresh card; RefreshSmtpDisplayAsync replaces it with the stored
    /// IsEnabled value when a row exists.
    /// </summary>
    [ObservableProperty]
    private bool smtpNotificationsEnabled = true;

    /// <summary>Status message under the recipient editor (test result, validation errors).</summary>
    [ObservableProperty] private string smtpRecipientEditStatus = "";

    /// <summary>Compact result beside the Save button, mirroring retention settings.</summary>
    [ObservableProperty] private string smtpSaveStatusText = "Loading email settings...";

    /// <summary>Color for SmtpSaveStatusText.</summary>
    [ObservableProperty] private string smtpSaveStatusColor = "#7A7E89";

    /// <summary>The parsed, validated recipient list — shown as one address per line.</summary>
    public ObservableCollection<string> SmtpRecipients { get; } = new();

    /// <summary>True once a test email has succeeded against the parsed recipient list.</summary>
    [ObservableProperty]
    private bool smtpRecipientTestSucceeded;

    /// <summary>True while a test or save is in progress.</summary>
    [ObservableProperty]
    private bool smtpRecipientBusy;

    // ---- Editable custom SMTP ----
    //
    // These mirror the underlying SmtpSettings fields and are edited in place.
    // Disabled while UseCustomSmtp is false (the built-in mail service is used).

    /// <summary>True when a custom SMTP server is configured (vs the built-in service).</summary>
    [ObservableProperty]
    private bool smtpUseCustomServer;

    /// <summary>
    /// Mail server host; after trimming it is compared case-insensitively with the saved host when
    /// deciding whether the server settings changed.
    /// </summary>
    [ObservableProperty]
    private string smtpCustomHost = "";

    /// <summary>
    /// Kept as text so any typing can be bound; ValidateCustomSmtpInput accepts only whole numbers
    /// from 1 to 65535 before a test, and before a save when alerts are on with recipients.
    /// </summary>
    [ObservableProperty]
    private string smtpCustomPort = "587";

    /// <summary>
    /// Compared exactly, after trimming, with the saved username, so a change of letter case alone
    /// counts as an edit.
    /// </summary>
    [ObservableProperty]
    private string smtpCustomUsername = "";

    // Empty on load — never echo the stored password back into the UI. Empty on
    // save means "keep the current password".
    [ObservableProperty]
    private string smtpCustomPassword = "";

    /// <summary>
    /// From address; validation only checks that it is not blank and contains an @ sign.
    /// </summary>
    [ObservableProperty]
    private string smtpCustomFromAddress = "";

    /// <summary>
    /// TLS flag; defaults to true and is set to true again when a custom server is chosen for the
    /// first time with a blank host.
    /// </summary>
    [ObservableProperty]
    private bool smtpCustomUseSecure = true;

    /// <summary>
    /// Baseline of the last loaded or saved email settings. The Edited properties compare the live
    /// fields with these, and only SetSavedSmtpBaseline and SetSavedSmtpServerBaseline write them.
    /// </summary>
    private string _savedSmtpRecipients = "";
    private bool _savedSmtpNotificationsEnabled;
    private string _savedSmtpCustomHost = "";
    private string _savedSmtpCustomPort = "";
    private string _savedSmtpCustomUsername = "";
    private string _savedSmtpCustomFromAddress = "";
    private bool _savedSmtpUseCustomServer;
    private bool _savedSmtpCustomUseSecure = true;
    /// <summary>
    /// False while the card loads or after a failed load; UpdateSmtpSaveStatus does nothing until
    /// it is true, so values set during loading are never shown as unsaved changes.
    /// </summary>
    private bool _smtpSettingsLoaded;

    /// <summary>True when the custom-server fields should be editable (mirrors UseCustomSmtp).</summary>
    public bool SmtpCustomFieldsEnabled => SmtpUseCustomServer && !SmtpRecipientBusy;

    /// <summary>Short line under the delivery-mode picker describing what will happen.</summary>
    public string SmtpDeliveryModeSummary => SmtpUseCustomServer
        ? "Alerts are sent through the mail server below."
        : "Alerts are sent through the built-in email service — nothing to configure.";

    public bool SmtpRecipientsEdited =>
        !string.Equals((SmtpRecipientsInput ?? "").Trim(), _savedSmtpRecipients.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// True when the checkbox differs from the stored IsEnabled value in either direction.
    /// </summary>
    public bool SmtpNotificationsEdited =>
        SmtpNotificationsEnabled != _savedSmtpNotificationsEnabled;

    /// <summary>
    /// Whitespace-only text counts as empty, which disables Test and removes the test requirement
    /// from Save.
    /// </summary>
    public bool SmtpRecipientsEmpty => string.IsNullOrWhiteSpace(SmtpRecipientsInput);

    /// <summary>
    /// Only the off-to-on change counts here; turning alerts off never adds a test requirement.
    /// </summary>
    public bool SmtpNotificationsBeingEnabled =>
        SmtpNotificationsEnabled && !_savedSmtpNotificationsEnabled;

    /// <summary>
    /// A test is needed only when alerts will be on with a non-empty list and something affecting
    /// delivery changed. Example: alerts stored on and the recipients edited → required; untick
    /// notifications as well → no longer required, so that change saves without a test.
    /// </summary>
    public bool SmtpRecipientTestRequired =>
        SmtpNotificationsEnabled
        && !SmtpRecipientsEmpty
        && (SmtpRecipientsEdited || SmtpNotificationsBeingEnabled || SmtpServerSettingsEdited);

    /// <summary>True when any of the custom host/port/username/password/from-address/TLS fields changed.</summary>
    public bool SmtpServerSettingsEdited
    {
        get
        {
            // Switching between built-in and custom always counts as a change; while built-in is
            // selected, the leftover custom fields are ignored.
            if (SmtpUseCustomServer != _savedSmtpUseCustomServer) return true;
            if (!SmtpUseCustomServer) return false;
            // Each live value is trimmed; host and from address compare case-insensitively, port
            // and username exactly. Example: saved host "Relay1" and typed " RELAY1 " → unchanged.
            // Any TLS change or typed password also counts.
            return !string.Equals(SmtpCustomHost.Trim(),          _savedSmtpCustomHost,        StringComparison.OrdinalIgnoreCase)
                || !string.Equals(SmtpCustomPort.Trim(),          _savedSmtpCustomPort,        StringComparison.Ordinal)
                || !string.Equals(SmtpCustomUsername.Trim(),      _savedSmtpCustomUsername,    StringComparison.Ordinal)
                || !string.Equals(SmtpCustomFromAddress.Trim(),   _savedSmtpCustomFromAddress, StringComparison.OrdinalIgnoreCase)
                || SmtpCustomUseSecure != _savedSmtpCustomUseSecure
                || SmtpCustomPasswordEntered;
        }
    }

    /// <summary>
    /// Any typed password counts as an edit, because a blank box means "keep the stored password"
    /// and only a non-empty entry can replace it.
    /// </summary>
    private bool SmtpCustomPasswordEntered => !string.IsNullOrEmpty(SmtpCustomPassword);

    /// <summary>True when anything on this card (recipients OR server fields) is unsaved.</summary>
    public bool SmtpHasUnsavedChanges =>
        SmtpRecipientsEdited
        || SmtpNotificationsEdited
        || SmtpServerSettingsEdited;

    /// <summary>
    /// Save is enabled once unsaved changes exist AND any required test has
    /// succeeded. Server/recipient fields do not have to be retyped just
    /// because the notification checkbox changed, but a newly-entered SMTP
    /// configuration must be proven against the recipient list first.
    /// </summary>
    public bool SmtpRecipientSaveEnabled =>
        SmtpHasUnsavedChanges
        && !SmtpRecipientBusy
        && (!SmtpRecipientTestRequired || SmtpRecipientTestSucceeded);

    /// <summary>
    /// Test is enabled once a non-blank recipient list exists; no save is
    /// required — the test just reports what it finds.
    /// </summary>
    public bool SmtpTestEnabled => !SmtpRecipientBusy && !SmtpRecipientsEmpty;

    // ---- Log-retention settings (radios + save) ----
    [ObservableProperty]
    private bool retentionNone;
    /// <summary>
    /// The four radios are kept to one selection by OnRetentionRadioChanged; a load clears all of
    /// them and then sets exactly one.
    /// </summary>
    [ObservableProperty]
    private bool retention30Days;
    [ObservableProperty]
    private bool retention90Days;
    [ObservableProperty]
    private bool retentionCustom;
    /// <summary>
    /// Custom day count as typed; it is parsed only at save, where it must be a positive whole
    /// number, and cleared whenever Custom is deselected.
    /// </summary>
    [ObservableProperty]
    private string retentionCustomDays = "";
    /// <summary>
    /// Descriptive lines refreshed on load and on save; the save status below tracks unsaved
    /// changes instead.
    /// </summary>
    [ObservableProperty] private string retentionStatusText = "";
    [ObservableProperty] private string retentionLastCleanupText = "";

    /// <summary>Status message under the bordered card — tells the user there are unsaved changes when they are.</summary>
    [ObservableProperty] private string retentionSaveStatusText = "Loading retention settings...";

    /// <summary>Color for RetentionSaveStatusText (green / amber).</summary>
    [ObservableProperty] private string retentionSaveStatusColor = "#7A7E89";

    /// <summary>True while SaveRetentionSettingsCommand is running — disables the Save button so a double-click doesn't enqueue two saves.</summary>
    [ObservableProperty]
    private bool retentionSaveBusy;

    /// <summary>Snapshot of the last-loaded or last-saved retention choice.</summary>
    private string _savedRetentionKey = "";
    /// <summary>
    /// Set by SetRetentionSavedState after a load or save and cleared when a reload starts; until
    /// then nothing is reported as unsaved.
    /// </summary>
    private bool _retentionSettingsLoaded;

    /// <summary>Stops the radio handlers reacting while the radios are set in code.</summary>
    private bool _suppressRetentionHandler;

    /// <summary>
    /// Stays false while loading or after a failed load, which keeps Save disabled; otherwise
    /// compares the CurrentRetentionKey string with the saved key.
    /// </summary>
    public bool HasUnsavedRetentionChanges => _retentionSettingsLoaded
        && !string.Equals(CurrentRetentionKey(), _savedRetentionKey, StringComparison.Ordinal);

    /// <summary>
    /// Save also stays off while a save is running, so a second click cannot start a second write.
    /// </summary>
    public bool RetentionSaveEnabled => HasUnsavedRetentionChanges && !RetentionSaveBusy;

    /// <summary>
    /// The custom day box is editable only while the Custom radio is chosen; the radio hooks
    /// re-raise this when it changes.
    /// </summary>
    public bool RetentionCustomDaysEnabled => RetentionCustom;

    // ---- Auto-refresh ----
    [ObservableProperty] private bool autoRefreshEnabled = true;

    /// <summary>Stops loading the saved auto-refresh preference from writing it straight back.</summary>
    private bool _suppressAutoRefreshHandler;

    // ---- Appearance (light/dark theme) ----
    [ObservableProperty]
    private AppThemeChoice selectedTheme = null!;

    /// <summary>Prevents loading the saved theme from immediately writing the same value back.</summary>
    private bool _suppressThemeHandler;

    /// <summary>The discoverable light/dark/custom choices shown by Settings.</summary>
    public IReadOnlyList<AppThemeChoice> ThemeOptions => _themeService.AvailableThemes;

    // ---- Simultaneous backup/email jobs ----
    /// <summary>The saved (not checkbox) On/Off state used to enable Save.</summary>
    private bool _savedLimitSimultaneousJobs;

    /// <summary>The saved maximum used to enable Save.</summary>
    private int _savedMaxSimultaneousJobs = 1;

    /// <summary>Prevents loading the saved setting from showing it as an edit.</summary>
    private bool _jobConcurrencySettingsLoaded;

    /// <summary>Set after a failed load — so a later coordinator event can re-read.</summary>
    private bool _jobConcurrencyReadFailedShown;

    /// <summary>
    /// Default values shown until LoadJobConcurrencySettingsAsync replaces them with the
    /// coordinator's snapshot.
    /// </summary>
    [ObservableProperty]
    private bool limitSimultaneousJobs = true;

    [ObservableProperty]
    private int maxSimultaneousJobs = 1;

    /// <summary>The numeric field is meaningful only while the limit is On.</summary>
    public bool JobLimitControlsEnabled => LimitSimultaneousJobs && !IsBusy;
    /// <summary>
    /// Live counts from the coordinator, rewritten on every StateChanged event and after each load
    /// or save.
    /// </summary>
    [ObservableProperty] private string jobConcurrencyStatusText = "Reading...";
    [ObservableProperty] private string jobConcurrencySaveStatusText = "Loading job settings...";
    [ObservableProperty] private string jobConcurrencySaveStatusColor = "#7A7E89";

    /// <summary>
    /// False until a successful load, so values copied from the snapshot while loading never show
    /// as edits. Example: saved limit on with 2, user sets 3 → true; back to 2 → false again.
    /// </summary>
    public bool HasUnsavedJobConcurrencyChanges => _jobConcurrencySettingsLoaded
        && (LimitSimultaneousJobs != _savedLimitSimultaneousJobs
            || MaxSimultaneousJobs != _savedMaxSimultaneousJobs);

    /// <summary>
    /// Save needs a real difference from the saved state and no other IsBusy command running.
    /// </summary>
    public bool JobConcurrencySaveEnabled => HasUnsavedJobConcurrencyChanges && !IsBusy;

    // ---- SSP connections and health alerts ----
    public ObservableCollection<SspCredential> SspCredentials { get; } = new();

    /// <summary>
    /// Threshold as typed; it is validated as 1 to 100 only when saving with alerts on, and 0 is
    /// stored when alerts are off.
    /// </summary>
    [ObservableProperty] private string sspUsageThresholdPercent = "80";
    [ObservableProperty] private bool sspUsageAlertsEnabled = true;
    [ObservableProperty] private string sspAlertSaveStatusText = "Loading alert settings...";
    [ObservableProperty] private string sspAlertSaveStatusColor = "#7A7E89";
    /// <summary>
    /// Unlike the other cards this is a stored flag: MarkSspAlertSettingsDirty sets it and
    /// SetSspAlertSavedState clears it, so typing a value back to the saved one still leaves it
    /// set.
    /// </summary>
    [ObservableProperty] private bool hasUnsavedSspAlertChanges;
    /// <summary>
    /// Set while code writes the threshold fields, so their change hooks do not mark the card as
    /// changed.
    /// </summary>
    private bool _suppressSspAlertChangeTracking;
    /// <summary>
    /// Set once the first load attempt finishes, whether or not it succeeded, so the load's own
    /// writes are never tracked as edits.
    /// </summary>
    private bool _sspAlertSettingsLoaded;

    /// <summary>
    /// Stores the services, fills the read-only display values, then starts each card's loader
    /// without awaiting it and subscribes to the coordinator and license events.
    /// </summary>
    public SettingsViewModel(
        IConfiguration config,
        IServiceScopeFactoryAdapter scopes,
        AutoStartService autoStart,
        ILicenseService licenseService,
        JobConcurrencyCoordinator jobConcurrency,
        AppThemeService themeService,
        UiPreferences uiPreferences,
        ILogger<SettingsViewModel> logger)
    {
        _config = config;
        _scopes = scopes;
        _autoStart = autoStart;
        _licenseService = licenseService;
        _jobConcurrency = jobConcurrency;
        _themeService = themeService;
        _uiPreferences = uiPreferences;
        _logger = logger;

        // The scheduler database shows as a file path; the backup server summary falls back to the
        // service's default connection string when BackupSqlServer is not configured.
        SchedulerDbDisplay = ResolveSchedulerDbDisplay(config);
        BackupServerConnectionString = config.GetConnectionString("BackupSqlServer") ?? "(not configured)";
        BackupServerSummary = DescribeServer(config.GetConnectionString("BackupSqlServer") ?? EffectiveDefaultConnectionString());
        // Points at the appsettings.json next to the executable, the same file
        // RefreshConnectionDisplay rereads.
        AppsettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        ProductName = "SmartScheduler";
        CurrentVersion = "2026.2";
        CurrentBuild = "0004";
        LastUpdateCheck = FormatUpdateCheck(_uiPreferences.LastUpdateCheck);

        // Reads the current auto-start state with the hook suppressed, so construction never calls
        // Enable or Disable.
        _suppressAutoStartHandler = true;
        StartWithWindows = _autoStart.IsEnabled();
        _suppressAutoStartHandler = false;

        // License info is applied once now; later StatusChanged events are marshalled
        // synchronously onto the UI dispatcher, and are dropped when no Application is running.
        ApplyLicense(_licenseService.Current);
        _licenseService.StatusChanged += (_, info) =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() => ApplyLicense(info));

        // Each loader starts without being awaited; they run on the UI thread and interleave at
        // their awaits. RefreshCredentialsAsync sets IsBusy before its first await, so
        // IsBusy-guarded commands return at once until the credential list has loaded.
        _ = RefreshCredentialsAsync();
        _ = LoadSqlServersCoreAsync();
        _ = RefreshSmtpDisplayAsync();
        _ = LoadSspAlertSettingsAsync();
        _ = LoadRetentionSettingsAsync();
        _ = LoadJobConcurrencySettingsAsync();
        // Subscribed once the job load has started; events that arrive before it finishes only
        // refresh the live counts, because no failed read has been recorded yet.
        _jobConcurrency.StateChanged += OnJobConcurrencyStateChanged;

        // The auto-refresh flag comes from a scoped UiPreferences; suppression keeps the
        // assignment from being persisted straight back, and any failure leaves the default of
        // true.
        try
        {
            using var scope = _scopes.CreateScope();
            _suppressAutoRefreshHandler = true;
            AutoRefreshEnabled = scope.GetRequiredService<UiPreferences>().AutoRefreshEnabled;
            _suppressAutoRefreshHandler = false;
        }
        catch
        {
            _suppressAutoRefreshHandler = false;
        }

        // The theme is not re-applied here: with the hook suppressed, setting the saved choice
        // only updates the picker.
        _suppressThemeHandler = true;
        SelectedTheme = _themeService.Find(_uiPreferences.ThemeKey);
        _suppressThemeHandler = false;
    }

    /// <summary>
    /// Called after any custom-server field changes. It clears an earlier test success, so the new
    /// server setup must pass another test where one is required, then re-raises every computed
    /// property that depends on the server fields.
    /// </summary>
    private void NotifySmtpServerSettingsChanged()
    {
        // Saved recipient-notification checkboxes stay untouched. A replacement
        // SMTP server or port is different configuration, not proven by sending
        // to the saved recipients from the previous configuration.
        SmtpRecipientTestSucceeded = false;
        OnPropertyChanged(nameof(SmtpServerSettingsEdited));
        OnPropertyChanged(nameof(SmtpHasUnsavedChanges));
        OnPropertyChanged(nameof(SmtpCustomFieldsEnabled));
        OnPropertyChanged(nameof(SmtpDeliveryModeSummary));
        OnPropertyChanged(nameof(SmtpRecipientTestRequired));
        OnPropertyChanged(nameof(SmtpRecipientSaveEnabled));
        UpdateSmtpSaveStatus();
    }

    /// <summary>
    /// Shared by every email hook; before a successful load it leaves the loading or failure text
    /// in place.
    /// </summary>
    private void UpdateSmtpSaveStatus()
    {
        if (!_smtpSettingsLoaded)
        {
            return;
        }

        if (SmtpHasUnsavedChanges)
        {
            SmtpSaveStatusText = "Unsaved changes";
            SmtpSaveStatusColor = "#B7791F";
        }
        else
        {
            SmtpSaveStatusText = "All changes saved";
            SmtpSaveStatusColor = "#2D9B5E";
        }
    }

    /// <summary>
    /// Loads the saved limit through the coordinator. When the coordinator reports a failed read,
    /// no baseline is taken, so unsaved-change tracking and Save stay off until a later
    /// StateChanged event sees the read recover.
    /// </summary>
    private async Task LoadJobConcurrencySettingsAsync()
    {
        _jobConcurrencySettingsLoaded = false;
        JobConcurrencySaveStatusText = "Loading job settings...";
        JobConcurrencySaveStatusColor = "#7A7E89";
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI context, because the lines
            // after it set bound properties.
            var snapshot = await _jobConcurrency.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            // These assignments fire OnLimitSimultaneousJobsChanged, but the loaded flag is false
            // at this point, so they only raise properties and never show as edits.
            LimitSimultaneousJobs = snapshot.IsLimitEnabled;
            MaxSimultaneousJobs = snapshot.MaxConcurrentJobs;

            if (_jobConcurrency.ReadFailed)
            {
                UpdateJobConcurrencyStatus(snapshot);
                JobConcurrencySaveStatusText = "Could not read the saved setting. Open Settings again later.";
                JobConcurrencySaveStatusColor = "#C0392B";
                // Remembered so OnJobConcurrencyStateChanged can retry the load once the
                // coordinator reads successfully.
                _jobConcurrencyReadFailedShown = true;
                return;
            }

            _jobConcurrencyReadFailedShown = false;
            SetJobConcurrencySavedState(snapshot);
            UpdateJobConcurrencyStatus(snapshot);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load simultaneous-job settings.");
            JobConcurrencyStatusText = "Load failed: " + ex.Message;
            JobConcurrencySaveStatusText = "Settings unavailable";
            JobConcurrencySaveStatusColor = "#C0392B";
        }
    }

    /// <summary>
    /// Validates the range, saves through the coordinator, then takes the new baseline from the
    /// coordinator's snapshot rather than from the on-screen fields.
    /// </summary>
    [RelayCommand]
    private async Task SaveJobConcurrencySettingsAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Values outside the coordinator's MinimumJobs to MaximumJobs range are rejected before
        // IsBusy is set, whether or not the limit is on.
        if (MaxSimultaneousJobs is < JobConcurrencyCoordinator.MinimumJobs or > JobConcurrencyCoordinator.MaximumJobs)
        {
            System.Windows.MessageBox.Show(
                "Enter a maximum from 1 to 5 jobs.",
                "Invalid simultaneous-job limit",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        try
        {
            await _jobConcurrency.SaveAsync(LimitSimultaneousJobs, MaxSimultaneousJobs, CancellationToken.None)
                .ConfigureAwait(true);
            // The baseline and live counts come from the coordinator's Snapshot after the save, so
            // the card shows what the coordinator now holds.
            SetJobConcurrencySavedState(_jobConcurrency.Snapshot);
            UpdateJobConcurrencyStatus(_jobConcurrency.Snapshot);
            // The status text comes from the on-screen fields, which the save just wrote.
            StatusText = LimitSimultaneousJobs
                ? $"Simultaneous-job limit saved: {MaxSimultaneousJobs}."
                : "Simultaneous-job limit turned off.";
        }
        catch (Exception ex)
        {
            // A failed save leaves the old baseline, so the card keeps showing unsaved changes and
            // Save stays available.
            _logger.LogError(ex, "Could not save simultaneous-job settings.");
            JobConcurrencyStatusText = "Save failed: " + ex.Message;
            System.Windows.MessageBox.Show(
                "Could not save the simultaneous-job setting:\n\n" + ex.Message,
                "Save failed",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Coordinator events can arrive on any thread. Off the UI thread the handler queues itself
    /// with BeginInvoke and returns; with no Application running it runs where it is.
    /// </summary>
    private void OnJobConcurrencyStateChanged(object? sender, JobConcurrencySnapshot snapshot)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OnJobConcurrencyStateChanged(sender, snapshot));
            return;
        }

        UpdateJobConcurrencyStatus(snapshot);

        // Only retry the stored setting after an actual failed read. Passive
        // events caused by other jobs finishing/starting must never overwrite
        // an unsaved limit checkbox being used for the next backup.
        if (_jobConcurrencyReadFailedShown && !_jobConcurrency.ReadFailed)
        {
            _jobConcurrencyReadFailedShown = false;
            _ = LoadJobConcurrencySettingsAsync();
        }
    }

    /// <summary>
    /// Example: limit on with 2 running, 1 waiting and maximum 2 → "Backing up now: 2, waiting: 1;
    /// maximum 2."; limit off → the "Off" line with the running count only.
    /// </summary>
    private void UpdateJobConcurrencyStatus(JobConcurrencySnapshot snapshot)
    {
        JobConcurrencyStatusText = snapshot.IsLimitEnabled
            ? $"Backing up now: {snapshot.ActiveJobs}, waiting: {snapshot.WaitingJobs}; maximum {snapshot.MaxConcurrentJobs}."
            : $"Off: backups start immediately ({snapshot.ActiveJobs} backing up now).";
    }

    /// <summary>
    /// Records the baseline and marks the card as loaded; this is the only place that sets the
    /// loaded flag, and so the only thing that turns on unsaved-change tracking for this card.
    /// </summary>
    private void SetJobConcurrencySavedState(JobConcurrencySnapshot snapshot)
    {
        _savedLimitSimultaneousJobs = snapshot.IsLimitEnabled;
        _savedMaxSimultaneousJobs = snapshot.MaxConcurrentJobs;
        _jobConcurrencySettingsLoaded = true;
        NotifyJobConcurrencySaveStateChanged();
    }

    /// <summary>
    /// Re-raises the dirty and Save properties on every call, but updates the save text only once a
    /// baseline exists.
    /// </summary>
    private void NotifyJobConcurrencySaveStateChanged()
    {
        OnPropertyChanged(nameof(HasUnsavedJobConcurrencyChanges));
        OnPropertyChanged(nameof(JobConcurrencySaveEnabled));
        if (!_jobConcurrencySettingsLoaded)
        {
            return;
        }

        if (HasUnsavedJobConcurrencyChanges)
        {
            JobConcurrencySaveStatusText = "Unsaved changes";
            JobConcurrencySaveStatusColor = "#B7791F";
        }
        else
        {
            JobConcurrencySaveStatusText = "All changes saved";
            JobConcurrencySaveStatusColor = "#2D9B5E";
        }
    }

    /// <summary>
    /// Writes through a fresh scope; a failure is only logged, and the checkbox keeps the new value
    /// for this session.
    /// </summary>
    private async Task PersistAutoRefreshAsync(bool value)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            await scope.GetRequiredService<UiPreferences>().SetAutoRefreshEnabledAsync(value);
            StatusText = value
                ? "Auto-refresh on."
                : "Auto-refresh off — use the Refresh button on History / Dashboard.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save the auto-refresh preference.");
        }
    }

    /// <summary>
    /// The theme has already been applied by OnSelectedThemeChanged before this runs; a failed save
    /// keeps it for the session and says so.
    /// </summary>
    private async Task PersistThemeAsync(AppThemeChoice theme)
    {
        try
        {
            await _uiPreferences.SetThemeKeyAsync(theme.Key);
            StatusText = "Theme changed to " + theme.DisplayName + ".";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save the theme preference.");
            StatusText = "Theme changed for this session, but could not be saved.";
        }
    }

    // ---- Log retention: load / radio handling / save ----
    public async Task LoadRetentionSettingsAsync()
    {
        // The loaded flag is cleared first so the dirty state is hidden while reading;
        // SetRetentionSavedState sets it again.
        _retentionSettingsLoaded = false;
        RetentionSaveStatusText = "Loading retention settings...";
        RetentionSaveStatusColor = "#7A7E89";
        try
        {
            using var scope = _scopes.CreateScope();
            var settings = await scope.GetRequiredService<LogRetentionService>().LoadAsync();
            // All radio writes happen under the suppress flag, so OnRetentionRadioChanged and
            // NotifyRetentionSaveStateChanged ignore them; the finally restores the flag even if a
            // write throws.
            _suppressRetentionHandler = true;
            try
            {
                // All four radios are cleared first so exactly one ends up true after the switch.
                RetentionNone = false;
                Retention30Days = false;
                Retention90Days = false;
                RetentionCustom = false;
                switch (settings.RetentionDays)
                {
                    // Null, zero or negative means no cleanup. Example: 30 → the 30-day radio; 90
                    // → the 90-day radio; 14 → Custom with "14" in the text box.
                    case null or <= 0:
                        RetentionNone = true;
                        RetentionCustomDays = "";
                        break;
                    case 30:
                        Retention30Days = true;
                        RetentionCustomDays = "";
                        break;
                    case 90:
                        Retention90Days = true;
                        RetentionCustomDays = "";
                        break;
                    default:
                        RetentionCustom = true;
                        // Value is non-null here because the null case is matched earlier in the
                        // switch.
                        RetentionCustomDays = settings.RetentionDays.Value.ToString();
                        break;
                }
            }
            finally
            {
                _suppressRetentionHandler = false;
            }

            OnPropertyChanged(nameof(RetentionCustomDaysEnabled));
            // The baseline is taken from the radios just set, so the card starts with no unsaved
            // changes.
            SetRetentionSavedState();
            RetentionLastCleanupText = settings.LastCleanupAt is DateTime lastCleanup
                ? $"Last auto-cleanup: {lastCleanup:yyyy-MM-dd HH:mm}"
                : "Auto-cleanup hasn't run yet on this machine.";
            // The wording depends on AutoCleanupEnabled as reported by the service, not on which
            // radio is chosen.
            RetentionStatusText = settings.AutoCleanupEnabled
                ? $"Active — keeps the most recent {settings.RetentionDays} days."
                : "Off — execution logs are kept forever (use Clear on the History tab to free space manually).";
        }
        catch (Exception ex)
        {
            // On failure the loaded flag stays false, which keeps Save disabled until a later load
            // succeeds.
            _logger.LogWarning(ex, "Could not load log retention settings.");
            RetentionStatusText = "Load failed: " + ex.Message;
            RetentionSaveStatusText = "Settings unavailable";
            RetentionSaveStatusColor = "#C0392B";
        }
    }

    /// <summary>
    /// Only a radio turning on does anything: it clears the other three under the suppress flag so
    /// those false writes do not recurse, then re-raises the custom-box enablement and the save
    /// state once.
    /// </summary>
    private void OnRetentionRadioChanged(string which, bool value)
    {
        if (_suppressRetentionHandler || !value)
        {
            return;
        }

        _suppressRetentionHandler = true;
        try
        {
            if (which != nameof(RetentionNone)) RetentionNone = false;
            if (which != nameof(Retention30Days)) Retention30Days = false;
            if (which != nameof(Retention90Days)) Retention90Days = false;
            if (which != nameof(RetentionCustom)) RetentionCustom = false;
        }
        finally
        {
            _suppressRetentionHandler = false;
            OnPropertyChanged(nameof(RetentionCustomDaysEnabled));
        }

        NotifyRetentionSaveStateChanged();
    }

    /// <summary>
    /// Builds the comparison key. Example: Custom with " 14 " → "custom:14"; typing "014" gives
    /// another key and counts as unsaved even though the number is the same. With no radio chosen
    /// it falls back to "none".
    /// </summary>
    private string CurrentRetentionKey()
    {
        if (RetentionNone) return "none";
        if (Retention30Days) return "days:30";
        if (Retention90Days) return "days:90";
        if (RetentionCustom) return "custom:" + (RetentionCustomDays ?? "").Trim();
        return "none";
    }

    /// <summary>
    /// Takes the current radios as the baseline; called after a load and after a successful save.
    /// </summary>
    private void SetRetentionSavedState()
    {
        _savedRetentionKey = CurrentRetentionKey();
        _retentionSettingsLoaded = true;
        NotifyRetentionSaveStateChanged();
    }

    /// <summary>
    /// Skipped while radios are set in code; before a load succeeds it raises the properties but
    /// leaves the loading or failure text alone.
    /// </summary>
    private void NotifyRetentionSaveStateChanged()
    {
        if (_suppressRetentionHandler)
        {
            return;
        }

        OnPropertyChanged(nameof(HasUnsavedRetentionChanges));
        OnPropertyChanged(nameof(RetentionSaveEnabled));
        if (!_retentionSettingsLoaded)
        {
            return;
        }

        if (HasUnsavedRetentionChanges)
        {
            RetentionSaveStatusText = "Unsaved changes";
            RetentionSaveStatusColor = "#B7791F";
        }
        else
        {
            RetentionSaveStatusText = "All changes saved";
            RetentionSaveStatusColor = "#2D9B5E";
        }
    }

    /// <summary>
    /// Returns early while radios are being set in code, while a save runs, or when nothing has
    /// changed.
    /// </summary>
    [RelayCommand]
    public async Task SaveRetentionSettingsAsync()
    {
        if (_suppressRetentionHandler || RetentionSaveBusy || !HasUnsavedRetentionChanges)
        {
            return;
        }

        RetentionSaveBusy = true;
        try
        {
            // days stays null for the no-cleanup radio and is passed to SaveRetentionDaysAsync as
            // it is.
            int? days = null;
            string scopeDescription;
            if (Retention30Days)
            {
                days = 30;
                scopeDescription = "the most recent 30 days";
            }
            else if (Retention90Days)
            {
                days = 90;
                scopeDescription = "the most recent 90 days";
            }
            else if (RetentionCustom)
            {
                // Custom text must parse as a positive int. Example: "0", "-5" or "2 weeks" show
                // the warning and nothing is saved, so the card stays marked as changed.
                if (!int.TryParse(RetentionCustomDays, out var customDays) || customDays <= 0)
                {
                    RetentionStatusText = "Enter a positive number of days, e.g. 14.";
                    System.Windows.MessageBox.Show(
                        "Please enter a positive whole number of days for the Custom retention.",
                        "Invalid retention value",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }
                days = customDays;
                scopeDescription = $"the most recent {customDays} days";
            }
            else
            {
                scopeDescription = "forever (no auto-cleanup)";
            }

            using var scope = _scopes.CreateScope();
            await scope.GetRequiredService<LogRetentionService>().SaveRetentionDaysAsync(days);
            // The baseline moves only after the service call returns, so a failed save keeps the
            // changes marked as unsaved.
            SetRetentionSavedState();
            RetentionStatusText = days.HasValue
                ? "Saved — keeping " + scopeDescription + "."
                : "Saved — keeping logs forever (no auto-cleanup).";
            System.Windows.MessageBox.Show(
                days.HasValue
                    ? $"Log retention saved.\n\n" +
                      $"SmartScheduler will keep {scopeDescription} of execution logs. " +
                      $"Any records older than {days} days will be removed automatically " +
                      $"on the next daily cleanup cycle.\n\n" +
                      $"You can also force a cleanup right now from the History tab " +
                      $"(Clear button)."
                    : "Log retention saved.\n\nAuto-cleanup is now OFF — execution logs will be kept forever. " +
                      "Use the Clear button on the History tab to free space manually when needed.",
                "Retention saved",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Save retention settings failed");
            RetentionStatusText = "Save failed: " + ex.Message;
            System.Windows.MessageBox.Show(
                "Could not save retention settings:\n\n" + ex.Message,
                "Save failed",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            RetentionSaveBusy = false;
        }
    }

    /// <summary>
    /// These computed properties read IsBusy; the retention and email cards use their own busy
    /// flags and are not re-raised here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(JobLimitControlsEnabled));
        OnPropertyChanged(nameof(JobConcurrencySaveEnabled));
        OnPropertyChanged(nameof(SspUsageThresholdInputEnabled));
        OnPropertyChanged(nameof(SspAlertSaveEnabled));
    }

    /// <summary>
    /// Skipped for writes made in code. On failure the toggle is reread from the service under the
    /// suppress flag, so it reverts without a second Enable or Disable.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_suppressAutoStartHandler) return;
        var ok = value ? _autoStart.Enable() : _autoStart.Disable();
        StatusText = ok
            ? (value ? "SmartScheduler will start with Windows (minimized to tray)." : "SmartScheduler will no longer start with Windows.")
            : "Could not update auto-start setting — see log.";

        // Revert the toggle visually if the registry write failed.
        if (!ok)
        {
            _suppressAutoStartHandler = true;
            StartWithWindows = _autoStart.IsEnabled();
            _suppressAutoStartHandler = false;
        }
    }

    /// <summary>
    /// Any recipient edit voids the last successful test and re-raises every property that depends
    /// on the text.
    /// </summary>
    partial void OnSmtpRecipientsInputChanged(string value)
    {
        SmtpRecipientTestSucceeded = false;
        OnPropertyChanged(nameof(SmtpRecipientsEdited));
        OnPropertyChanged(nameof(SmtpHasUnsavedChanges));
        OnPropertyChanged(nameof(SmtpRecipientsEmpty));
        OnPropertyChanged(nameof(SmtpRecipientTestRequired));
        OnPropertyChanged(nameof(SmtpRecipientSaveEnabled));
        OnPropertyChanged(nameof(SmtpTestEnabled));
        UpdateSmtpSaveStatus();
    }

    /// <summary>
    /// Toggling alerts also voids the test, because turning them on can make a test required.
    /// </summary>
    partial void OnSmtpNotificationsEnabledChanged(bool value)
    {
        SmtpRecipientTestSucceeded = false;
        OnPropertyChanged(nameof(SmtpNotificationsEdited));
        OnPropertyChanged(nameof(SmtpHasUnsavedChanges));
        OnPropertyChanged(nameof(SmtpNotificationsBeingEnabled));
        OnPropertyChanged(nameof(SmtpRecipientTestRequired));
        OnPropertyChanged(nameof(SmtpRecipientSaveEnabled));
        UpdateSmtpSaveStatus();
    }

    /// <summary>
    /// Save depends on the test result whenever a test is required.
    /// </summary>
    partial void OnSmtpRecipientTestSucceededChanged(bool value)
    {
        OnPropertyChanged(nameof(SmtpRecipientSaveEnabled));
    }

    /// <summary>
    /// Busy disables Save, Test and the server fields while a test or save runs.
    /// </summary>
    partial void OnSmtpRecipientBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(SmtpRecipientSaveEnabled));
        OnPropertyChanged(nameof(SmtpTestEnabled));
        OnPropertyChanged(nameof(SmtpCustomFieldsEnabled));
    }

    /// <summary>
    /// Defaults apply only when turning custom on with a blank host over a built-in baseline.
    /// During a load the baseline is written first, so loading a stored custom server never reaches
    /// this branch.
    /// </summary>
    partial void OnSmtpUseCustomServerChanged(bool value)
    {
        // Switching to a custom server for the first time starts from the usual defaults.
        if (value && string.IsNullOrWhiteSpace(SmtpCustomHost) && !_savedSmtpUseCustomServer)
        {
            SmtpCustomPort = "587";
            SmtpCustomUseSecure = true;
        }
        NotifySmtpServerSettingsChanged();
    }

    /// <summary>
    /// Every server field goes through the same notifier, so each keystroke voids a passed test.
    /// </summary>
    partial void OnSmtpCustomHostChanged(string value) => NotifySmtpServerSettingsChanged();

    partial void OnSmtpCustomPortChanged(string value) => NotifySmtpServerSettingsChanged();

    partial void OnSmtpCustomUsernameChanged(string value) => NotifySmtpServerSettingsChanged();

    partial void OnSmtpCustomPasswordChanged(string value) => NotifySmtpServerSettingsChanged();

    partial void OnSmtpCustomFromAddressChanged(string value) => NotifySmtpServerSettingsChanged();

    partial void OnSmtpCustomUseSecureChanged(bool value) => NotifySmtpServerSettingsChanged();

    /// <summary>
    /// Each radio hook passes its own name so OnRetentionRadioChanged knows which one to keep on.
    /// </summary>
    partial void OnRetentionNoneChanged(bool value) => OnRetentionRadioChanged(nameof(RetentionNone), value);

    partial void OnRetention30DaysChanged(bool value) => OnRetentionRadioChanged(nameof(Retention30Days), value);

    partial void OnRetention90DaysChanged(bool value) => OnRetentionRadioChanged(nameof(Retention90Days), value);

    /// <summary>
    /// Deselecting Custom clears its day count, so choosing Custom again starts with an empty box.
    /// </summary>
    partial void OnRetentionCustomChanged(bool value)
    {
        OnRetentionRadioChanged(nameof(RetentionCustom), value);
        OnPropertyChanged(nameof(RetentionCustomDaysEnabled));
        if (!value)
        {
            RetentionCustomDays = "";
        }
    }

    /// <summary>
    /// Typing days changes the key only while Custom is chosen; under the other radios the text is
    /// ignored.
    /// </summary>
    partial void OnRetentionCustomDaysChanged(string value) => NotifyRetentionSaveStateChanged();

    partial void OnRetentionSaveBusyChanged(bool value) => OnPropertyChanged(nameof(RetentionSaveEnabled));

    /// <summary>
    /// Persists user changes in the background; the value set while loading is suppressed.
    /// </summary>
    partial void OnAutoRefreshEnabledChanged(bool value)
    {
        if (_suppressAutoRefreshHandler) return;
        _ = PersistAutoRefreshAsync(value);
    }

    /// <summary>
    /// Applies the theme at once, then saves it in the background; null selections and selections
    /// set in code are ignored.
    /// </summary>
    partial void OnSelectedThemeChanged(AppThemeChoice value)
    {
        if (_suppressThemeHandler || value is null) return;
        _themeService.Apply(value.Key);
        _ = PersistThemeAsync(value);
    }

    /// <summary>
    /// The limit checkbox also decides whether the numeric field can be edited.
    /// </summary>
    partial void OnLimitSimultaneousJobsChanged(bool value)
    {
        OnPropertyChanged(nameof(JobLimitControlsEnabled));
        NotifyJobConcurrencySaveStateChanged();
    }

    /// <summary>
    /// Each change to the maximum re-checks it against the saved value.
    /// </summary>
    partial void OnMaxSimultaneousJobsChanged(int value) => NotifyJobConcurrencySaveStateChanged();

    /// <summary>
    /// Both the summary sentence and the dirty flag follow the typed threshold.
    /// </summary>
    partial void OnSspUsageThresholdPercentChanged(string value)
    {
        OnPropertyChanged(nameof(SspUsageAlertSummary));
        MarkSspAlertSettingsDirty();
    }

    partial void OnSspUsageAlertsEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(SspUsageThresholdInputEnabled));
        OnPropertyChanged(nameof(SspUsageAlertSummary));
        MarkSspAlertSettingsDirty();
    }

    partial void OnHasUnsavedSspAlertChangesChanged(bool value) => OnPropertyChanged(nameof(SspAlertSaveEnabled));

    /// <summary>
    /// Reloads the email card and resets its baseline for one of three outcomes: a service error,
    /// no stored row, or a row. Any unsaved edits on the card are discarded each time it runs.
    /// </summary>
    public async Task RefreshSmtpDisplayAsync()
    {
        // Cleared first so the assignments below, which fire the change hooks, leave the save
        // status alone.
        _smtpSettingsLoaded = false;
        SmtpSaveStatusText = "Loading email settings...";
        SmtpSaveStatusColor = "#7A7E89";
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SmtpSettingsService>();
            var r = await svc.LoadAsync();
            // The error path keeps the loaded flag false, so the save status stays "Settings
            // unavailable", and the baseline uses whatever the checkbox currently shows.
            if (r.Error is not null)
            {
                SmtpStatusText        = "DB unavailable";
                SmtpStatusColor       = "#C0392B";
                SmtpHasRow            = false;
                SmtpServerSummary     = "";
                SmtpFromDisplay       = "";
                SmtpLastTestedText    = r.Error;
                SmtpRecipients.Clear();
                SmtpRecipientsInput   = "";
                SetSavedSmtpBaseline("", SmtpNotificationsEnabled);
                SetSavedSmtpServerBaseline(null);
                SmtpRecipientEditStatus = "Could not load email notification settings.";
                SmtpSaveStatusText = "Settings unavailable";
                SmtpSaveStatusColor = "#C0392B";
                return;
            }
            // No row yet: the card starts blank with alerts on, and the loaded flag is set so that
            // typing recipients shows as unsaved.
            if (r.Settings is null)
            {
                SmtpStatusText        = "Not configured";
                SmtpStatusColor       = "#7A7E89";
                SmtpHasRow            = false;
                SmtpServerSummary     = "";
                SmtpFromDisplay       = "";
                SmtpLastTestedText    = "No failure notifications are set up. Scheduled backups will still run, but no email will be sent if one of them fails. Enter the recipient addresses above and send a test email to enable alerts.";
                SmtpRecipients.Clear();
                SmtpRecipientsInput   = "";
                SmtpNotificationsEnabled = true;
                SetSavedSmtpBaseline("", notificationsEnabled: true);
                SetSavedSmtpServerBaseline(null);
                SmtpRecipientEditStatus = "";
                _smtpSettingsLoaded = true;
                UpdateSmtpSaveStatus();
                return;
            }

            var s = r.Settings;
            SmtpHasRow              = true;
            // Recipients are set before the baseline; while the loaded flag is false these hook
            // calls only raise properties.
            SmtpRecipientsInput     = s.Recipients;
            SmtpNotificationsEnabled = s.IsEnabled;
            SetSavedSmtpBaseline(s.Recipients, s.IsEnabled);
            SetSavedSmtpServerBaseline(s);
            SmtpRecipientEditStatus = "";

            // Display the server that will ACTUALLY be used, not the configured remainder.
            SmtpServerSummary = s.UseCustomSmtp
                ? $"{s.Host}:{s.Port}" + (s.UseSecure ? " (TLS)" : " (no TLS)")
                : "Built-in email service";
            SmtpFromDisplay = s.UseCustomSmtp
                ? (string.IsNullOrWhiteSpace(s.FromName) ? s.FromAddress : $"{s.FromName} <{s.FromAddress}>")
                : "Managed internally";

            SmtpRecipients.Clear();
            var any = false;
            // The list under the editor uses the service's parser; any stays false when the parser
            // yields no address, even if the text is not blank.
            foreach (var addr in SmtpSettingsService.ParseRecipients(s.Recipients))
            {
                SmtpRecipients.Add(addr);
                any = true;
            }

            // Status by (enabled, has addresses): enabled with addresses → Active with a count
            // such as "to 3 recipients"; enabled without → a warning; disabled → Disabled whatever
            // the list holds.
            var (status, color, lastTested) = (s.IsEnabled, any) switch
            {
                (true,  true)  => ("Active",
                                   "#2D9B5E",
                                   $"An email will be sent to {SmtpRecipients.Count} recipient{(SmtpRecipients.Count == 1 ? "" : "s")} if a scheduled backup fails."),
                (true,  false) => ("Enabled, no recipients",
                                   "#B58A0B",
                                   "Notifications are enabled but the recipient list is empty — no email will be sent until recipients are added."),
                (false, _)     => ("Disabled",
                                   "#7A7E89",
                                   "Notifications are turned off. Configuration is preserved but no email will be sent."),
            };
            SmtpStatusText        = status;
            SmtpStatusColor       = color;
            SmtpLastTestedText    = lastTested;
            _smtpSettingsLoaded = true;
            UpdateSmtpSaveStatus();
        }
        catch (Exception ex)
        {
            // Unlike the Error path, an exception leaves the fields and baseline as they were and
            // the loaded flag false.
            _logger.LogWarning(ex, "Could not refresh SMTP display card.");
            SmtpStatusText     = "Read error";
            SmtpStatusColor    = "#C0392B";
            SmtpLastTestedText = ex.Message;
            SmtpSaveStatusText = "Settings unavailable";
            SmtpSaveStatusColor = "#C0392B";
        }
    }

    // ---- Editable custom SMTP: validation / snapshot / build helpers ----

    /// <summary>
    /// Validates the editable custom-server fields before any save/test. Returns
    /// null when they're acceptable (or when the built-in server is selected and
    /// there are no custom fields to validate).
    /// </summary>
    private string? ValidateCustomSmtpInput()
    {
        // Checks run in order and return the first message. Example: custom on, host set, port "0"
        // → the port message; port "587" with a from address lacking @ → the from-address message.
        if (!SmtpUseCustomServer) return null;
        if (string.IsNullOrWhiteSpace(SmtpCustomHost))
            return "Enter the mail server address (for example smtp.office365.com).";
        if (!int.TryParse(SmtpCustomPort?.Trim(), out var p) || p is < 1 or > 65535)
            return "Enter a port number from 1 to 65535 (usually 587).";
        if (string.IsNullOrWhiteSpace(SmtpCustomFromAddress))
            return "Enter the address that alerts should be sent from.";
        if (!SmtpCustomFromAddress.Contains('@'))
            return "The 'from' address does not look like an email address.";

        return null;
    }

    /// <summary>Snapshot the saved recipient + enabled state (used for dirty-tracking).</summary>
    private void SetSavedSmtpBaseline(string recipients, bool notificationsEnabled)
    {
        // Null recipients become empty so the Trim comparisons never see null.
        _savedSmtpRecipients          = recipients ?? "";
        _savedSmtpNotificationsEnabled = notificationsEnabled;

        OnPropertyChanged(nameof(SmtpRecipientsEdited));
        OnPropertyChanged(nameof(SmtpNotificationsEdited));
        OnPropertyChanged(nameof(SmtpHasUnsavedChanges));
        OnPropertyChanged(nameof(SmtpNotificationsBeingEnabled));
        OnPropertyChanged(nameof(SmtpRecipientTestRequired));
        OnPropertyChanged(nameof(SmtpRecipientSaveEnabled));
        UpdateSmtpSaveStatus();
    }

    /// <summary>
    /// Populate the editable server fields from a loaded SmtpSettings row and
    /// reset the edit baseline to them, so the card starts without unsaved changes.
    /// The password is never shown — the box is left blank.
    /// </summary>
    private void SetSavedSmtpServerBaseline(SmtpSettings? stored)
    {
        // A null row or a built-in row gives a blank custom baseline with TLS on; the on-screen
        // port still shows 587, so switching to custom starts from it.
        var custom = stored?.UseCustomSmtp ?? false;
        _savedSmtpUseCustomServer  = custom;
        _savedSmtpCustomHost       = custom ? (stored!.Host ?? "") : "";
        _savedSmtpCustomPort       = custom ? stored!.Port.ToString() : "";
        _savedSmtpCustomUsername   = custom ? (stored!.Username ?? "") : "";
        _savedSmtpCustomFromAddress = custom ? (stored!.FromAddress ?? "") : "";
        _savedSmtpCustomUseSecure  = custom ? stored!.UseSecure : true;

        // The baseline fields are written before the bound properties, so the change hooks fired
        // here already compare against the new baseline.
        SmtpUseCustomServer   = custom;
        SmtpCustomHost        = _savedSmtpCustomHost;
        SmtpCustomPort        = custom ? _savedSmtpCustomPort : "587";
        SmtpCustomUsername    = _savedSmtpCustomUsername;
        SmtpCustomFromAddress = _savedSmtpCustomFromAddress;
        SmtpCustomUseSecure   = _savedSmtpCustomUseSecure;
        SmtpCustomPassword    = "";          // never echo the stored password into the UI
        // The view owns the password box, so it is asked to clear it as well as the bound text.
        ClearCustomSmtpPasswordRequested?.Invoke();

        NotifySmtpServerSettingsChanged();
        // Set again after the notifier, which already cleared it; a reload never carries a passed
        // test forward.
        SmtpRecipientTestSucceeded = false;
    }

    /// <summary>
    /// Build the new authoritative SmtpSettings row from the edit state. When the
    /// user left the password box blank, keep the previously stored password.
    /// Recipients are trimmed on the way out.
    /// </summary>
    private SmtpSettings BuildSmtpSettingsFromUi(SmtpSettings? stored)
    {
        // Starts from the stored row, or SmtpSettings.Default when there is none, so fields not
        // edited here keep their stored values.
        var baseline = stored ?? SmtpSettings.Default;

        // While the custom server is off, the settings row records the built-in
        // delivery choice — the recipient list and enabled checkbox remain authoritative.
        if (!SmtpUseCustomServer)
        {
            // Built-in delivery changes only the recipients, the enabled flag and the mode; any
            // stored custom host and password stay in the row.
            return baseline with
            {
                Recipients   = SmtpRecipientsInput.Trim(),
                IsEnabled    = SmtpNotificationsEnabled,
                UseCustomSmtp = false,
            };
        }

        // A blank box keeps the stored password only when the stored row was already custom;
        // switching from built-in with a blank box gives an empty password.
        var password = string.IsNullOrEmpty(SmtpCustomPassword)
            ? (stored?.UseCustomSmtp == true ? stored.Password : "")
            : SmtpCustomPassword;

        // Example: port "2525" → 2525; "abc" or "0" → 587. Save validates only when alerts are on
        // with recipients, so with alerts off such text is stored as 587. FromName gets a default
        // when blank, and Domain and TargetName are emptied.
        return baseline with
        {
            Host        = SmtpCustomHost.Trim(),
            Port        = int.TryParse(SmtpCustomPort?.Trim(), out var p) && p > 0 ? p : 587,
            Username    = SmtpCustomUsername.Trim(),
            Password    = password,
            FromAddress = SmtpCustomFromAddress.Trim(),
            FromName    = string.IsNullOrWhiteSpace(baseline.FromName) ? "SmartScheduler Alert" : baseline.FromName,
            Domain      = "",
            TargetName  = "",
            UseSecure   = SmtpCustomUseSecure,
            Recipients  = SmtpRecipientsInput.Trim(),
            IsEnabled   = SmtpNotificationsEnabled,
            UseCustomSmtp = true,
        };
    }

    /// <summary>
    /// Validates, then tests a draft built from the stored row plus the unsaved fields, without
    /// saving it. The outcome sets SmtpRecipientTestSucceeded, which Save checks whenever a test is
    /// required.
    /// </summary>
    [RelayCommand]
    private async Task TestEmailRecipientsAsync()
    {
        if (SmtpRecipientBusy) return;

        // Validate editable custom-server fields before sending a test (no-op when
        // the built-in server is selected).
        var customInputError = ValidateCustomSmtpInput();
        if (customInputError is not null)
        {
            SmtpRecipientEditStatus = customInputError;
            return;
        }

        SmtpRecipientBusy = true;
        // Cleared before sending, so a failed or thrown test leaves Save blocked wherever a test
        // is required.
        SmtpRecipientTestSucceeded = false;
        SmtpRecipientEditStatus = "Sending test email...";
        try
        {
            using var scope = _scopes.CreateScope();
            var settingsSvc = scope.GetRequiredService<SmtpSettingsService>();
            var loaded = await settingsSvc.LoadAsync();
            if (loaded.Error is not null)
            {
                // A load error becomes an exception so the catch reports it like any other
                // failure.
                throw new InvalidOperationException("Could not load SMTP settings: " + loaded.Error);
            }

            // Build the result from the editable fields (server values protected
            // from blanks via BuildSmtpSettingsFromUi), not the raw stored row.
            var draft = BuildSmtpSettingsFromUi(loaded.Settings);
            var result = await settingsSvc.TestAsync(draft);
            SmtpRecipientTestSucceeded = result.Success;
            SmtpRecipientEditStatus = result.Message;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Email recipient test failed.");
            SmtpRecipientEditStatus = "Test failed: " + ex.Message;
        }
        finally
        {
            SmtpRecipientBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveEmailRecipientsAsync()
    {
        // Validation of the server fields applies only when alerts are on with recipients;
        // otherwise the card can be saved with incomplete custom fields.
        if (SmtpRecipientBusy) return;

        // Validate the editable custom-server fields before saving (only when the
        // notifications are on and the recipient list is non-empty).
        if (SmtpNotificationsEnabled && !SmtpRecipientsEmpty)
        {
            var customInputError = ValidateCustomSmtpInput();
            if (customInputError is not null)
            {
                SmtpRecipientEditStatus = customInputError;
                return;
            }
        }

        // One check covers unsaved changes, busy and the test requirement; the same message is
        // shown whichever of them fails.
        if (!SmtpRecipientSaveEnabled)
        {
            SmtpRecipientEditStatus = "Send a successful test email before saving these notification settings.";
            return;
        }

        SmtpRecipientBusy = true;
        // Captured before the save because the reload below resets the baseline, which would make
        // it false.
        var serverSettingsChanged = SmtpServerSettingsEdited;
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SmtpSettingsService>();

            // Start from the stored row so fields not edited here are kept.
            var load = await svc.LoadAsync();
            if (load.Error is not null)
            {
                // A load error becomes an exception, so the catch shows it and nothing is written.
                throw new InvalidOperationException("Could not load SMTP settings: " + load.Error);
            }
            // Build the authoritative row from the editable fields — recipients,
            // the enabled checkbox AND any edited server fields all save together.
            var updated = BuildSmtpSettingsFromUi(load.Settings);
            await svc.SaveAsync(updated);

            // The reload takes the baseline from what was actually stored and clears the password
            // box.
            await RefreshSmtpDisplayAsync();
            // Cleared after the reload so the next edit needs a fresh test.
            SmtpRecipientTestSucceeded = false;
            // The message is chosen by priority: alerts off, then an empty list, then whether
            // server fields changed.
            SmtpRecipientEditStatus =
                !SmtpNotificationsEnabled  ? "Email notifications turned off."
                : SmtpRecipientsEmpty       ? "Saved, but no recipients are set — no alert emails will be sent."
                : serverSettingsChanged     ? "Email settings saved."
                : "Email recipients saved.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving email recipients failed.");
            SmtpRecipientEditStatus = "Save failed: " + ex.Message;
        }
        finally
        {
            SmtpRecipientBusy = false;
        }
    }

    [RelayCommand]
    public async Task RefreshLicenseAsync()
    {
        // Asks the service to check again and shows the result directly, without waiting for
        // StatusChanged.
        var info = await _licenseService.CheckAsync();
        ApplyLicense(info);
    }

    /// <summary>
    /// The threshold field and Save both lock while IsBusy is set; the field also locks while
    /// alerts are off.
    /// </summary>
    public bool SspUsageThresholdInputEnabled => SspUsageAlertsEnabled && !IsBusy;
    public bool SspAlertSaveEnabled => HasUnsavedSspAlertChanges && !IsBusy;

    public string SspUsageAlertSummary
    {
        get
        {
            // Example: enabled with " 75 " → the 75% sentence; "0", "101" or "abc" → the prompt
            // for 1 to 100; disabled → the off sentence whatever the text.
            if (!SspUsageAlertsEnabled)
            {
                return "Storage usage warnings are off.";
            }

            if (!int.TryParse(SspUsageThresholdPercent?.Trim(), out var percent) || percent is < 1 or > 100)
            {
                return "Enter a whole-number threshold from 1 to 100.";
            }

            return $"An email will be sent when an active SSP connection reaches {percent}% storage usage.";
        }
    }

    /// <summary>Raised when Add connection is clicked; the view opens the add-connection dialog.</summary>
    public Action? AddCredentialRequested { get; set; }

    /// <summary>
    /// Maps the status to a label and color, a summary sentence and detail fields, each showing a
    /// dash when missing. Valid, ExpiringSoon and Expired share one label and summary here;
    /// ReaderError gets a warning label and the help panel.
    /// </summary>
    private void ApplyLicense(LicenseInfo info)
    {
        (LicenseStatusText, LicenseStatusColor) = info.Status switch
        {
            LicenseStatus.Valid                 => ("Active",            "#2D9B5E"),
            LicenseStatus.ExpiringSoon          => ("Active",            "#2D9B5E"),
            LicenseStatus.Expired               => ("Active",            "#2D9B5E"),
            LicenseStatus.ReaderError           => ("Active — check reader", "#B58A0B"),
            LicenseStatus.NotActivated          => ("Not activated",     "#C0392B"),
            LicenseStatus.Deactivated           => ("Deactivated",       "#C0392B"),
            LicenseStatus.Blocked               => ("Blocked",           "#C0392B"),
            _                                   => ("Unknown",           "#7A7E89"),
        };

        LicenseAccessSummary = info.Status switch
        {
            LicenseStatus.Valid or LicenseStatus.ExpiringSoon
            or LicenseStatus.Expired =>
                "An activated EldeNix product license was found. SmartScheduler is ready to use.",
            LicenseStatus.ReaderError =>
                "SmartScheduler remains available, but the local license reader needs attention.",
            LicenseStatus.NotActivated =>
                "Activate any EldeNix product license on this machine to use SmartScheduler.",
            LicenseStatus.Deactivated =>
                "EldeNix license files were found, but none of their products is active.",
            LicenseStatus.Blocked =>
                "SmartScheduler access has been blocked by your service provider.",
            _ =>
                "The EldeNix product license status could not be determined.",
        };

        LicenseProduct        = info.ProductName ?? "—";
        // Company name followed by RegisteredCompanyRoc in parentheses when that value is present.
        LicenseCompany        = string.IsNullOrWhiteSpace(info.RegisteredCompanyName)
            ? "—"
            : info.RegisteredCompanyName
                + (string.IsNullOrWhiteSpace(info.RegisteredCompanyRoc) ? "" : $" ({info.RegisteredCompanyRoc})");
        LicenseType           = info.ProductLicenseType ?? "—";
        LicenseActivationDate = info.ProductActivationDate?.ToString("yyyy-MM-dd") ?? "—";
        LicenseExpiryDate     = info.CoverExpiryDate?.ToString("yyyy-MM-dd") ?? "—";
        LicenseDaysRemaining  = info.CoverDaysToExpire?.ToString() ?? "—";
        // Days-remaining color: null uses the neutral text color; 0 or less one color; 1 to 7 a
        // second; above 7 a third. Example: 5 → the second, 30 → the third.
        LicenseDaysRemainingColor = info.CoverDaysToExpire is null
            ? "#1F2430"
            : info.CoverDaysToExpire <= 0
                ? "#C0392B"
                : info.CoverDaysToExpire <= 7
                    ? "#B58A0B"
                    : "#2D9B5E";
        LicenseUserCount      = info.ProductLicenseUserCount?.ToString() ?? "—";
        // Fall back to the default provider details when the reader returns none.
        LicenseProvider       = string.IsNullOrWhiteSpace(info.ServiceProviderName)      ? "EldeNix"               : info.ServiceProviderName;
        LicenseProviderPhone  = string.IsNullOrWhiteSpace(info.ServiceProviderTelephone) ? "555-0100"                : info.ServiceProviderTelephone;
        LicenseProviderEmail  = string.IsNullOrWhiteSpace(info.ServiceProviderEmail)     ? "sales@provider.example"  : info.ServiceProviderEmail;
        LicenseProviderWebsite= string.IsNullOrWhiteSpace(info.ServiceProviderWebSite)   ? "https://www.provider.example/" : info.ServiceProviderWebSite;

        // The help panel and its detail appear only for ReaderError; a missing message gets a
        // fixed placeholder.
        LicenseShowReaderHelp   = info.Status == LicenseStatus.ReaderError;
        LicenseReaderErrorDetail = info.Status == LicenseStatus.ReaderError
            ? (info.ErrorMessage ?? "(no detail returned by SLR)")
            : "";
    }

    // ---- IIS (in-app shortcut to inetmgr.exe) ----
    [RelayCommand]
    private void OpenIisManager()
    {
        try
        {
            // UseShellExecute lets the shell find inetmgr.exe; any launch failure is logged and
            // shows install guidance with the underlying message.
            Process.Start(new ProcessStartInfo("inetmgr.exe") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not launch inetmgr.exe");
            System.Windows.MessageBox.Show(
                "Could not open IIS Manager.\n\n" +
                "Make sure IIS Manager is installed:\n" +
                "  Control Panel → Programs → Turn Windows features on/off →\n" +
                "  Internet Information Services → Web Management Tools →\n" +
                "  IIS Management Console.\n\n" +
                $"Underlying error: {ex.Message}",
                "Could not open IIS Manager",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    // ---- Edit… opens the connection-string dialog ----
    public Action? EditDbConnectionRequested { get; set; }

    /// <summary>
    /// The window sets these actions; the commands below do nothing while they are unset.
    /// </summary>
    public Action? OpenMigrationWizardRequested { get; set; }

    /// <summary>
    /// Raised when the view should clear its SMTP password box after the saved
    /// settings are reloaded.
    /// </summary>
    public Action? ClearCustomSmtpPasswordRequested { get; set; }

    [RelayCommand]
    private void EditDbConnection() => EditDbConnectionRequested?.Invoke();

    [RelayCommand]
    private void OpenMigrationWizard() => OpenMigrationWizardRequested?.Invoke();

    // ---- Export / Import schedules + app settings ----
    [RelayCommand]
    public async Task ExportSchedulesAsync()
    {
        // Returns before the dialog when busy; cancelling the dialog returns before IsBusy is set.
        if (IsBusy) return;
        // The suggested file name carries a yyyyMMdd-HHmmss stamp from MalaysiaTime.Now, and the
        // dialog prompts before overwriting an existing file.
        var dlg = new SaveFileDialog
        {
            Title = "Export SmartScheduler schedules",
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            FileName = $"smartscheduler-backup-{MalaysiaTime.Now:yyyyMMdd-HHmmss}.json",
            DefaultExt = ".json",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog() != true) return;

        IsBusy = true;
        StatusText = "Exporting...";
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SchedulesPortabilityService>();
            // IsBusy stays set until the export completes or fails, which blocks the other
            // IsBusy-guarded commands meanwhile.
            await svc.ExportToFileAsync(dlg.FileName);
            StatusText = "Exported to " + dlg.FileName;
            System.Windows.MessageBox.Show(
                $"Schedules exported successfully.\n\n" +
                $"File: {dlg.FileName}\n\n" +
                $"Note: SSP connection tokens and the SMTP password are NOT included in the export " +
                $"(they're encrypted to this machine's Windows user and can't be moved). After " +
                $"importing on another machine, re-add the SSP connections and re-enter the SMTP password.",
                "Export complete", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Schedule export failed.");
            StatusText = "Export failed: " + ex.Message;
            System.Windows.MessageBox.Show(
                $"Export failed:\n\n{ex.Message}",
                "Export failed", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public async Task ImportSchedulesAsync()
    {
        // Flow: pick a file, inspect it, ask about SMTP, ask about name conflicts, confirm once,
        // apply, then resync the scheduler. Cancelling at any prompt returns before ApplyAsync is
        // called.
        if (IsBusy) return;
        var dlg = new OpenFileDialog
        {
            Title = "Import SmartScheduler schedules",
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dlg.ShowDialog() != true) return;

        IsBusy = true;
        StatusText = "Reading file...";
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SchedulesPortabilityService>();

            // Read the file - to show counts and to detect conflicts BEFORE
            // asking the user for a decision.
            var (bundle, conflicts) = await svc.InspectFileAsync(dlg.FileName);

            // The same summary text becomes the body of the SMTP prompt.
            bool hasSmtpSettings = bundle.SmtpSettings is not null;
            var info = $"File: {System.IO.Path.GetFileName(dlg.FileName)}\n" +
                       $"Exported: {bundle.ExportedAt:yyyy-MM-dd HH:mm}" +
                       (string.IsNullOrEmpty(bundle.SourceMachine) ? "" : $" on {bundle.SourceMachine}") + "\n" +
                       $"Schedules in file: {bundle.Schedules.Count}\n" +
                       $"Name conflicts with existing schedules: {conflicts.Count}\n" +
                       $"SMTP settings: {(hasSmtpSettings ? "included" : "not included")}\n";

            // Decide what to apply so the user has one final confirm.
            bool applySmtp = false;
            // SMTP prompt: Yes applies, No skips, Cancel stops the whole import. A file without
            // SMTP settings skips the prompt and applies none.
            if (hasSmtpSettings)
            {
                var smtpChoice = System.Windows.MessageBox.Show(
                    info + "\nApply the SMTP settings from this file?\n" +
                    "(The SMTP password is NOT in the file — you'll need to re-enter it via the " +
                    "hidden admin dialog after import, if not already saved on this machine.)",
                    "Import — apply SMTP?",
                    System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
                if (smtpChoice == System.Windows.MessageBoxResult.Cancel)
                {
                    StatusText = "Import cancelled.";
                    return;
                }
                applySmtp = smtpChoice == System.Windows.MessageBoxResult.Yes;
            }

            // AddAsNew is used when there are no conflicts, and also when the conflict dialog is
            // cancelled or closed.
            var conflictMode = ImportConflictMode.AddAsNew; // safest default
            if (conflicts.Count > 0)
            {
                // At most five names are listed. Example: 7 conflicts → five bullet lines, then
                // "...and 2 more".
                var conflictList = string.Join("\n", conflicts.Take(5).Select(n => "   • " + n));
                if (conflicts.Count > 5) conflictList += $"\n   • ...and {conflicts.Count - 5} more";
                var mode = System.Windows.MessageBox.Show(
                    $"{conflicts.Count} schedule(s) in this file have the same Name as existing schedules:\n\n" +
                    $"{conflictList}\n\n" +
                    $"How should I handle them?\n\n" +
                    $"  • Yes  = Overwrite existing schedules in place\n" +
                    $"  • No   = Skip imported, keep existing\n" +
                    $"  • Cancel = Add imported as new (existing untouched, conflicts renamed to '(imported)')",
                    "Import — conflict resolution",
                    System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
                // Yes → Overwrite, No → Skip, anything else → AddAsNew.
                conflictMode = mode switch
                {
                    System.Windows.MessageBoxResult.Yes => ImportConflictMode.Overwrite,
                    System.Windows.MessageBoxResult.No => ImportConflictMode.Skip,
                    _ => ImportConflictMode.AddAsNew,
                };
            }

            // Readable name of the chosen mode for the final confirmation.
            var label = conflictMode switch
            {
                ImportConflictMode.Skip => "Skip",
                ImportConflictMode.Overwrite => "Overwrite",
                _ => "Add as new",
            };
            var finalConfirm = System.Windows.MessageBox.Show(
                "Apply import now?\n\n" +
                $"  • Schedules: {bundle.Schedules.Count} (conflict mode: {label})\n" +
                $"  • SMTP settings: {(applySmtp ? "yes" : "no")}\n\n" +
                $"This will change your live SmartScheduler database.",
                "Confirm import",
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question);
            // Anything but OK cancels; nothing has been applied at this point.
            if (finalConfirm != System.Windows.MessageBoxResult.OK)
            {
                StatusText = "Import cancelled."; return;
            }

            StatusText = "Applying import...";
            // ApplyAsync runs in the scope that inspected the file; its report supplies the counts
            // shown below.
            var report = await svc.ApplyAsync(bundle, conflictMode, applySmtp);

            // Push the new schedule set into Quartz so newly-added/overwritten schedules
            // start firing on their cron without an app restart.
            try { await scope.GetRequiredService<SchedulerHost>().SyncSchedulesAsync(CancellationToken.None); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Quartz re-sync after import failed; will pick up at next periodic sync.");
            }

            // A failed scheduler resync is only logged, so the import is still reported as
            // complete.
            StatusText = $"Imported {report.SchedulesImported} ({report.SchedulesOverwritten} overwrote, " +
                         $"{report.SchedulesAddedAsNew} added as new), skipped {report.SchedulesSkipped}.";

            // Warnings are added as bullets only when the report has any.
            var warnSnippet = report.Warnings.Count == 0
                ? ""
                : "\n\nNotes:\n" + string.Join("\n", report.Warnings.Select(w => "  • " + w));
            System.Windows.MessageBox.Show(
                $"Import complete.\n\n" +
                $"Schedules imported:    {report.SchedulesImported}\n" +
                $"  Overwrote existing:  {report.SchedulesOverwritten}\n" +
                $"  Added as new:        {report.SchedulesAddedAsNew}\n" +
                $"Schedules skipped:     {report.SchedulesSkipped}\n" +
                $"SMTP applied:          {(report.SmtpApplied ? "yes" : "no")}\n" +
                $"SSP connections missing: {report.SspCredentialsMissing}" +
                warnSnippet,
                "Import complete", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Schedule import failed.");
            StatusText = "Import failed: " + ex.Message;
            System.Windows.MessageBox.Show(
                $"Import failed:\n\n{ex.Message}",
                "Import failed", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Re-reads the connection strings from disk so the panel reflects post-upgrade values.
    /// </summary>
    public void RefreshConnectionDisplay()
    {
        // Reads appsettings.json with JsonDocument rather than through IConfiguration and updates
        // only the keys it finds; a missing file or section leaves the display unchanged, and
        // parse errors are logged.
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(path))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("ConnectionStrings", out var cs))
                {
                    if (cs.TryGetProperty("BackupSqlServer", out var b))
                    {
                        // A JSON null keeps the previous string, and the summary is rebuilt from
                        // whichever value remains.
                        BackupServerConnectionString = b.GetString() ?? BackupServerConnectionString;
                        BackupServerSummary = DescribeServer(BackupServerConnectionString);
                    }
                    if (cs.TryGetProperty("SchedulerDb", out var s))
                        SchedulerDbDisplay = ResolveSchedulerDbDisplayFromString(s.GetString());
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not refresh connection display.");
        }
    }

    private static string ResolveSchedulerDbDisplay(IConfiguration config)
        => ResolveSchedulerDbDisplayFromString(config.GetConnectionString("SchedulerDb"));

    /// <summary>
    /// Turns a connection string into a full file path. Example: empty → "Data
    /// Source=SmartScheduleDB.db" → that file under AppContext.BaseDirectory; "Data
    /// Source=D:\data\s.db" stays as given. Text not starting with "Data Source=" (any case) is
    /// used whole as the path.
    /// </summary>
    private static string ResolveSchedulerDbDisplayFromString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = "Data Source=SmartScheduleDB.db";
        }

        var dbPath = raw.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
            ? raw["Data Source=".Length..].Trim()
            : raw.Trim();

        if (!Path.IsPathRooted(dbPath))
        {
            dbPath = Path.Combine(AppContext.BaseDirectory, dbPath);
        }

        return dbPath;
    }

    // ---- SSP Credentials CRUD (popup-based) ----
    [RelayCommand]
    public async Task RefreshCredentialsAsync()
    {
        // Guarded by IsBusy, unlike LoadCredentialsCoreAsync, which other commands call while they
        // already hold IsBusy.
        if (IsBusy) return;
        IsBusy = true;
        try { await LoadCredentialsCoreAsync(); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Replaces the grid contents and puts a count in StatusText; when ListAsync fails, the old
    /// rows stay and the error goes to the log and the status line.
    /// </summary>
    private async Task LoadCredentialsCoreAsync()
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SspCredentialService>();
            var creds = await svc.ListAsync();
            SspCredentials.Clear();
            foreach (var c in creds) SspCredentials.Add(c);
            StatusText = $"{SspCredentials.Count} SSP connection(s) configured";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load SSP credentials");
            StatusText = "Failed to load credentials: " + ex.Message;
        }
    }

    [RelayCommand]
    private void AddCredential() => AddCredentialRequested?.Invoke();

    // ---- SQL Server connections (popup-based CRUD like SSP) ----

    /// <summary>Page-load entry point (no IsBusy guard, mirrors the credential loader).</summary>
    public Task RefreshSqlServersAsync() => LoadSqlServersCoreAsync();

    /// <summary>
    /// Reentrancy flag for LoadSqlServersCoreAsync; a call made while a load runs returns at once
    /// without waiting for it.
    /// </summary>
    private bool _loadingSqlServers;

    private async Task LoadSqlServersCoreAsync()
    {
        // Reentrancy guard: two loads started close together must not
        // re-populate the grid concurrently.
        if (_loadingSqlServers) return;
        _loadingSqlServers = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SqlServerConnectionService>();
            var connections = await svc.ListAsync();

            // Re-select the row that was selected before the reload (ConnectionId is a value type).
            var keepId = SelectedSqlServer?.ConnectionId;

            SqlServers.Clear();
            foreach (var c in connections) SqlServers.Add(c);

            // Keeps the earlier selection by ConnectionId; if that row is gone the selection
            // becomes null. Example: row 7 selected and still listed → the new object for row 7 is
            // selected.
            SelectedSqlServer = keepId is null
                ? null
                : SqlServers.FirstOrDefault(r => r.ConnectionId == keepId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load SQL Servers");
            StatusText = "Failed to load the SQL Server list: " + ex.Message;
        }
        finally
        {
            _loadingSqlServers = false;
        }
    }

    [RelayCommand]
    private void AddSqlServer() => AddSqlServerRequested?.Invoke();

    [RelayCommand]
    private void EditSqlServer()
    {
        // Passes only the id to the window's handler; nothing happens without a selection.
        if (SelectedSqlServer is null) return;
        EditSqlServerRequested?.Invoke(SelectedSqlServer.ConnectionId);
    }

    [RelayCommand]
    private async Task TestSqlServerAsync()
    {
        if (SelectedSqlServer is null || IsBusy) return;
        // The server name is captured up front for the status text.
        var server = SelectedSqlServer.ServerName;
        IsBusy = true;
        StatusText = "Testing " + server + "...";
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SqlServerConnectionService>();
            var result = await svc.TestSavedAsync(SelectedSqlServer.ConnectionId);
            // Refresh so the Last tested / Last result columns show the outcome.
            await LoadSqlServersCoreAsync();
            // The reload just before this puts the stored test outcome into the grid; the status
            // shows the service's message.
            StatusText = result.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SQL Server test failed");
            StatusText = "Test failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveSqlServerAsync()
    {
        // Confirms first; declining sets a status and returns before IsBusy is set.
        if (SelectedSqlServer is null || IsBusy) return;
        var server = SelectedSqlServer.ServerName;

        var confirm = System.Windows.MessageBox.Show(
            "Remove SQL Server " + server + " from the list?\n\n" +
            "The server and its databases are not changed. Removal is refused while a " +
            "schedule still uses it.",
            "Remove SQL Server",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            StatusText = "Remove cancelled.";
            return;
        }

        IsBusy = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SqlServerConnectionService>();
            var result = await svc.DeleteAsync(SelectedSqlServer.ConnectionId);

            // Blocked means nothing was removed; the blocking schedule names are listed and the
            // grid is not reloaded.
            if (result.Blocked)
            {
                var list = string.Join("\n", result.BlockingScheduleNames.Select(n => "   - " + n));
                System.Windows.MessageBox.Show(
                    server + " cannot be removed because these schedules still back up " +
                    "databases on it:\n\n" + list +
                    "\n\nMove those schedules to another server or delete them first.",
                    "SQL Server is in use",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                StatusText = server + " was not removed; " +
                    result.BlockingScheduleNames.Count + " schedule(s) still use it.";
                return;
            }

            await LoadSqlServersCoreAsync();
            // Deleted false without Blocked means the row no longer existed; either way the grid
            // has been reloaded.
            StatusText = result.Deleted
                ? "Removed " + server + "."
                : server + " was already removed.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove SQL Server");
            StatusText = "Failed to remove: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The effective app-wide default connection string, for summaries.</summary>
    private string EffectiveDefaultConnectionString()
    {
        // Returns empty on failure, which DescribeServer shows as "(not configured)".
        try
        {
            using var scope = _scopes.CreateScope();
            return scope.GetRequiredService<SqlServerConnectionService>().DefaultConnectionString;
        }
        catch { return ""; }
    }

    /// <summary>Human-readable one-liner for any connection string.</summary>
    private static string DescribeServer(string connectionString)
    {
        // Example: "Server=SQL01;Integrated Security=true" → "SQL01  —  " followed by
        // SqlServerNames.DescribeLogin for integrated security. Blank text, the placeholder or a
        // string the builder cannot parse gives "(not configured)".
        if (string.IsNullOrWhiteSpace(connectionString) || connectionString == "(not configured)")
            return "(not configured)";
        try
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            return builder.DataSource + "  —  " +
                SqlServerNames.DescribeLogin(builder.IntegratedSecurity, builder.UserID);
        }
        catch
        {
            return "(not configured)";
        }
    }

    // ---- SSP health alerts (per credential + app-wide threshold) ----

    private async Task LoadSspAlertSettingsAsync()
    {
        // A stored threshold of 0 or less means alerts are off, and the field then shows the
        // service's default percent. These writes are suppressed, and the loaded flag is set even
        // on failure so later edits are tracked.
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SspHealthAlertService>();
            var threshold = await svc.LoadUsageThresholdAsync();
            _suppressSspAlertChangeTracking = true;
            SspUsageAlertsEnabled = threshold > 0;
            SspUsageThresholdPercent = (threshold > 0 ? threshold : SspHealthAlertService.DefaultUsageThresholdPercent).ToString();
            _sspAlertSettingsLoaded = true;
            SetSspAlertSavedState(threshold);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load SSP alert settings — using default threshold.");
            _sspAlertSettingsLoaded = true;
            SspAlertSaveStatusText = "Could not load saved alert settings.";
            SspAlertSaveStatusColor = "#C0392B";
        }
        finally
        {
            _suppressSspAlertChangeTracking = false;
        }
    }

    [RelayCommand]
    private async Task SaveSspUsageThresholdAsync()
    {
        if (IsBusy) return;

        // Validation runs only with alerts on; with them off any text is accepted, because 0 is
        // stored.
        if (SspUsageAlertsEnabled && (!int.TryParse(SspUsageThresholdPercent?.Trim(), out var enteredPercent) || enteredPercent is < 1 or > 100))
        {
            SspAlertSaveStatusText = "Enter a whole number from 1 to 100.";
            SspAlertSaveStatusColor = "#C0392B";
            StatusText = "Storage alert threshold was not saved.";
            return;
        }

        // Example: on with "85" → 85; off → 0 whatever the field says.
        var storedPercent = SspUsageAlertsEnabled && int.TryParse(SspUsageThresholdPercent?.Trim(), out var parsedPercent)
            ? parsedPercent
            : 0;
        IsBusy = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var alertSvc = scope.GetRequiredService<SspHealthAlertService>();
            await alertSvc.SaveUsageThresholdAsync(storedPercent);
            _suppressSspAlertChangeTracking = true;
            // After saving 0 the field is reset to the default percent under suppression, so the
            // reset does not count as an edit.
            SspUsageThresholdPercent = (storedPercent > 0 ? storedPercent : SspHealthAlertService.DefaultUsageThresholdPercent).ToString();
            SetSspAlertSavedState(storedPercent);
            StatusText = storedPercent == 0
                ? "SSP storage-usage alerts turned off."
                : $"SSP storage-usage alert saved at {storedPercent}%.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save SSP usage threshold");
            SspAlertSaveStatusText = "Save failed. Try again.";
            SspAlertSaveStatusColor = "#C0392B";
            StatusText = "Failed to save threshold: " + ex.Message;
        }
        finally
        {
            _suppressSspAlertChangeTracking = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Ignored during writes made in code and before the first load attempt finishes.
    /// </summary>
    private void MarkSspAlertSettingsDirty()
    {
        if (_suppressSspAlertChangeTracking || !_sspAlertSettingsLoaded)
        {
            return;
        }

        HasUnsavedSspAlertChanges = true;
        SspAlertSaveStatusText = "Unsaved changes";
        SspAlertSaveStatusColor = "#B7791F";
    }

    /// <summary>
    /// Shared by load and save; 0 shows the "warnings are off" text.
    /// </summary>
    private void SetSspAlertSavedState(int storedPercent)
    {
        HasUnsavedSspAlertChanges = false;
        SspAlertSaveStatusText = storedPercent == 0
            ? "Saved: storage warnings are off"
            : $"Saved: alert at {storedPercent}% usage";
        SspAlertSaveStatusColor = "#2D9B5E";
    }

    /// <summary>
    /// Called by the per-row checkbox in the grid. Persists NotifyExpiryDaily and refreshes
    /// status. Idempotent — safe to call even if the user toggled it twice before save.
    /// </summary>
    public async Task SetCredentialExpiryDailyAsync(int credentialId, bool daily, string displayName)
    {
        // On failure the credential list is reloaded so the grid checkbox shows the stored value
        // again.
        try
        {
            using var scope = _scopes.CreateScope();
            var alertSvc = scope.GetRequiredService<SspHealthAlertService>();
            await alertSvc.SetNotifyExpiryDailyAsync(credentialId, daily);
            StatusText = daily
                ? $"'{displayName}': license-expiry email repeats daily during the final 2 weeks."
                : $"'{displayName}': one license-expiry email per renewal window.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle expiry-daily for credential {Id}", credentialId);
            StatusText = $"Failed to update '{displayName}': " + ex.Message;
            await LoadCredentialsCoreAsync();
        }
    }

    /// <summary>
    /// Called when the checkbox in the grid's Active column is toggled. Active=true makes
    /// the connection usable by schedules; Active=false is refused while schedules
    /// still use the connection, and the user is told which ones.
    /// </summary>
    public async Task SetCredentialActiveAsync(int credentialId, bool isActive, string displayName)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SspCredentialService>();
            // The outcome is Blocked with schedule names, Saved, or neither; the last case leaves
            // the status line unchanged.
            var outcome = await svc.SetActiveAsync(credentialId, isActive);

            if (outcome.Blocked)
            {
                var blockList = string.Join("\n", outcome.BlockingScheduleNames.Select(n => "   • " + n));
                System.Windows.MessageBox.Show(
                    $"'{displayName}' can't be disabled — the following schedule(s) are still using it:\n\n" +
                    $"{blockList}\n\n" +
                    $"Re-link these schedules to a different SSP connection, or remove them from the Schedules tab, then try again.",
                    "Connection is in use",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                StatusText = $"'{displayName}' stays active — {outcome.BlockingScheduleNames.Count} schedule(s) depend on it.";
                await LoadCredentialsCoreAsync();   // restore the checkbox to "Yes"
            }
            else if (outcome.Saved)
            {
                StatusText = isActive
                    ? $"'{displayName}' is now active."
                    : $"'{displayName}' is now disabled.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle Active for credential {Id}", credentialId);
            StatusText = $"Failed to update '{displayName}': " + ex.Message;
            await LoadCredentialsCoreAsync();
        }
    }

    [RelayCommand]
    private async Task TestCredentialAsync()
    {
        // Reloads the list after the test so the grid's last-result columns show the new outcome.
        if (SelectedCredential is null || IsBusy) return;
        IsBusy = true;
        StatusText = "Testing '" + SelectedCredential.Name + "'...";
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SspCredentialService>();
            var ok = await svc.TestAsync(SelectedCredential.CredentialId);
            StatusText = ok ? "Connection OK." : "Connection failed (see Last error column).";
            await LoadCredentialsCoreAsync();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteCredentialAsync()
    {
        if (SelectedCredential is null || IsBusy) return;
        // Falls back to the id, such as "#12", when the credential has no name.
        var name = string.IsNullOrWhiteSpace(SelectedCredential.Name)
            ? $"#{SelectedCredential.CredentialId}"
            : SelectedCredential.Name;

        var confirm = System.Windows.MessageBox.Show(
            $"Remove SSP connection '{name}'?\n\n" +
            $"- The stored access token will be revoked on SSP.\n" +
            $"- The encrypted token will be deleted from this machine.\n" +
            $"- Removal is blocked when any schedule still uses this connection.\n\n" +
            $"This cannot be undone.",
            "Remove SSP connection",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            StatusText = "Remove cancelled.";
            return;
        }

        IsBusy = true;
        StatusText = "Removing '" + name + "'...";
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<SspCredentialService>();
            var result = await svc.DeleteAsync(SelectedCredential.CredentialId);

            // Blocked means nothing was removed; the grid is not reloaded and the schedule count
            // goes to the status line.
            if (result.Blocked)
            {
                var list = string.Join("\n", result.BlockingScheduleNames.Select(n => "   - " + n));
                System.Windows.MessageBox.Show(
                    $"'{name}' cannot be removed because these schedules still use it:\n\n{list}\n\n" +
                    "Re-link or remove those schedules first, then try again.",
                    "Connection is in use",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                StatusText = $"'{name}' was not removed; {result.BlockingScheduleNames.Count} schedule(s) still use it.";
                return;
            }

            await LoadCredentialsCoreAsync();
            // Deleted false without Blocked means the credential was already gone; the grid has
            // been reloaded either way.
            StatusText = result.Deleted
                ? "Removed '" + name + "'."
                : "'" + name + "' was already removed.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete credential");
            StatusText = "Failed to remove: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Asks before launching; No or closing the box returns without setting IsBusy.
        var choice = System.Windows.MessageBox.Show(
            "Open SmartUpdater to check for and install updates?\n\n" +
            "SmartScheduler keeps running. If an update is found and you confirm it, " +
            "SmartUpdater closes SmartScheduler, installs the update, and starts it again.",
            "Check for updates",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (choice != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var svc = scope.GetRequiredService<IUpdateService>();
            await svc.LaunchUpdaterAsync(CancellationToken.None);

            // Updater launched cleanly — stamp the check time (Malaysia timezone).
            var checkedAt = MalaysiaTime.Now;
            // The check time is stamped only after LaunchUpdaterAsync returns without throwing; it
            // is shown first, then saved, and a failed save is only logged.
            LastUpdateCheck = FormatUpdateCheck(checkedAt);
            try
            {
                await _uiPreferences.SetLastUpdateCheckAsync(checkedAt);
            }
            catch (Exception prefEx)
            {
                _logger.LogWarning(prefEx, "Could not save the last update check time.");
            }
        }
        catch (System.IO.FileNotFoundException fnf)
        {
            // Caught before the general handler so the FileName of the missing file can be shown
            // as the expected location.
            System.Windows.MessageBox.Show(
                "SmartUpdater.exe was not found.\n\n" +
                $"Expected at: {fnf.FileName}",
                "Updater missing",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Launching updater failed.");
            System.Windows.MessageBox.Show(
                "Could not launch SmartUpdater.exe: " + ex.Message,
                "Updater error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Null → "Never"; otherwise a yyyy-MM-dd HH:mm:ss string.
    /// </summary>
    private static string FormatUpdateCheck(DateTime? checkedAt)
        => checkedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Never";
}
