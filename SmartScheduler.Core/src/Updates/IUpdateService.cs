namespace SmartScheduler.Core.Updates;

/// <summary>
/// Check for updates. Throws FileNotFoundException (FileName = the expected path) when the
/// updater is not installed.
/// </summary>
public interface IUpdateService
{
    Task LaunchUpdaterAsync(CancellationToken ct);
}
