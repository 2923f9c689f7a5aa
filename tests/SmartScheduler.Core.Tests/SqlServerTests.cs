using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data;

namespace SmartScheduler.Core.Tests;

public class SqlServerTests
{
    /// <summary>The registrations of DependencyInjection.AddSmartSchedulerCore this area uses.</summary>
    private static ServiceProvider BuildServices(string backupConnectionString)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        var dbPath = Path.Combine(Path.GetTempPath(), "sqltests-" + Guid.NewGuid().ToString("N") + ".db");
        services.AddDbContext<SchedulerDbContext>(o => o.UseSqlite("Data Source=" + dbPath),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        services.Configure<BackupOptions>(o => o.SqlConnectionString = backupConnectionString);
        services.AddSingleton<BackupRunner>();
        services.AddSingleton<SqlServerHelper>();
        services.AddScoped<SqlServerConnectionService>();
        services.AddScoped<DatabaseInstaller>();
        var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<DatabaseInstaller>().InstallAsync().GetAwaiter().GetResult();
        return provider;
    }

    [Theory]
    [InlineData("Server=127.0.0.1,14330;User ID=backup;Password=x;", "127.0.0.1,14330", "login backup")]
    [InlineData(@"Server=.\Smart;Trusted_Connection=True;", @".\Smart", "Windows login")]
    public void Settings_shows_the_default_server_and_login_from_the_backup_connection_string(
        string connectionString, string server, string login)
    {
        using var provider = BuildServices(connectionString);
        using var scope = provider.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<SqlServerConnectionService>();
        Assert.Equal(server, svc.DefaultServerName);
        Assert.Equal(login, svc.DefaultLoginText);
    }

    [Theory]
    [InlineData(".", "localhost")]
    [InlineData("(local)", "127.0.0.1")]
    [InlineData(@".\SQLEXPRESS", @"localhost\sqlexpress")]
    [InlineData("127.0.0.1,1433", " LOCALHOST , 1433 ")]
    [InlineData(@".\MSSQLSERVER", ".")]
    [InlineData("{machine}", ".")]
    public void Local_aliases_name_the_same_server(string a, string b)
    {
        Assert.True(SqlServerNames.SameServer(Machine(a), Machine(b)));
        Assert.True(SqlServerNames.IsOnThisPc(Machine(a)));
    }

    [Theory]
    [InlineData(@".\A", @".\B")]
    [InlineData(@".\A", ".")]
    [InlineData("127.0.0.1,1433", "127.0.0.1,1434")]
    [InlineData("127.0.0.1,1433", "127.0.0.1")]
    [InlineData("otherpc", ".")]
    [InlineData("", "")]
    [InlineData(null, ".")]
    public void Instances_ports_other_hosts_and_blanks_are_different_servers(string? a, string? b) =>
        Assert.False(SqlServerNames.SameServer(a, b));

    [Theory]
    [InlineData(@"SALES.corp.local\SQLEXPRESS", "SALES_SQLEXPRESS")]
    [InlineData("10.1.2.3,1433", "10.1.2.3_1433")]
    [InlineData(null, "")]
    public void Short_name_is_a_file_name_part(string? server, string expected) =>
        Assert.Equal(expected, SqlServerNames.ShortName(server));

    [Theory]
    [InlineData("Express Edition (64-bit)", 4, false)]
    [InlineData("Web Edition (64-bit)", 2, false)]
    [InlineData("Standard Edition (64-bit)", 2, true)]
    [InlineData("Developer Edition (64-bit)", 3, true)]
    public void Only_editions_that_can_compress_keep_compression(string edition, int engine, bool supported) =>
        Assert.Equal(supported, new SqlServerEdition(edition, engine).SupportsBackupCompression);

    private static string Machine(string name) => name.Replace("{machine}", Environment.MachineName);
}
