namespace SmartScheduler.Core.Updates;

/// <summary>
/// The default update service: it has no update check of its own and hands the whole check over to
/// SmartUpdater.
/// </summary>
public class PlaceholderUpdateService : IUpdateService
{
    private readonly SmartUpdaterLauncher _launcher;

    public PlaceholderUpdateService(SmartUpdaterLauncher launcher) => _launcher = launcher;

    public Task LaunchUpdaterAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _launcher.Launch();
        return Task.CompletedTask;
    }
}
