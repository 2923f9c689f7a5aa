using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Compression;
using SmartScheduler.Core.Execution;
using SmartScheduler.Core.Licensing;
using SmartScheduler.Core.Migration;
using SmartScheduler.Core.Notifications;
using SmartScheduler.Core.Portability;
using SmartScheduler.Core.Scheduling;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Preferences;
using SmartScheduler.Core.Updates;

namespace SmartScheduler.Core.Data;

/// <summary>
/// One-stop DI registration for the core services.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// When configuration is null, BackupOptions gets only the connection string below and keeps
    /// its defaults for everything else.
    /// </summary>
    public static IServiceCollection AddSmartSchedulerCore(
        this IServiceCollection services,
        string schedulerDbConnectionString,
        string backupSqlServerConnectionString,
        IConfiguration? configuration = null)
    {
        // SchedulerDb (SQLite) with a 120s command timeout; the pragma
        // interceptor applies the connection-level settings.
        services.AddDbContext<SchedulerDbContext>(opts =>
            opts.UseSqlite(schedulerDbConnectionString, sqlite => sqlite.CommandTimeout(120))
                .AddInterceptors(new SqlitePragmaInterceptor()),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        // Backup options.
        if (configuration is not null)
            services.Configure<BackupOptions>(configuration.GetSection(BackupOptions.SectionName));
        // Configure actions run in registration order, so this one runs after the "Backup" section
        // binding and the passed connection string always wins over any value in configuration.
        services.Configure<BackupOptions>(opts =>
        {
            opts.SqlConnectionString = backupSqlServerConnectionString;
        });

        // Default registration here is empty.
        services.Configure<SchedulerOptions>(_ => { });

        // Core services.
        services.AddSingleton<BackupRunner>();
        services.AddSingleton<SqlServerHelper>();
        services.AddScoped<SqlServerConnectionService>();
        services.AddScoped<DatabaseInstaller>();
        services.AddSingleton<NoopCompressor>();
        services.AddSingleton<BuiltInZipCompressor>();
        services.AddSingleton<CompressorFactory>();
        services.AddScoped<BackupJobExecutor>();
        services.AddScoped<BackupRetryService>();
        services.AddScoped<LogRetentionService>();
        services.AddHostedService<LogRetentionHostedService>();
        services.AddSingleton<JobConcurrencyCoordinator>();

        // Manual-run queue, shared as a singleton.
        services.AddSingleton<ManualRunQueue>();

        // SSP integration. Named HttpClients ("Ssp" and "SspR2"), each with
        // a 30-minute timeout.
        services.AddHttpClient("Ssp", http => http.Timeout = TimeSpan.FromMinutes(30));
        services.AddHttpClient("SspR2", http => http.Timeout = TimeSpan.FromMinutes(30));
        services.AddSingleton<ISspApiClientFactory, SspApiClientFactory>();
        services.AddScoped<SspCredentialService>();
        services.AddScoped<SspUploadService>();

        // Operator-facing preferences.
        services.AddSingleton<UiPreferences>();

        // Upload progress tracker, shared as a singleton.
        services.AddSingleton<UploadProgressTracker>();

        // Graceful shutdown coordination, shared as a singleton.
        services.AddSingleton<ShutdownCoordinator>();

        // Updates. The placeholder update service is the default implementation.
        services.AddSingleton<SmartUpdaterLauncher>();
        services.AddSingleton<IUpdateService, PlaceholderUpdateService>();

        // License. FileExistenceLicenseService is registered separately;
        // consumers see the SmartActivation impl through ILicenseService.
        services.Configure<LicenseOptions>(_ => { });
        services.AddSingleton<FileExistenceLicenseService>();
        services.AddSingleton<ILicenseService, SmartActivationLicenseService>();

        // LicenseMonitorHost: one singleton instance, also run as a hosted service.
        services.AddSingleton<LicenseMonitorHost>();
        // Resolving through the factory makes the hosted service the same instance as the
        // singleton; AddHostedService<LicenseMonitorHost>() would build a second, separate
        // instance.
        services.AddHostedService(sp => sp.GetRequiredService<LicenseMonitorHost>());
        services.AddScoped<MigrationService>();
        services.AddScoped<SmtpSettingsService>();
        services.AddScoped<SchedulesPortabilityService>();
        services.AddScoped<SspHealthAlertService>();
        services.AddHostedService<SspHealthAlertHostedService>();

        // Quartz scheduler.
        services.AddQuartz(q =>
        {
            q.SchedulerName = "SmartScheduler";
        });
        services.AddQuartzHostedService(opts =>
        {
            // On shutdown, stopping the host waits for running jobs to finish instead of
            // interrupting a backup midway.
            opts.WaitForJobsToComplete = true;
            // The scheduler starts only after the application has fully started, so no job fires
            // while startup is still in progress.
            opts.AwaitApplicationStarted = true;
        });
        services.AddTransient<ScheduledBackupJob>();
        services.AddSingleton<SchedulerHost>();
        // Same pattern as LicenseMonitorHost: the hosted SchedulerHost is the singleton other
        // services resolve.
        services.AddHostedService(sp => sp.GetRequiredService<SchedulerHost>());

        return services;
    }
}
