/*
 * Checks that schedules exported to a JSON file by one CoreHost can be inspected and applied on a
 * second CoreHost built on the same SqlServerStandInFixture. Each test starts two hosts without
 * starting them as running hosts and seeds schedules with AddScheduleAsync. The source writes the
 * file with ExportToFileAsync. The target then calls InspectFileAsync, which returns the bundle
 * and the names that clash, and passes that bundle to ApplyAsync with a conflict mode. The two
 * hosts share only the file path, so the export must finish before the import. The last test edits
 * an exported file so that inspecting it must refuse it.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Portability;
using SmartScheduler.Core.Ssp;

namespace SmartScheduler.Core.Tests;

/// <summary>Settings → export all schedules to a JSON file, and import one.</summary>
public sealed class PortabilityTests : IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// IClassFixture hands every test in the class the same fixture, and each test builds its own
    /// CoreHosts on top of it.
    /// </summary>
    private readonly SqlServerStandInFixture _sql;
    public PortabilityTests(SqlServerStandInFixture sql) => _sql = sql;

    /// <summary>
    /// Rows are read untracked and ordered by JobId, so First() is the earliest schedule on that
    /// host. On the target that is its own "Nightly", whose BackupPath the theory checks.
    /// </summary>
    private static Task<List<Schedule>> SchedulesAsync(CoreHost env) =>
        env.InScopeAsync<SchedulerDbContext, List<Schedule>>(db => db.Schedules.AsNoTracking().OrderBy(s => s.JobId).ToListAsync());

    /// <summary>
    /// Each row gives a clash mode, the backup path the target's own "Nightly" ends with, and the
    /// names expected besides "Weekly". Skip keeps "/target", Overwrite brings in "/source", and
    /// AddAsNew keeps "/target" and adds the import under a suffixed name.
    /// </summary>
    [Theory]
    [InlineData(ImportConflictMode.Skip, "/target", "Nightly")]
    [InlineData(ImportConflictMode.Overwrite, "/source", "Nightly")]
    [InlineData(ImportConflictMode.AddAsNew, "/target", "Nightly,Nightly (imported)")]
    public async Task Schedules_exported_on_one_machine_import_on_another_by_the_chosen_clash_rule(
        ImportConflictMode mode, string keptPath, string names)
    {
        await using var source = await CoreHost.StartAsync(_sql, startHost: false);
        await using var target = await CoreHost.StartAsync(_sql, startHost: false);
        // The source "Nightly" uploads with the source host's credential, so the export has a
        // stored access token it must leave out.
        await source.AddScheduleAsync("Nightly", s => (s.BackupPath, s.UploadToSsp, s.SspCredentialId) = ("/source", true, source.CredentialId));
        await source.AddScheduleAsync("Weekly", s => s.BackupFileBaseName = "Weekly");
        // Only "Nightly" exists on both hosts, so it is the single clash InspectFileAsync must
        // report.
        await target.AddScheduleAsync("Nightly", s => s.BackupPath = "/target");
        var file = Path.Combine(source.Folder, "schedules.json");

        await source.InScopeAsync<SchedulesPortabilityService>(p => p.ExportToFileAsync(file));
        var report = await target.InScopeAsync<SchedulesPortabilityService, ImportReport>(async p =>
        {
            // ApplyAsync takes the bundle that inspection returns, so the file is inspected first
            // even when the clash list is not needed.
            var (bundle, clashes) = await p.InspectFileAsync(file);
            Assert.Equal(["Nightly"], clashes);
            return await p.ApplyAsync(bundle, mode, applySmtp: false);
        });

        // The file is read after the import to check that no secret reached it.
        var json = File.ReadAllText(file);
        var token = await source.InScopeAsync<SchedulerDbContext, SspCredential>(db => db.SspCredentials.SingleAsync());
        // The token is decrypted with DataProtection to get the plain text to search for, because
        // the database holds only the protected form.
        Assert.True(DataProtection.TryUnprotect(token.AccessTokenProtected, out var plainToken));
        Assert.DoesNotContain(plainToken, json);
        Assert.DoesNotContain(CoreHost.SmtpPassword, json);
        var imported = await SchedulesAsync(target);
        // Both sides are sorted case-insensitively, so creation order doesn't matter. For AddAsNew
        // the expected list is "Nightly", "Nightly (imported)" and "Weekly".
        Assert.Equal(names.Split(',').Append("Weekly").Order(StringComparer.OrdinalIgnoreCase),
            imported.Select(s => s.Name).Order(StringComparer.OrdinalIgnoreCase));
        Assert.Equal(keptPath, imported.First().BackupPath);
        Assert.Equal(0, report.SspCredentialsMissing);
    }

    [Fact]
    public async Task Import_keeps_upload_folder_and_rotation_settings_on_a_machine_with_repeated_names()
    {
        // Shows that fields specific to upload-folder and overwrite/compression schedules survive
        // the round trip.
        await using var source = await CoreHost.StartAsync(_sql, startHost: false);
        await using var target = await CoreHost.StartAsync(_sql, startHost: false);
        // An UploadFolder job with its source folder, file pattern and delete flag, set in one
        // tuple assignment.
        await source.AddScheduleAsync("Exports", s => (s.JobKind, s.SourceFolderPath, s.FilePattern, s.DeleteAfterUpload) =
            (JobKind.UploadFolder, "/exports", "*.csv", true));
        // The weekly overwrite flag, the retention days and the compression mode go through the
        // file as they are.
        await source.AddScheduleAsync("Weekly", s => (s.OverwriteWeekly, s.OverwriteRetentionDays, s.SqlCompressionMode) = (true, 5, "ZSTD_LOW"));
        // "Other" and "other" differ only by letter case. The Skip import must still succeed and
        // keep the imported fields next to them.
        await target.AddScheduleAsync("Other");
        await target.AddScheduleAsync("other");
        var file = Path.Combine(source.Folder, "schedules.json");

        await source.InScopeAsync<SchedulesPortabilityService>(p => p.ExportToFileAsync(file));
        await target.InScopeAsync<SchedulesPortabilityService>(async p =>
            await p.ApplyAsync((await p.InspectFileAsync(file)).Bundle, ImportConflictMode.Skip, applySmtp: false));

        // ToDictionary uses the default case-sensitive string comparer, so "Other" and "other"
        // become separate keys and no duplicate key is thrown.
        var imported = (await SchedulesAsync(target)).ToDictionary(s => s.Name);
        // The fields are compared as one tuple, so a failure shows all four values together.
        Assert.Equal((JobKind.UploadFolder, "/exports", "*.csv", true), (imported["Exports"].JobKind,
            imported["Exports"].SourceFolderPath, imported["Exports"].FilePattern, imported["Exports"].DeleteAfterUpload));
        Assert.Equal((true, 5, "ZSTD_LOW"), (imported["Weekly"].OverwriteWeekly, imported["Weekly"].OverwriteRetentionDays,
            imported["Weekly"].SqlCompressionMode));
    }

    [Fact]
    public async Task A_file_of_a_newer_format_is_refused_with_its_message()
    {
        await using var env = await CoreHost.StartAsync(_sql, startHost: false);
        var file = Path.Combine(env.Folder, "schedules.json");
        await env.InScopeAsync<SchedulesPortabilityService>(p => p.ExportToFileAsync(file));
        // Only FormatVersion is changed to 2. The rest is a valid export, so the version is the
        // only reason for the refusal.
        var json = JsonNode.Parse(File.ReadAllText(file))!;
        json["FormatVersion"] = 2;
        File.WriteAllText(file, json.ToJsonString());

        // InspectFileAsync throws InvalidDataException for the newer format, before anything could
        // be applied.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() =>
            env.InScopeAsync<SchedulesPortabilityService>(p => p.InspectFileAsync(file)));

        // The message gives both the file's version and the supported version 1.
        Assert.Equal("Bundle was written with format version 2, but this SmartScheduler only understands format 1. Update SmartScheduler first.", refused.Message);
    }
}
