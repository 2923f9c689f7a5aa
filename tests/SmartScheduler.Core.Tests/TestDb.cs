using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Tests;

/// <summary>
/// A scratch folder with a SQLite scheduler database in it, deleted on dispose, and the Core's
/// services registered as the App registers them (AddSmartSchedulerCore); hosted services are not started.
/// </summary>
public sealed class TestDb : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("ss-test-").FullName;
    public string ConnectionString => $"Data Source={Path.Combine(Folder, "scheduler.db")};Pooling=False";
    public ServiceProvider Services { get; }

    public TestDb(string backupConnectionString = @"Server=.\Smart;Trusted_Connection=True;")
    {
        Services = new ServiceCollection().AddLogging()
            .AddSmartSchedulerCore(ConnectionString, backupConnectionString)
            .BuildServiceProvider();
    }

    public async Task<SchedulerDbContext> InstalledAsync()
    {
        var scope = Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<DatabaseInstaller>().InstallAsync();
        return scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
    }

    public static Schedule Backup(string name, string db = "Sales", string? path = null) => new()
    {
        Name = name,
        JobKind = JobKind.BackupDatabase,
        DatabaseName = db,
        BackupPath = path,
        ScheduleType = ScheduleType.FixedTime,
        FixedTime = new TimeOnly(2, 0),
        DaysOfWeek = DaysOfWeekFlags.All,
    };

    public void Dispose()
    {
        Services.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Collects progress reports as they come, unlike Progress&lt;T&gt;, which posts them later.</summary>
internal sealed class Reports<T> : IProgress<T>
{
    public List<T> Values { get; } = [];

    public void Report(T value)
    {
        lock (Values) Values.Add(value);
    }
}
