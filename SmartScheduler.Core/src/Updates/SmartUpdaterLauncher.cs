using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SmartScheduler.Core.Updates;

/// <summary>
/// Starts SmartUpdater.exe from the application folder. SmartUpdater checks for an update and, when
/// the operator confirms it, closes SmartScheduler, installs the update and starts it again.
/// </summary>
public class SmartUpdaterLauncher
{
    private readonly ILogger<SmartUpdaterLauncher> _logger;

    public SmartUpdaterLauncher(ILogger<SmartUpdaterLauncher> logger) => _logger = logger;

    public void Launch()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "SmartUpdater.exe");
        if (!File.Exists(path))
            throw new FileNotFoundException("SmartUpdater.exe was not found.", path);

        using var process = Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory,
        });
        _logger.LogInformation("SmartUpdater started (pid {Pid}).", process?.Id);
    }
}
