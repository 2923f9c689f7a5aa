using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SmartScheduler.Core.Licensing;

/// <summary>
/// Keeps the shared licence agent process, which the licence reader relies on, running while
/// SmartScheduler runs. A running agent is adopted; otherwise the agent beside the program is
/// started and owned by this copy, which alone stops it on exit. Windows only: elsewhere the
/// guard does nothing and is not available.
/// </summary>
public static class LicenseAgentGuard
{
    /// <summary>Process name of the agent; its executable is <c>LicenseAgent.exe</c> in the program folder.</summary>
    private const string AgentName = "LicenseAgent";

    private static readonly object Gate = new();
    private static string? _agentPath;
    private static Process? _owned;

    /// <summary>True while an agent process is known to run (adopted or started).</summary>
    public static bool IsAvailable { get; private set; }

    /// <summary>Locates the agent executable. Runs once, before the first <see cref="Adopt"/>.</summary>
    public static void Initialize()
    {
        if (!OperatingSystem.IsWindows()) return;
        var path = Path.Combine(AppContext.BaseDirectory, AgentName + ".exe");
        lock (Gate) _agentPath = File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Adopts a running agent, or starts one when none runs. Never throws: a failure leaves
    /// <see cref="IsAvailable"/> false and is logged when a logger is given.
    /// </summary>
    public static void Adopt(ILogger? logger = null)
    {
        if (!OperatingSystem.IsWindows()) return;
        lock (Gate)
        {
            try
            {
                if (_owned is { HasExited: false })
                {
                    IsAvailable = true;
                    return;
                }
                _owned?.Dispose();
                _owned = null;

                var running = Process.GetProcessesByName(AgentName);
                IsAvailable = running.Length > 0;
                foreach (var process in running) process.Dispose();
                if (IsAvailable) return;

                if (_agentPath is null)
                {
                    logger?.LogWarning("Licence agent is not running and {Agent}.exe was not found in {Folder}.",
                        AgentName, AppContext.BaseDirectory);
                    return;
                }

                _owned = Process.Start(new ProcessStartInfo(_agentPath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(_agentPath),
                });
                IsAvailable = _owned is not null;
                logger?.LogInformation("Licence agent started (pid {Pid}).", _owned?.Id);
            }
            catch (Exception ex)
            {
                IsAvailable = false;
                logger?.LogWarning(ex, "Licence agent could not be adopted or started.");
            }
        }
    }

    /// <summary>Stops the agent only when this copy started it.</summary>
    public static void TerminateOwned()
    {
        if (!OperatingSystem.IsWindows()) return;
        lock (Gate)
        {
            if (_owned is null) return;
            if (!_owned.HasExited) _owned.Kill();
            _owned.Dispose();
            _owned = null;
            IsAvailable = false;
        }
    }
}
