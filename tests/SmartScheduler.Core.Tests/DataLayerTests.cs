/*
 * Checks the data layer against a throwaway TestDb. The DatabaseInstaller is tested on a first
 * install and on a schema upgrade, the zip compressor on success and on a missing source, and the
 * CompressorFactory on its type-to-class mapping. UiPreferences is also checked for persistence.
 * Most services come from the TestDb container, some built directly with null loggers.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SmartScheduler.Core.Compression;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Preferences;

namespace SmartScheduler.Core.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task First_start_installs_the_database_and_reports_it_ready()
    {
        using var t = new TestDb();
        using var scope = t.Services.CreateScope();
        var installer = scope.ServiceProvider.GetRequiredService<DatabaseInstaller>();

        // Before InstallAsync the TestDb has no database, so the first diagnosis must report it
        // missing.
        Assert.Equal(DatabaseInstaller.InstallState.DatabaseMissing, (await installer.DiagnoseAsync()).State);
        await installer.InstallAsync();
        var after = await installer.DiagnoseAsync();

        Assert.Equal(DatabaseInstaller.InstallState.Ready, after.State);
        Assert.Empty(after.MissingTables);
    }

    [Fact]
    public async Task Schema_upgrade_adds_a_missing_later_column_and_can_run_twice()
    {
        using var t = new TestDb();
        var db = await t.InstalledAsync();
        // Dropping a column that later schema versions added puts the database back in the shape
        // of an older install.
        await db.Database.ExecuteSqlRawAsync("ALTER TABLE ExecutionLog DROP COLUMN WeekdayCopyError;");
        var installer = new DatabaseInstaller(db, NullLogger<DatabaseInstaller>.Instance);

        await installer.EnsureSchemaUpToDateAsync();
        // A second run must see the column already there and neither fail nor add it again.
        await installer.EnsureSchemaUpToDateAsync();

        var count = await db.Database.SqlQueryRaw<int>(
            "SELECT COUNT(*) AS Value FROM pragma_table_info('ExecutionLog') WHERE name = 'WeekdayCopyError'").SingleAsync();
        Assert.Equal(1, count);
    }

    [Fact]
    public async Task Zip_compressor_writes_an_archive_holding_the_file()
    {
        using var t = new TestDb();
        var source = Path.Combine(t.Folder, "Sales.bak");
        // 100,000 bytes of a repeating 0–6 pattern give a file large enough to report progress
        // that compresses well.
        await File.WriteAllBytesAsync(source, Enumerable.Range(0, 100_000).Select(i => (byte)(i % 7)).ToArray());
        long reported = 0;

        var result = await new BuiltInZipCompressor(NullLogger<BuiltInZipCompressor>.Instance)
            .CompressAsync(source, Path.Combine(t.Folder, "Sales.zip"), new Progress<long>(b => reported = b), default);

        Assert.True(result.Success, result.ErrorMessage);
        using var zip = ZipFile.OpenRead(result.ArchivePath);
        Assert.Equal(100_000, zip.GetEntry("Sales.bak")!.Length);
        // The reported archive size must match the file actually left on disk.
        Assert.Equal(new FileInfo(result.ArchivePath).Length, result.ArchiveSizeBytes);
        // No *.tmp file may be left in the folder after a successful run.
        Assert.Empty(Directory.GetFiles(t.Folder, "*.tmp"));
    }

    [Fact]
    public async Task Zip_compressor_reports_a_missing_source_as_failed()
    {
        using var t = new TestDb();
        var result = await new BuiltInZipCompressor(NullLogger<BuiltInZipCompressor>.Instance)
            .CompressAsync(Path.Combine(t.Folder, "gone.bak"), Path.Combine(t.Folder, "gone.zip"), null, default);

        Assert.False(result.Success);
        // A failed compression must leave no partial archive at the target path.
        Assert.False(File.Exists(Path.Combine(t.Folder, "gone.zip")));
    }

    [Theory]
    [InlineData(CompressionType.Zip, typeof(BuiltInZipCompressor))]
    [InlineData(CompressionType.None, typeof(NoopCompressor))]
    public void Compressor_factory_picks_the_compressor_for_each_type(CompressionType type, Type expected)
    {
        using var t = new TestDb();
        Assert.IsType(expected, t.Services.GetRequiredService<CompressorFactory>().Create(type));
    }

    [Fact]
    public async Task Operator_preferences_are_saved_and_read_back()
    {
        using var t = new TestDb();
        await t.InstalledAsync();
        var prefs = t.Services.GetRequiredService<UiPreferences>();
        await prefs.SetThemeKeyAsync("Dark");
        await prefs.SetAutoRefreshEnabledAsync(false);
        await prefs.SetDashboardRangeDaysAsync(30);
        // 5 is rejected while 30 is accepted, and the rejected value must not overwrite the saved
        // 30.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => prefs.SetDashboardRangeDaysAsync(5));

        // A fresh UiPreferences that loads through its own scope proves the values were written to
        // the database, not just held by the first instance.
        var reread = new UiPreferences(t.Services.GetRequiredService<IServiceScopeFactory>());
        await reread.LoadAsync();

        Assert.Equal(("Dark", false, 30), (reread.ThemeKey, reread.AutoRefreshEnabled, reread.DashboardRangeDays));
    }
}
