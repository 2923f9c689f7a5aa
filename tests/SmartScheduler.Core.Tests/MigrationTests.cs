/*
 * Tests MigrationService on a TdsStandIn server that reads the old version's ScheduleTime and
 * ScheduleLog tables from a JSON file written by each test. It covers a full scan-then-import with
 * a repeat run, a server lacking the old tables, and the schema upgrade linking imported history
 * that kept only its old job code. Each test builds its own TestDb and server, and Dispose tears
 * both down after clearing the SQL client pools.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Migration;
using SqlServerStandIn;

namespace SmartScheduler.Core.Tests;

/// <summary>Import from the old version, reading its master.dbo.ScheduleTime / ScheduleLog on the SQL Server stand-in.</summary>
public sealed class MigrationTests : IDisposable
{
    private readonly TestDb _t = new();
    private readonly string _legacy;
    private readonly TdsStandIn _server;

    public MigrationTests()
    {
        _legacy = Path.Combine(_t.Folder, "legacy.json");
        // The server accepts the single sa login and serves the legacy tables from the JSON file.
        // An optional certificate path comes from the environment.
        _server = TdsStandIn.Start(new StandInOptions
        {
            Logins = { ["sa"] = "Old1!" },
            CertificatePath = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PFX"),
            LegacyDataPath = _legacy,
        });
    }

    /// <summary>
    /// The old tables live in master, so the connection opens there.
    /// </summary>
    private string Source => $"Server=127.0.0.1,{_server.Port};User ID=sa;Password=Old1!;Initial Catalog=master;";

    /// <summary>
    /// The data is serialised as object so that the anonymous types' properties are written.
    /// Without tables, an empty object is written.
    /// </summary>
    private void WriteLegacyTables(bool withTables = true) => File.WriteAllText(_legacy, JsonSerializer.Serialize<object>(withTables
        ? (object)new
        {
            ScheduleTime = new object[]
            {
                new { JobCode = "J1", JobFunction = "BACKUP DATABASE [Sales] TO DISK = N'/backups/Sales.bak' WITH INIT",
                      Mon = "Y", Tue = "Y", Wed = "N", Thu = "N", Fri = "Y", Sat = "N", Sun = "N", IsDaily = "N", IsEveryHour = "N",
                      FixTime = "230", DBName = "Sales", ZipDB = "Y", LastRunDate = "2026-12-01T02:30:00" },
                new { JobCode = "J2", JobFunction = "EXEC dbo.PurgeOldOrders", Mon = "Y", IsDaily = "N", IsEveryHour = "N",
                      FixTime = "0100", DBName = "Orders" },
            },
            ScheduleLog = new object[]
            {
                new { DBName = "Sales", JobCode = "J1", LastRunDate = "2026-11-30T02:30:00" },
                new { DBName = "Sales", JobCode = "J1", LastRunDate = "2026-12-01T02:30:00" },
                new { DBName = "Old", JobCode = "J9", LastRunDate = "2026-01-01T00:00:00" },
            },
        }
        : new { }));

    [Fact]
    public async Task Import_adds_the_old_tasks_their_map_and_their_history_linked_to_them()
    {
        WriteLegacyTables();
        var db = await _t.InstalledAsync();
        var migration = new MigrationService(db, Microsoft.Extensions.Logging.Abstractions.NullLogger<MigrationService>.Instance);

        var preview = await migration.ScanAsync(Source);
        var report = await migration.MigrateAsync(Source);

        // Two old schedules and three logs, both schedules to import, and the J9 log with no
        // matching schedule.
        Assert.Equal((2, 3, 2, 1), (preview.OldScheduleCount, preview.OldLogCount, preview.ToMigrateCount, preview.OrphanLogCount));
        Assert.True(report.Success, report.ErrorMessage);
        Assert.Equal((2, 3, 1), (report.SchedulesMigrated, report.LogsMigrated, report.OrphanLogs));
        var sales = await db.Schedules.AsNoTracking().SingleAsync(s => s.LegacyJobCode == "J1");
        // The backup folder and database come from the old BACKUP statement and DBName. The
        // three-digit FixTime becomes 02:30.
        Assert.Equal((JobKind.BackupDatabase, true, "/backups", "Sales", ScheduleType.FixedTime, new TimeOnly(2, 30)),
            (sales.JobKind, sales.IsEnabled, sales.BackupPath, sales.DatabaseName, sales.ScheduleType, sales.FixedTime));
        // The ticked days become flags, ZipDB Y maps to BandiZip, and AppendMode comes out false.
        Assert.Equal((DaysOfWeekFlags.Mon | DaysOfWeekFlags.Tue | DaysOfWeekFlags.Fri, CompressionType.BandiZip, false),
            (sales.DaysOfWeek, sales.CompressionType, sales.AppendMode));
        var custom = await db.Schedules.AsNoTracking().SingleAsync(s => s.LegacyJobCode == "J2");
        // The custom SQL job is imported disabled, while the backup job stays enabled.
        Assert.Equal((JobKind.CustomSql, false), (custom.JobKind, custom.IsEnabled));
        Assert.Equal(2, await db.MigrationMap.CountAsync());
        // All three logs are imported, but only J1's two are linked to the Sales schedule.
        Assert.Equal(2, await db.ExecutionLogs.CountAsync(l => l.IsLegacy && l.JobId == sales.JobId));

        var again = await migration.MigrateAsync(Source);
        // A second run finds both schedules already mapped, skips them and adds no history again.
        Assert.Equal((0, 2, 0), (again.SchedulesMigrated, again.SchedulesSkipped, again.LogsMigrated));
    }

    [Fact]
    public async Task Import_from_a_server_without_the_old_tables_says_so()
    {
        WriteLegacyTables(withTables: false);
        var db = await _t.InstalledAsync();

        var error = await Assert.ThrowsAsync<SqlException>(() =>
            new MigrationService(db, Microsoft.Extensions.Logging.Abstractions.NullLogger<MigrationService>.Instance).ScanAsync(Source));

        // SQL Server reports a missing table as error 208, and the message names the table that
        // was not found.
        Assert.Equal(208, error.Number);
        Assert.Contains("ScheduleTime", error.Message);
    }

    [Fact]
    public async Task Schema_upgrade_links_imported_history_that_kept_only_its_old_code()
    {
        var db = await _t.InstalledAsync();
        var schedule = TestDb.Backup("Migrated: Sales (J5)");
        db.Schedules.Add(schedule);
        await db.SaveChangesAsync();
        db.MigrationMap.Add(new MigrationMap { OldJobCode = "J5", NewJobId = schedule.JobId });
        // The old code differs from the map's "J5" in case and by a trailing space, so the link
        // must ignore both.
        db.ExecutionLogs.Add(new ExecutionLog { LegacyJobCode = "j5 ", IsLegacy = true, StartedAt = DateTime.Now, Status = ExecutionStatus.Success });
        await db.SaveChangesAsync();

        // The installer comes from the TestDb's own container, so it works on the database that db
        // writes to.
        await _t.Services.CreateScope().ServiceProvider.GetRequiredService<DatabaseInstaller>().EnsureSchemaUpToDateAsync();

        Assert.Equal(schedule.JobId, (await db.ExecutionLogs.AsNoTracking().SingleAsync()).JobId);
    }

    public void Dispose()
    {
        _server.Dispose();
        // Pools are cleared after the server stops, so no pooled connection to it outlives the
        // test.
        SqlConnection.ClearAllPools();
        _t.Dispose();
    }
}
