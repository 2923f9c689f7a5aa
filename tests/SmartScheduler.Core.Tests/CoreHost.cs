using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using netDumbster.smtp;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Notifications;
using SmartScheduler.Core.Ssp;
using Stubs.Ssp;

namespace SmartScheduler.Core.Tests;

/// <summary>
/// The Core as the App starts it — a host built with AddSmartSchedulerCore, its database installed —
/// with the default backup server on the SQL Server stand-in, an SSP connection to the portal
/// stand-in and e-mail alerts going to a netDumbster server.
/// </summary>
internal sealed class CoreHost : IAsyncDisposable
{
    public const string AlertRecipient = "ops@example.test";
    public const string SmtpPassword = "smtp-secret-pw";

    // Quartz keeps the logger factory of the last host built in a static; one factory that is never
    // disposed keeps the hosts of parallel tests from handing each other a disposed one.
    private static readonly ILoggerFactory Logging = LoggerFactory.Create(_ => { });

    public string Folder { get; } = Directory.CreateTempSubdirectory("ss-host-").FullName;
    public IHost Host { get; private set; } = null!;
    public SspStandIn Portal { get; private set; } = null!;
    public SimpleSmtpServer Mail { get; } = Configuration.Configure().WithAddress(IPAddress.Loopback).Build();
    public int CredentialId { get; private set; }

    public static async Task<CoreHost> StartAsync(SqlServerStandInFixture sql, bool startHost = true)
    {
        var env = new CoreHost();
        var options = new SspStandInOptions();
        options.Users[SspEnv.Email] = SspEnv.Password;
        env.Portal = await SspStandIn.StartAsync(options);

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Services.AddSmartSchedulerCore(
            $"Data Source={Path.Combine(env.Folder, "scheduler.db")}", sql.ConnectionString, builder.Configuration);
        builder.Services.AddSingleton(Logging);
        env.Host = builder.Build();

        await env.InScopeAsync<DatabaseInstaller>(i => i.InstallAsync());
        var connected = await env.InScopeAsync<SspCredentialService, ConnectSspResult>(s =>
            s.ConnectAsync(new ConnectSspRequest("Portal", env.Portal.BaseUrl, SspEnv.Email, SspEnv.Password)));
        env.CredentialId = connected.CredentialId!.Value;
        await env.InScopeAsync<SmtpSettingsService>(s => s.SaveAsync(new SmtpSettings(
            "127.0.0.1", env.Mail.Configuration.Port, "alerts", SmtpPassword, "alerts@example.test", "SmartScheduler Alert",
            "", "", AlertRecipient, UseSecure: false, IsEnabled: true, UseCustomSmtp: true)));
        if (startHost) await env.Host.StartAsync();
        return env;
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public async Task InScopeAsync<T>(Func<T, Task> use) where T : notnull
    {
        using var scope = Host.Services.CreateScope();
        await use(scope.ServiceProvider.GetRequiredService<T>());
    }

    public async Task<TResult> InScopeAsync<T, TResult>(Func<T, Task<TResult>> use) where T : notnull
    {
        using var scope = Host.Services.CreateScope();
        return await use(scope.ServiceProvider.GetRequiredService<T>());
    }

    /// <summary>A backup schedule of the stand-in's database into this folder, saved.</summary>
    public Task<Schedule> AddScheduleAsync(string name, Action<Schedule>? edit = null)
    {
        var schedule = TestDb.Backup(name, SqlServerStandInFixture.Database, Path.Combine(Folder, "bak"));
        edit?.Invoke(schedule);
        return InScopeAsync<SchedulerDbContext, Schedule>(async db =>
        {
            db.Schedules.Add(schedule);
            await db.SaveChangesAsync();
            return schedule;
        });
    }

    public Task<List<ExecutionLog>> LogsAsync(int jobId) =>
        InScopeAsync<SchedulerDbContext, List<ExecutionLog>>(db =>
            db.ExecutionLogs.AsNoTracking().Where(l => l.JobId == jobId).ToListAsync());

    public Task<Schedule> ReloadAsync(int jobId) =>
        InScopeAsync<SchedulerDbContext, Schedule>(db => db.Schedules.AsNoTracking().SingleAsync(s => s.JobId == jobId));

    /// <summary>Waits until the schedule has a finished run, or fails after the timeout.</summary>
    public async Task<ExecutionLog> FinishedRunAsync(int jobId, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            var done = (await LogsAsync(jobId)).FirstOrDefault(l => l.Status != ExecutionStatus.Running);
            if (done is not null) return done;
            await Task.Delay(200);
        }
        throw new TimeoutException($"JobId={jobId} did not finish a run within {timeout}.");
    }

    public async ValueTask DisposeAsync()
    {
        try { await Host.StopAsync(TimeSpan.FromSeconds(10)); } catch (InvalidOperationException) { }
        Host.Dispose();
        await Portal.DisposeAsync();
        Mail.Stop();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
