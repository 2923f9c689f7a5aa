/*
 * Tests the licence service and its monitor as AddSmartSchedulerCore registers them, with the
 * licence search limited to a temporary folder of files made of random bytes. They check the
 * status when no licence is found and when unreadable files are found, that StatusChanged fires
 * only on a real change, and that LicenseMonitorHost notices files being added and removed.
 * CoverCheck.Evaluate is tested on its own with a fixed date.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Licensing;

namespace SmartScheduler.Core.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder per test instance, deleted with everything in it on Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("licence-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>The Core's services as AddSmartSchedulerCore registers them, searching only the test folder.</summary>
    private ServiceProvider BuildServices(TimeSpan? reCheckInterval = null)
    {
        var services = new ServiceCollection().AddLogging().AddSmartSchedulerCore("Data Source=unused.db", "");
        // Only the test folder is searched, so licence files elsewhere on the machine cannot
        // change the outcome.
        services.Configure<LicenseOptions>(o =>
        {
            o.SearchDirectories = [_folder];
            if (reCheckInterval is { } interval) o.ReCheckInterval = interval;
        });
        return services.BuildServiceProvider();
    }

    /// <summary>Random bytes under a licence file name: no key decrypts them.</summary>
    private void AddUnreadableLicenceFile(string name) =>
        File.WriteAllBytes(Path.Combine(_folder, name), RandomNumberGenerator.GetBytes(256));

    [Theory]
    [InlineData(new string[0], LicenseStatus.NotActivated, "No EldeNix license was found on this machine.")]
    [InlineData(new[] { "A1B2C3_lic.encrypt", "D4E5F6.encrypt" }, LicenseStatus.Deactivated,
        "EldeNix license files were found, but none of their products is active.")]
    public async Task Licence_check_without_a_readable_licence_keeps_the_app_locked(
        string[] files, LicenseStatus expected, string message)
    {
        // No files gives NotActivated. Files that match the licence naming but cannot be decrypted
        // give Deactivated.
        foreach (var name in files) AddUnreadableLicenceFile(name);
        using var services = BuildServices();
        var licence = services.GetRequiredService<ILicenseService>();
        var changes = 0;
        licence.StatusChanged += (_, _) => changes++;

        var first = await licence.CheckAsync();
        var second = await licence.CheckAsync();

        Assert.Equal(expected, first.Status);
        Assert.False(first.IsRunAllowed);
        Assert.StartsWith(message, first.DisplayMessage);
        Assert.Null(first.CoverNotice);
        // Current holds the last check's result, and an unchanged second check returns an equal
        // value.
        Assert.Equal(first, licence.Current);
        Assert.Equal(first, second);
        Assert.Equal(1, changes); // Unknown -> expected once; the unchanged second check raises nothing
    }

    [Fact]
    public async Task Monitor_rechecks_on_its_interval_and_reports_each_change_once()
    {
        // A 50 ms recheck interval lets the monitor notice file changes within the test's polling
        // window.
        using var services = BuildServices(TimeSpan.FromMilliseconds(50));
        var licence = services.GetRequiredService<ILicenseService>();
        var changes = new ConcurrentQueue<LicenseStatus>();
        licence.StatusChanged += (_, info) => changes.Enqueue(info.Status);
        var monitor = services.GetRequiredService<LicenseMonitorHost>();

        await monitor.StartAsync(default);
        // The first change is the start-up check moving from Unknown to NotActivated.
        await WaitUntil(() => changes.Count == 1);
        AddUnreadableLicenceFile("A1B2C3_lic.encrypt");
        await WaitUntil(() => changes.Count == 2);
        await Task.Delay(500); // several more checks with nothing changed
        File.Delete(Path.Combine(_folder, "A1B2C3_lic.encrypt"));
        await WaitUntil(() => changes.Count == 3);
        await monitor.StopAsync(default);

        // Three entries prove each transition was raised once, despite the many unchanged checks
        // in between.
        Assert.Equal([LicenseStatus.NotActivated, LicenseStatus.Deactivated, LicenseStatus.NotActivated], changes);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms, up to 100 times (about five seconds), then asserts so a timeout fails
        // with the condition still false.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// A fixed evening time, so the cases show that only the date part counts when days are
    /// counted.
    /// </summary>
    private static readonly DateTime Today = new(2026, 3, 10, 18, 0, 0);

    [Theory]
    [InlineData(new int[0], CoverState.None, null)]          // no cover expiry at all
    [InlineData(new[] { 8 }, CoverState.None, 8)]            // beyond WarningDays (7)
    [InlineData(new[] { -400, 7 }, CoverState.ExpiringSoon, 7)] // the latest expiry counts; first warning day
    [InlineData(new[] { -1 }, CoverState.Expired, -1)]
    public void Cover_notice_follows_the_latest_cover_expiry(int[] daysFromToday, CoverState state, int? days)
    {
        // A leading null in every case checks that missing expiries are skipped rather than
        // failing the evaluation.
        List<DateTime?> expiries = [null, .. daysFromToday.Select(d => (DateTime?)Today.Date.AddDays(d))];

        var result = CoverCheck.Evaluate(expiries, Today, warningDays: 7);

        // The result is the state, the latest expiry date and the whole days to it, with both left
        // null when there is no expiry.
        Assert.Equal((state, days is { } d ? Today.Date.AddDays(d) : null, days), result);
    }
}
