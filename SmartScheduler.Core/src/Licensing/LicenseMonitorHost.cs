/*
 * Keeps the license state refreshed in the background for the life of the host. StartAsync starts
 * a loop that calls CheckAsync once right away, then again after each ReCheckInterval wait.
 * StopAsync cancels the loop's linked token and waits for the loop to finish.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace SmartScheduler.Core.Licensing;

public class LicenseMonitorHost : IHostedService
{
    private readonly ILicenseService _service;
    private readonly LicenseOptions _options;
    private readonly ILogger<LicenseMonitorHost> _logger;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public LicenseMonitorHost(
        ILicenseService service,
        IOptions<LicenseOptions> options,
        ILogger<LicenseMonitorHost> logger)
    {
        _service = service;
        _options = options.Value;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Because the source is linked, either the caller's token or StopAsync's Cancel ends the
        // loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = Task.Run(() => RunAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _cts?.Cancel();
        // WhenAny returns once the loop ends or the stop token fires, without throwing on either.
        if (_loop is not null)
            await Task.WhenAny(_loop, Task.Delay(Timeout.Infinite, ct));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await _service.CheckAsync(ct);
            while (!ct.IsCancellationRequested)
            {
                // On cancellation, Delay throws OperationCanceledException, which the empty catch
                // below swallows.
                await Task.Delay(_options.ReCheckInterval, ct);
                if (ct.IsCancellationRequested) break;
                await _service.CheckAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License monitor loop crashed; will not retry until next start.");
        }
    }
}
