using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SmartScheduler.App.Services;

/// <summary>
/// "Start with Windows": a value under the current user's Run key that starts this program
/// with <c>--minimized</c> (tray only). Enable and Disable return false when the registry
/// write fails; the reason is logged.
/// </summary>
public sealed class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SmartScheduler";

    private readonly ILogger<AutoStartService> _logger;

    public AutoStartService(ILogger<AutoStartService> logger) => _logger = logger;

    private static string Command => $"\"{Environment.ProcessPath}\" --minimized";

    /// <summary>True when the Run entry exists and starts this program.</summary>
    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return string.Equals(key?.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the auto-start entry.");
            return false;
        }
    }

    public bool Enable() => Write(key => key.SetValue(ValueName, Command, RegistryValueKind.String), "enable");

    public bool Disable() => Write(key => key.DeleteValue(ValueName, throwOnMissingValue: false), "disable");

    private bool Write(Action<RegistryKey> change, string action)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            change(key);
            _logger.LogInformation("Auto-start: {Action}d ({Command}).", action, Command);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not {Action} auto-start.", action);
            return false;
        }
    }
}
