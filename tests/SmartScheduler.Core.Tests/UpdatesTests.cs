/*
 * Checks that PlaceholderUpdateService launches SmartUpdater.exe from the application's base
 * directory through SmartUpdaterLauncher. The launch is tried once with the file absent and once
 * with a script in its place.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SmartScheduler.Core.Updates;

namespace SmartScheduler.Core.Tests;

public class UpdatesTests
{
    [Fact]
    public async Task Check_for_updates_starts_the_updater_and_reports_when_it_is_missing()
    {
        IUpdateService updates = new PlaceholderUpdateService(new SmartUpdaterLauncher(NullLogger<SmartUpdaterLauncher>.Instance));
        var updater = Path.Combine(AppContext.BaseDirectory, "SmartUpdater.exe");
        var marker = Path.Combine(Path.GetTempPath(), $"updater-ran-{Guid.NewGuid():N}");

        // With no updater present, the launch must throw FileNotFoundException carrying the full
        // expected path.
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => updates.LaunchUpdaterAsync(default));
        Assert.Equal(updater, missing.FileName);

        // The updater is written as a shell script that touches a uniquely named marker. Outside
        // Windows it is then marked executable so it can run.
        await File.WriteAllTextAsync(updater, $"#!/bin/sh\ntouch '{marker}'\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            await updates.LaunchUpdaterAsync(default);
            // The marker may appear only after the launch returns, so the test polls up to 50
            // times at 100 ms, about 5 seconds in all.
            for (var i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
            Assert.True(File.Exists(marker));
        }
        finally
        {
            // Both files are removed whether or not the assertion passed, so later runs start
            // without an updater present.
            File.Delete(updater);
            File.Delete(marker);
        }
    }
}
