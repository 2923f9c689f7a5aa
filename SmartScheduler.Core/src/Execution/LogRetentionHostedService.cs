/*
 * Runs log retention in the background. After a 15-second start delay, a pass resolves a scoped
 * LogRetentionService and asks it to clean up if due, then sleeps six hours.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SmartScheduler.Core.Execution;

public class LogRetentionHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<LogRetentionHostedService> _logger;

    public LogRetentionHostedService(IServiceScopeFactory scopes, ILogger<LogRetentionHostedService> logger)
    {
        _scopes = scopes; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the start delay ends the service without a pass.
        try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A fresh scope per pass gives each run its own scoped services; failures other
                // than cancellation are logged, and the loop waits for the next cycle.
                using var scope = _scopes.CreateScope();
                var retention = scope.ServiceProvider.GetRequiredService<LogRetentionService>();
                var deleted = await retention.RunIfDueAsync(stoppingToken);
                if (deleted > 0) _logger.LogInformation("LogRetentionHostedService deleted {Count} rows.", deleted);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "LogRetentionHostedService tick failed — will retry next cycle."); }
            try { await Task.Delay(TimeSpan.FromHours(6), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
