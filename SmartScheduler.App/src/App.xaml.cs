using System.Windows;
using System.Security.Principal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SmartScheduler.App.Services;
using SmartScheduler.App.ViewModels;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Execution;
using SmartScheduler.Core.Time;
using Serilog;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;


namespace SmartScheduler.App;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;
    private bool _startupComplete;

    public IHost Host { get; private set; } = default!;

    /// <summary>
    /// Set to true by RequestRealShutdown (the tray menu's Quit, or closing without a tray icon) and by Windows sign-out.
    /// Used by MainWindow to decide whether to honor a Close() call or hide to the tray.
    /// </summary>
    public bool IsRealShutdownRequested { get; private set; }

    public static IServiceProvider Services => ((App)Current).Host?.Services
        ?? throw new InvalidOperationException("Host not started.");

    /// <summary>
    /// This is async void. Each await gives the dispatcher back, and an exception that escapes
    /// reaches DispatcherUnhandledException, which ends the app while _startupComplete is still
    /// false.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Single-instance guard, claimed before any window or tray icon exists.
        if (!TryAcquireSingleInstance())
        {
            // Nothing has been built yet, so OnExit sees no Host and no mutex. It neither stops
            // the licence agent nor releases anything.
            Shutdown();
            return;
        }

        // Must run before the licence agent and the host, so that failures there are logged as
        // well.
        ConfigureGlobalExceptionHandling();
        // Adopt (or start) the shared licence agent before the host is built.
        if (OperatingSystem.IsWindows())
        {
            Core.Licensing.LicenseAgentGuard.Initialize();
            // The first adopt runs without a logger because none exists yet. It is repeated with
            // one once the host is built.
            Core.Licensing.LicenseAgentGuard.Adopt();
        }
        // Covers Windows sign-out / shutdown.
        SessionEnding += (_, _) => RequestExternalShutdown();

        // Resolve assemblies that the default resolver misses from the app folder.
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
        {
            // Only "<simple name>.dll" in the app folder is tried. Returning null lets the load
            // fail as it normally would.
            var candidate = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return File.Exists(candidate) ? ctx.LoadFromAssemblyPath(candidate) : null;
        };

        string[] args = e.Args ?? Array.Empty<string>();
        // The flag must match exactly, ignoring case. Other arguments are ignored.
        bool startMinimized = args.Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));

        string operationalLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SmartScheduler", "logs", "smartscheduler-.log");

        Host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(cfg =>
            {
                // appsettings.json is read from the app folder, not the working directory. Because
                // it is optional, a missing file leaves the defaults below in effect.
                cfg.SetBasePath(AppContext.BaseDirectory);
                cfg.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
            })
            .UseSerilog((ctx, _, logger) =>
            {
                // A missing or unparseable Serilog:MinimumLevel falls back to Information.
                Serilog.Events.LogEventLevel minimumLevel = Enum.TryParse<Serilog.Events.LogEventLevel>(
                    ctx.Configuration["Serilog:MinimumLevel"],
                    ignoreCase: true,
                    out var configuredLevel)
                        ? configuredLevel
                        : Serilog.Events.LogEventLevel.Information;

                // Files roll daily, with the date added after the hyphen in the file name, and 14
                // are kept. With rollOnFileSizeLimit false, a day's file stops taking events once
                // it reaches 1 GiB. shared: true lets several processes append to the same file.
                logger
                    .MinimumLevel.Is(minimumLevel)
                    // These two sources are extremely chatty at Information level and
                    // drown out the jobs/executions/backups/licensing diagnostics this
                    // file is actually used for.
                    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
                    .MinimumLevel.Override("Quartz", Serilog.Events.LogEventLevel.Warning)
                    .Enrich.FromLogContext()
                    .WriteTo.File(
                        operationalLogPath,
                        rollingInterval: Serilog.RollingInterval.Day,
                        retainedFileCountLimit: 14,
                        fileSizeLimitBytes: 1024L * 1024L * 1024L,
                        rollOnFileSizeLimit: false,
                        buffered: false,
                        flushToDiskInterval: TimeSpan.FromSeconds(1),
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}",
                        shared: true);
            })
            .ConfigureServices((ctx, services) =>
            {
                // Both connection strings fall back to built-in defaults when the configuration
                // lacks them.
                string schedulerConnection = ctx.Configuration.GetConnectionString("SchedulerDb")
                    ?? "Data Source=SmartScheduleDB.db";

                // EF's SQLite provider resolves relative paths against the process CWD (a shortcut
                // launch gives no guarantee what that is), so pin it to the app folder instead.
                if (schedulerConnection.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "Data Source=SmartScheduleDB.db" becomes the app folder joined with
                    // "SmartScheduleDB.db". Rooted paths and strings that don't start with "Data
                    // Source=" are left as they are.
                    var raw = schedulerConnection["Data Source=".Length..].Trim();
                    if (!Path.IsPathRooted(raw))
                        schedulerConnection = "Data Source=" + Path.Combine(AppContext.BaseDirectory, raw);
                }

                string backupConnection = ctx.Configuration.GetConnectionString("BackupSqlServer")
                    ?? "Server=.\\Smart;Trusted_Connection=True;TrustServerCertificate=True;";

                services.AddSmartSchedulerCore(schedulerConnection, backupConnection, ctx.Configuration);

                services.AddSingleton<IServiceScopeFactoryAdapter, ServiceScopeFactoryAdapter>();
                services.AddSingleton<MainWindowViewModel>();
                // Transient view models are new on every resolve. MainWindowViewModel and
                // MainWindow are single shared instances.
                services.AddTransient<DashboardViewModel>();
                services.AddTransient<SchedulesViewModel>();
                services.AddTransient<HistoryViewModel>();
                services.AddTransient<SettingsViewModel>();
                services.AddTransient<AddSspCredentialViewModel>();
                services.AddTransient<ScheduleEditorViewModel>();
                services.AddTransient<CopyScheduleViewModel>();
                services.AddTransient<BulkEditViewModel>();
                services.AddTransient<SqlServerDialogViewModel>();
                services.AddTransient<EditDbConnectionViewModel>();
                services.AddTransient<MigrationWizardViewModel>();
                services.AddTransient<SmtpSettingsViewModel>();
                services.AddSingleton<AutoStartService>();
                services.AddSingleton<AppThemeService>();
                services.AddSingleton<HistoryReportExporter>();

                services.AddSingleton<TrayService>();
                services.AddSingleton<MainWindow>();
            })
            .Build();

        // Log the licence-guard state once the host (and its logger) exist.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var logger = Host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<App>>();
                logger.LogInformation("Licence agent guard: {State}",
                    Core.Licensing.LicenseAgentGuard.IsAvailable ? "active" : "UNAVAILABLE");
                // Re-validate the agent, this time with logging.
                Core.Licensing.LicenseAgentGuard.Adopt(logger);
            }
            catch { /* diagnostic only */ }
        }

        // Install (or verify/heal) the databases BEFORE the host starts its background
        // services, which query the schedule tables at startup.
        await EnsureDatabaseReadyAsync();

        // The previous run may have been stopped externally (Task Manager, reboot, crash) while a
        // job was marked Running; without this it stays "Running" forever. Do it before the
        // scheduler starts so no one sees a stale "running" row against a process that was killed.
        await ResetOrphanedRunningJobsAsync();

        // Apply the saved theme before the main window is created.
        try
        {
            // A failure here only leaves the default theme in place.
            var ui = Host.Services.GetRequiredService<SmartScheduler.Core.Preferences.UiPreferences>();
            await ui.LoadAsync();
            Host.Services.GetRequiredService<AppThemeService>().Apply(ui.ThemeKey);
        }
        catch { /* ignore — keep the default theme */ }

        // With "--minimized" the window is created but not shown.
        MainWindow window;
        try
        {
            window = Host.Services.GetRequiredService<MainWindow>();
        }
        catch (Exception mwEx)
        {
            WriteCrashLog("MainWindow construction failed", mwEx);
            MessageBox.Show(
                "SmartScheduler could not open its main window:\n\n" + mwEx.Message +
                "\n\nDetails were saved to the 'logs' folder next to the app.",
                "SmartScheduler", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        if (startMinimized)
        {
            window.WindowState = WindowState.Minimized;
            // The minimized window has no taskbar button, so the tray icon set up below is the way
            // to reach it.
            window.ShowInTaskbar = false;
        }
        else
        {
            window.Show();
        }
        Host.Services.GetRequiredService<TrayService>().Initialize();

        // Start the background services; a failure is logged and reported instead of ending the app.
        try
        {
            // Runs only after the database is ready and orphaned rows are reset. If it fails, the
            // UI and tray stay up.
            await Host.StartAsync();
        }
        catch (Exception hostStartEx)
        {
            WriteCrashLog("Host start failed", hostStartEx);
            MessageBox.Show(
                "SmartScheduler is running, but background scheduling may be unavailable.\n\n"
                + hostStartEx.Message,
                "SmartScheduler V2",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        // From here on, dispatcher errors are reported without ending the app.
        _startupComplete = true;
    }

    /// <summary>
    /// Tries to claim ownership of the global single-instance mutex for this Windows user.
    /// Returning false means another process already created it (or the check failed) and
    /// the caller should exit.
    /// </summary>
    private bool TryAcquireSingleInstance()
    {
        try
        {
            // The SID stays the same if the account is renamed. The user name is used only when
            // the identity has no SID.
            var userSid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
            string name = "Global\\SmartSchedulerV2.SingleInstance." + userSid;
            // "Global\" puts the name in the machine-wide namespace, so a second launch from
            // another session of the same user still finds it. The SID suffix lets different users
            // each run their own copy. ownedNow is true only if this call created the mutex and
            // now holds it.
            var mutex = new Mutex(initiallyOwned: true, name, out bool ownedNow);

            if (ownedNow)
            {
                _singleInstanceMutex = mutex;
                return true;
            }

            // Someone else owns it already — release our (un-acquired) handle and stand down.
            mutex.Dispose();

            MessageBox.Show(
                "SmartScheduler is already running for this Windows user.\n\n" +
                "Use the SmartScheduler icon in the system tray to open the existing window.",
                "SmartScheduler already running",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }
        catch (Exception ex)
        {
            // Fail closed. Duplicate schedulers could run jobs/backups twice, so never fall
            // through to normal startup just because the mutex probe threw.
            MessageBox.Show(
                "SmartScheduler could not verify whether another copy is already running, so this launch will close.\n\n" + ex.Message,
                "SmartScheduler startup blocked",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Marks runs and uploads that were still "Running"/"Uploading" when the previous process
    /// ended as failed, and resets schedules left in the running state.
    /// </summary>
    private async Task ResetOrphanedRunningJobsAsync()
    {
        if (Host == null) return;
        try
        {
            using var scope = Host.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
            var now = MalaysiaTime.Now;
            var runningLogs = await db.ExecutionLogs.Where(l => l.Status == ExecutionStatus.Running).ToListAsync();
            foreach (var log in runningLogs)
            {
                log.Status = ExecutionStatus.Failed;
                log.CompletedAt = now;
                // ??= keeps a duration that was already recorded. Math.Max stops a negative value
                // when StartedAt is later than now. Example: started 10:00:00, now 10:05:30, so
                // 330 seconds.
                log.DurationSeconds ??= Math.Max(0, (int)(now - log.StartedAt).TotalSeconds);
                log.ErrorMessage = "Interrupted — the app was closed while this run was in progress.";
                if (log.UploadStatus == UploadStatus.Uploading)
                {
                    log.UploadStatus = UploadStatus.Failed;
                    log.UploadFinishedAt ??= now;
                    log.UploadError ??= "Interrupted — the app was closed while this upload was in progress.";
                    log.FailureStage ??= ExecutionFailureStage.Upload;
                }
            }
            // These are uploads left in "Uploading" after their run had already ended. The status
            // filter keeps out the rows the first batch reads as Running in the database, since
            // those were handled above.
            var uploadingLogs = await db.ExecutionLogs
                .Where(l => l.UploadStatus == UploadStatus.Uploading && l.Status != ExecutionStatus.Running)
                .ToListAsync();
            foreach (var log in uploadingLogs)
            {
                log.UploadStatus = UploadStatus.Failed;
                log.UploadFinishedAt ??= now;
                log.UploadError ??= "Interrupted — the app was closed while this upload was in progress.";
                log.FailureStage ??= ExecutionFailureStage.Upload;
            }
            var runningSchedules = await db.Schedules.Where(s => s.LastStatus == JobStatus.Running).ToListAsync();
            foreach (var s in runningSchedules)
                s.LastStatus = JobStatus.Failed;
            // The database is written only when at least one row was changed.
            if (runningLogs.Count > 0 || uploadingLogs.Count > 0 || runningSchedules.Count > 0)
                await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            WriteCrashLog("Reset orphaned 'Running' jobs failed", ex);
        }
    }

    /// <summary>
    /// Checks the database state and installs or upgrades the schema as needed.
    /// </summary>
    private async Task EnsureDatabaseReadyAsync()
    {
        if (Host == null) return;

        try
        {
            using var scope = Host.Services.CreateScope();
            var installer = scope.ServiceProvider.GetRequiredService<DatabaseInstaller>();
            var diag = await installer.DiagnoseAsync();

            switch (diag.State)
            {
                case DatabaseInstaller.InstallState.Ready:
                    break;

                case DatabaseInstaller.InstallState.TablesMissing:
                    // An upgrade failure goes to the outer catch, which logs and reports it.
                    await installer.EnsureSchemaUpToDateAsync();
                    break;

                case DatabaseInstaller.InstallState.DatabaseMissing:
                case DatabaseInstaller.InstallState.Unknown:
                    // An install failure goes to the outer catch, which reports it. Startup then
                    // goes on.
                    await installer.InstallAsync();
                    break;

                case DatabaseInstaller.InstallState.ServerUnreachable:
                    // The local database file can't be opened or created. Log the reason and
                    // ask the user to move the app folder somewhere writable.
                    WriteCrashLog("Database not accessible", new InvalidOperationException(diag.Message));
                    MessageBox.Show(
                        diag.Message + "\n\n"
                        + "SmartScheduler keeps its data in a local file next to the program. "
                        + "Please move the app to a writable folder (for example your Desktop) "
                        + "and start it again.",
                        "SmartScheduler — cannot create its database",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Startup continues after this warning.
                    break;
            }
        }
        catch (Exception ex)
        {
            WriteCrashLog("EnsureDatabaseReady failed", ex);
            MessageBox.Show(
                "Could not set up the database:\n\n" + ex.Message
                + "\n\nDetails were saved to the 'logs' folder next to the app.",
                "SmartScheduler — install error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Wires up the process-wide exception handlers BEFORE the host or MainWindow are
    /// constructed, so any failure during startup gets logged and, on the UI thread,
    /// shown in a dialog.
    /// </summary>
    private void ConfigureGlobalExceptionHandling()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            WriteCrashLog("DispatcherUnhandledException", args.Exception);
            MessageBox.Show(
                "SmartScheduler hit an unexpected error:\n\n" + args.Exception.Message +
                "\n\nDetails were saved to the 'logs' folder next to the app.",
                "SmartScheduler", MessageBoxButton.OK, MessageBoxImage.Error);

            // Keep the app alive once started; an error during startup ends it.
            args.Handled = true;
            // Handled keeps the process alive. During startup, Shutdown is then called on purpose.
            if (!_startupComplete)
                Shutdown();
        };

        // This handler cannot stop the process from ending, so it only records the error. Thrown
        // objects that are not Exceptions are not logged.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                WriteCrashLog("AppDomain.UnhandledException", ex);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteCrashLog("UnobservedTaskException", args.Exception);
            // Marks the exception as handled after it has been logged.
            args.SetObserved();
        };
    }

    private static void WriteCrashLog(string context, Exception ex)
    {
        var line =
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}{Environment.NewLine}" +
            $"{ex}{Environment.NewLine}{Environment.NewLine}";

        // Prefer the portable folder next to the app, but fall back to LocalAppData.
        foreach (var dir in CrashLogDirectories())
        {
            try
            {
                // The first folder that can be written wins. If both fail, the entry is dropped
                // without any error.
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "startup-error.log"), line);
                return;
            }
            catch { /* try the next location */ }
        }
    }

    private static IEnumerable<string> CrashLogDirectories()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "logs");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SmartScheduler", "logs");
    }

    public void RequestRealShutdown()
    {
        // If a backup is mid-flight, ask whether to cancel it before tearing everything down.
        var coordinator = Host?.Services.GetService<ShutdownCoordinator>();
        // A missing coordinator or zero active backups skips the prompt.
        if (coordinator is { ActiveBackups: > 0 })
        {
            var choice = MessageBox.Show(
                "A backup is currently running.\n\n" +
                "Cancel it and exit now? The in-progress backup will be stopped and its partial file cleaned up.\n\n" +
                "Choose No to keep SmartScheduler running until the backup finishes.",
                "Backup in progress",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Choosing No, or closing the dialog, leaves IsRealShutdownRequested false and the app
            // running.
            if (choice != MessageBoxResult.Yes)
                return;                // Backup keeps running — don't exit yet.
            // The app only asks for cancellation and does not wait here. OnExit gives the host up
            // to 10 seconds to stop.
            coordinator.RequestCancel();
        }

        IsRealShutdownRequested = true;
        Shutdown();   // OnExit stops the host.
    }

    /// <summary>Ending SmartScheduler because Windows is shutting down — don't block, don't prompt.</summary>
    public void RequestExternalShutdown()
    {
        // Repeated calls do nothing. Unlike RequestRealShutdown, this never prompts and always
        // cancels running backups.
        if (IsRealShutdownRequested) return;
        try { Host?.Services.GetService<ShutdownCoordinator>()?.RequestCancel(); } catch { }
        IsRealShutdownRequested = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray is disposed first, so its icon goes away even if stopping the host takes a
        // while.
        try { Host?.Services.GetService<TrayService>()?.Dispose(); } catch { /* ignore */ }

        if (Host != null)
        {
            try
            {
                // If stopping takes longer than 10 seconds, the error is swallowed and the host is
                // disposed anyway. OnExit waits for the stop here, off the UI thread, so the
                // process does not end before the host, licence agent and mutex are released.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                Task.Run(() => Host.StopAsync(cts.Token)).GetAwaiter().GetResult();
            }
            catch { /* ignore */ }
            Host.Dispose();
        }

        // Only the copy that holds the single-instance mutex stops the shared licence agent.
        if (OperatingSystem.IsWindows() && _singleInstanceMutex != null)
        {
            try { Core.Licensing.LicenseAgentGuard.TerminateOwned(); } catch { /* ignore */ }
        }

        if (_singleInstanceMutex != null)
        {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex.
            try { _singleInstanceMutex.ReleaseMutex(); }
            catch (ApplicationException) { /* ignore — we didn't acquire it */ }
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }

        base.OnExit(e);
    }
}
