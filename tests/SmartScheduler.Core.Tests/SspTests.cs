/*
 * Runs the SSP connection, upload and retry services end to end against an in-process portal.
 * SspEnv starts that portal with one user, installs a scheduler database and resolves every
 * service from a single scope. Each test builds its own SspEnv and usually connects once to get a
 * credential id. It then drives SspCredentialService, SspUploadService or BackupRetryService and
 * checks the result against what the portal recorded in Portal.Files. Because the services and Db
 * share that scope, a test reads a retry's outcome straight off the ExecutionLog it added, with no
 * reload.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Execution;
using SmartScheduler.Core.Notifications;
using SmartScheduler.Core.Ssp;
using SmartScheduler.Core.Time;
using Stubs.Ssp;

namespace SmartScheduler.Core.Tests;

public class SspTests
{
    [Fact]
    public async Task Add_connection_stores_the_token_protected_and_it_lists_and_tests()
    {
        await using var env = await SspEnv.StartAsync();
        var creds = env.Get<SspCredentialService>();

        var id = await env.ConnectAsync();

        var cred = Assert.Single(await creds.ListAsync());
        Assert.Equal(id, cred.CredentialId);
        var token = SspCredentialService.GetPlaintextToken(cred);
        Assert.False(string.IsNullOrEmpty(token));
        // The plaintext token must not appear inside the stored protected value, so the token is
        // not kept in the clear.
        Assert.DoesNotContain(token, cred.AccessTokenProtected);
        Assert.NotNull(cred.AccessTokenId);
        Assert.True(await creds.TestAsync(id));
    }

    [Fact]
    public async Task Wrong_password_gives_the_portals_message()
    {
        await using var env = await SspEnv.StartAsync();
        var creds = env.Get<SspCredentialService>();

        var result = await creds.ConnectAsync(new ConnectSspRequest("Portal", env.Portal.BaseUrl, SspEnv.Email, "wrong"));

        Assert.False(result.Success);
        Assert.Equal("These credentials do not match our records.", result.ErrorMessage);
        Assert.Empty(await creds.ListAsync());
    }

    [Fact]
    public async Task Switch_off_is_refused_while_a_schedule_uses_it_and_remove_revokes_the_token()
    {
        await using var env = await SspEnv.StartAsync();
        var creds = env.Get<SspCredentialService>();
        var id = await env.ConnectAsync();
        var schedule = await env.AddScheduleAsync(id);

        // The first switch-off runs while the schedule still references the credential, so it must
        // come back blocked and name that schedule. Removing the schedule is what lets the second
        // attempt save.
        var refused = await creds.SetActiveAsync(id, false);
        env.Db.Schedules.Remove(schedule);
        await env.Db.SaveChangesAsync();
        var switchedOff = await creds.SetActiveAsync(id, false);
        // The token is read before deletion because the credential row is gone afterwards. The
        // test then uses it to show that the portal answers 401 once DeleteAsync has revoked it.
        var token = SspCredentialService.GetPlaintextToken((await creds.GetAsync(id))!)!;
        var removed = await creds.DeleteAsync(id);

        Assert.True(refused.Blocked);
        Assert.Equal([schedule.Name], refused.BlockingScheduleNames);
        Assert.True(switchedOff.Saved);
        Assert.True(removed.Deleted);
        Assert.Empty(await creds.ListAsync());
        var revoked = await Assert.ThrowsAsync<SspApiException>(
            () => env.Get<ISspApiClientFactory>().Create(env.Portal.BaseUrl, token).GetMeAsync(default));
        Assert.Equal(HttpStatusCode.Unauthorized, revoked.StatusCode);
    }

    [Theory]
    [InlineData(false, "tus")]
    [InlineData(true, "s3")]
    public async Task Upload_stores_the_same_bytes_under_the_remote_name_replacing_the_earlier_one(bool s3Backend, string via)
    {
        // The portal is hosted under a sub-path, which every request keeps.
        await using var env = await SspEnv.StartAsync(s3Backend, portal: o => o.PathBase = "/ssp");
        var id = await env.ConnectAsync();
        var uploads = env.Get<SspUploadService>();
        var first = env.WriteFile("Sales.bak", 100_000);
        // The second file differs in size from the first (9 * 1024 * 1024 + 123 = 9,437,307 bytes
        // against 100,000), so the final byte comparison proves that the second upload replaced
        // the first.
        var second = env.WriteFile("Sales-new.bak", 9 * 1024 * 1024 + 123);

        await uploads.UploadAsync(id, first, remoteFileName: "Sales-Mon.bak", duplicateStrategy: "replace");
        // Both uploads use the same remote name with the "replace" strategy. The portal must end
        // with exactly one file holding the second file's bytes, and its Via value shows which
        // transfer path the backend flag selected.
        var result = await uploads.UploadAsync(id, second, remoteFileName: "Sales-Mon.bak", duplicateStrategy: "replace");

        Assert.True(result.Success, result.ErrorMessage);
        var stored = Assert.Single(env.Portal.Files);
        Assert.Equal(("Sales-Mon.bak", via), (stored.Name, stored.Via));
        Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(stored.Path));
        Assert.Equal((stored.Hash, stored.Size), (result.FileEntryHash, result.FileSizeBytes));
    }

    [Fact]
    public async Task Upload_through_a_switched_off_connection_is_refused_with_its_message()
    {
        await using var env = await SspEnv.StartAsync();
        var id = await env.ConnectAsync();
        await env.Get<SspCredentialService>().SetActiveAsync(id, false);

        var result = await env.Get<SspUploadService>().UploadAsync(id, env.WriteFile("Sales.bak", 1000));

        Assert.False(result.Success);
        Assert.StartsWith("The SSP connection 'Portal' is switched off", result.ErrorMessage);
        Assert.Empty(env.Portal.Files);
    }

    [Fact]
    public async Task Retry_of_a_failed_upload_turns_the_row_to_success_with_the_file_entry_hash()
    {
        await using var env = await SspEnv.StartAsync();
        // OverwriteWeekly is set, so the expected remote name is derived through
        // BackupPathBuilder.BuildRotationName from the schedule, the zip, the run's StartedAt and
        // OverwriteRetentionDays.
        var schedule = await env.AddScheduleAsync(await env.ConnectAsync(), overwriteWeekly: true);
        var zip = env.WriteFile("Sales.zip", 50_000);
        var log = await env.AddFailedRunAsync(schedule, zip, new FileInfo(zip).Length);

        var result = await env.Get<BackupRetryService>().RetryUploadAsync(log.LogId);

        Assert.True(result.Success, result.ErrorMessage);
        var stored = Assert.Single(env.Portal.Files);
        Assert.Equal(BackupPathBuilder.BuildRotationName(schedule, zip, log.StartedAt, schedule.OverwriteRetentionDays), stored.Name);
        Assert.Equal((UploadStatus.Success, ExecutionStatus.Success, stored.Hash), (log.UploadStatus, log.Status, log.SspFileId));
    }

    [Fact]
    public async Task Retry_of_a_row_whose_zip_and_bak_are_gone_says_so()
    {
        await using var env = await SspEnv.StartAsync();
        var schedule = await env.AddScheduleAsync(await env.ConnectAsync());
        // The zip path names a file that is never written, so the retry has nothing to send and
        // the row must stay Failed.
        var log = await env.AddFailedRunAsync(schedule, Path.Combine(env.Folder, "gone.zip"), 50_000);

        var result = await env.Get<BackupRetryService>().RetryUploadAsync(log.LogId);

        Assert.False(result.Success);
        Assert.StartsWith("No complete local ZIP or BAK remains for this run.", result.ErrorMessage);
        Assert.Equal(UploadStatus.Failed, log.UploadStatus);
    }

    [Fact]
    public async Task Live_upload_progress_shows_while_the_file_uploads_and_clears_after()
    {
        // The portal delays each chunk by 300 ms, which gives the polling loop below time to catch
        // a partial figure.
        await using var env = await SspEnv.StartAsync(chunkDelay: TimeSpan.FromMilliseconds(300));
        var schedule = await env.AddScheduleAsync(await env.ConnectAsync());
        var zip = env.WriteFile("Sales.zip", 12 * 1024 * 1024);
        var log = await env.AddFailedRunAsync(schedule, zip, new FileInfo(zip).Length);
        var tracker = env.Get<UploadProgressTracker>();

        var retry = env.Get<BackupRetryService>().RetryUploadAsync(log.LogId);
        UploadProgressTracker.UploadProgress? midway = null;
        // Polls every 10 ms until the retry finishes or the tracker reports a partial transfer. A
        // snapshot is kept only when 0 < Uploaded < Total.
        while (!retry.IsCompleted && midway is null)
        {
            midway = tracker.Get(log.LogId) is { Uploaded: > 0 } p && p.Uploaded < p.Total ? p : null;
            await Task.Delay(10);
        }
        var result = await retry;

        Assert.True(result.Success, result.ErrorMessage);
        Assert.NotNull(midway);
        // The zip is 12 * 1024 * 1024 bytes, so FormatDisplayText must show its total as "12.0 MB"
        // after the slash.
        Assert.Contains(" / 12.0 MB (", UploadProgressTracker.FormatDisplayText(midway, UploadStatus.Uploading));
        // Once the retry has completed, the tracker must no longer hold an entry for this log.
        Assert.Null(tracker.Get(log.LogId));
    }
}

/// <summary>
/// The SSP stand-in with one user, and a scheduler database with the Core's services; all resolved
/// from one scope.
/// </summary>
internal sealed class SspEnv : IAsyncDisposable
{
    public const string Email = "operator@example.test";
    public const string Password = "secret";

    private readonly TestDb _testDb = new();
    /// <summary>
    /// Assigned only in StartAsync. Get resolves every service from this one scope, so the services
    /// and Db share one context.
    /// </summary>
    private IServiceScope _scope = null!;

    public SspStandIn Portal { get; private set; } = null!;
    public SchedulerDbContext Db => Get<SchedulerDbContext>();
    public string Folder => _testDb.Folder;

    /// <summary>
    /// Fills in the options and registers the single user first. The caller's callback runs next,
    /// so it can adjust settings such as PathBase or overwrite those defaults before the portal
    /// starts. The database is installed and the scope created only after that.
    /// </summary>
    public static async Task<SspEnv> StartAsync(bool s3Backend = false, TimeSpan chunkDelay = default,
        Action<SspStandInOptions>? portal = null)
    {
        var options = new SspStandInOptions { S3Backend = s3Backend, ChunkDelay = chunkDelay };
        options.Users[Email] = Password;
        portal?.Invoke(options);
        var env = new SspEnv { Portal = await SspStandIn.StartAsync(options) };
        await env._testDb.InstalledAsync();
        env._scope = env._testDb.Services.CreateScope();
        return env;
    }

    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Connects through the real credential service and fails the test at once if the portal
    /// rejects the login. It returns the new credential id.
    /// </summary>
    public async Task<int> ConnectAsync()
    {
        var result = await Get<SspCredentialService>().ConnectAsync(new ConnectSspRequest("Portal", Portal.BaseUrl, Email, Password));
        Assert.True(result.Success, result.ErrorMessage);
        return result.CredentialId!.Value;
    }

    public async Task<Schedule> AddScheduleAsync(int credentialId, bool overwriteWeekly = false)
    {
        // The schedule's path is the test folder, so files written with WriteFile sit where the
        // schedule points.
        var schedule = TestDb.Backup("Sales nightly", path: Folder);
        (schedule.UploadToSsp, schedule.SspCredentialId, schedule.OverwriteWeekly) = (true, credentialId, overwriteWeekly);
        Db.Schedules.Add(schedule);
        await Db.SaveChangesAsync();
        return schedule;
    }

    /// <summary>A run whose backup and zip finished but whose upload failed.</summary>
    public async Task<ExecutionLog> AddFailedRunAsync(Schedule schedule, string zipPath, long zipSize)
    {
        // The run is already marked as failed at the Upload stage with a failed upload status,
        // which is the state BackupRetryService is asked to retry.
        var log = new ExecutionLog
        {
            JobId = schedule.JobId, DatabaseName = schedule.DatabaseName, StartedAt = MalaysiaTime.Now,
            Status = ExecutionStatus.Failed, FailureStage = ExecutionFailureStage.Upload, UploadStatus = UploadStatus.Failed,
            ZipFilePath = zipPath, ZipFileSizeBytes = zipSize, UploadError = "Connection reset.",
        };
        Db.ExecutionLogs.Add(log);
        await Db.SaveChangesAsync();
        return log;
    }

    /// <summary>
    /// Random content keeps every file distinct, so a byte-for-byte comparison cannot pass by
    /// chance.
    /// </summary>
    public string WriteFile(string name, int size)
    {
        var path = Path.Combine(Folder, name);
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// The scope is disposed before the database that created it, and the portal is stopped last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _scope?.Dispose();
        _testDb.Dispose();
        await Portal.DisposeAsync();
    }
}
