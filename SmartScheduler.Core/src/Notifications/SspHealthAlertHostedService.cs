using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Notifications;

/// <summary>
/// Counts reported by one SSP health check run.
/// </summary>
public record SspHealthCheckResult(int CredentialsChecked, int UsageAlertsSent, int ExpiryAlertsSent);

/// <summary>
/// The health checks are resolved from a new scope on each run, so scoped dependencies such as a
/// DbContext live only for that run and are not held during the wait.
/// </summary>
public class SspHealthAlertHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<SspHealthAlertHostedService> _logger;

    public SspHealthAlertHostedService(
        IServiceScopeFactory scopes,
        ILogger<SspHealthAlertHostedService> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait 90 seconds after startup so the SQLite connection pool
        // is warm and the schema has been ensured. Cheap leeway.
        try { await Task.Delay(TimeSpan.FromSeconds(90), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<SspHealthAlertService>();
                await svc.RunChecksAsync(stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Non-cancellation errors are logged and the loop continues, so one bad run
                // doesn't stop later checks.
                _logger.LogWarning(ex,
                    "SSP health check tick failed — will retry next cycle.");
            }

            // Check every 6 hours — cheap operation, but the alert windows
            // are 30+ days so tighter granularity adds no value and just
            // wakes the SQLite connection pool unnecessarily.
            try
            {
                // The interval is counted from the end of each run, so start times drift by
                // however long the checks take.
                await Task.Delay(TimeSpan.FromHours(6), stoppingToken);
            }
            catch (OperationCanceledException) { break; }
        }
    }
}
