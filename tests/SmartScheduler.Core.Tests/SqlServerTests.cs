/*
 * Covers how SQL Server connections are handled. It checks the default server and login text read
 * from the backup connection string, SqlServerNames' rules for telling servers apart and building
 * file-name parts, and edition support for compression. Against a TdsStandIn server that
 * SqlServerStandInFixture starts once per class, it runs backups through BackupRunner, reads
 * databases, version and edition through SqlServerHelper, and saves, tests, lists and deletes
 * servers through SqlServerConnectionService. xUnit builds a new SqlServerStandInTests per test,
 * so each test gets a fresh TestDb, folder and scope.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Ssp;
using SqlServerStandIn;

namespace SmartScheduler.Core.Tests;

/// <summary>
/// These tests need no server, only parsing and name rules.
/// </summary>
public class SqlServerTests
{
    [Theory]
    [InlineData("Server=127.0.0.1,14330;User ID=backup;Password=x;", "127.0.0.1,14330", "login backup")]
    [InlineData(@"Server=.\Smart;Trusted_Connection=True;", @".\Smart", "Windows login")]
    public void Settings_shows_the_default_server_and_login_from_the_backup_connection_string(
        string connectionString, string server, string login)
    {
        // A SQL login shows as "login " plus the user, and integrated security shows as "Windows
        // login".
        using var t = new TestDb(connectionString);
        using var scope = t.Services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<SqlServerConnectionService>();
        Assert.Equal(server, svc.DefaultServerName);
        Assert.Equal(login, svc.DefaultLoginText);
    }

    /// <summary>
    /// Local aliases compare ignoring case and spaces. MSSQLSERVER is the default instance, and the
    /// machine's own name matches ".".
    /// </summary>
    [Theory]
    [InlineData(".", "localhost")]
    [InlineData(@".\SQLEXPRESS", @"localhost\sqlexpress")]
    [InlineData("127.0.0.1,1433", " LOCALHOST , 1433 ")]
    [InlineData(@".\MSSQLSERVER", ".")]
    [InlineData("{machine}", ".")]
    public void Local_aliases_name_the_same_server(string a, string b)
    {
        // Every pair must name the same server and also count as being on this PC.
        Assert.True(SqlServerNames.SameServer(Machine(a), Machine(b)));
        Assert.True(SqlServerNames.IsOnThisPc(Machine(a)));
    }

    /// <summary>
    /// Different instances, different ports, a port against no port, another host, blank names and
    /// a null never count as the same server.
    /// </summary>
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

    /// <summary>
    /// Express and Web editions lose compression, and Standard keeps it.
    /// </summary>
    [Theory]
    [InlineData("Express Edition (64-bit)", 4, false)]
    [InlineData("Web Edition (64-bit)", 2, false)]
    [InlineData("Standard Edition (64-bit)", 2, true)]
    public void Only_editions_that_can_compress_keep_compression(string edition, int engine, bool supported) =>
        Assert.Equal(supported, new SqlServerEdition(edition, engine).SupportsBackupCompression);

    /// <summary>
    /// "{machine}" is replaced with the machine's real name, so one row tests it against ".".
    /// </summary>
    private static string Machine(string name) => name.Replace("{machine}", Environment.MachineName);
}

/// <summary>One SQL Server stand-in for the tests that talk to a server, with the test run's trusted certificate.</summary>
public sealed class SqlServerStandInFixture : IDisposable
{
    /// <summary>
    /// Login, password and database shared with the tests that connect.
    /// </summary>
    public const string User = "backup";
    public const string Password = "Secret1!";
    public const string Database = "Sales";

    public SqlServerStandInFixture()
    {
        // Without the certificate path the fixture's constructor throws, and every test in the
        // class fails with this message.
        var pfx = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PFX")
            ?? throw new InvalidOperationException(
                "SQLSERVER_STANDIN_PFX must name the stand-in's .pfx whose certificate this machine trusts (.ci/run makes it).");
        // Starts the server with one SQL login and one database. The port is whatever the server
        // reports.
        Server = TdsStandIn.Start(new StandInOptions
        {
            Logins = { [User] = Password },
            Databases = { Database },
            CertificatePath = pfx,
        });
    }

    /// <summary>
    /// The running server, whose Port the name and connection string are built from.
    /// </summary>
    public TdsStandIn Server { get; }

    /// <summary>
    /// A comma before the port is SQL Server's host,port form.
    /// </summary>
    public string Name => "127.0.0.1," + Server.Port;

    /// <summary>
    /// A SQL login connection string, used by the tests as the backup connection.
    /// </summary>
    public string ConnectionString => $"Server={Name};User ID={User};Password={Password};";

    public void Dispose()
    {
        Server.Dispose();
        // Clears pooled connections so that none to the stopped server are reused afterwards.
        SqlConnection.ClearAllPools();
    }
}

public sealed class SqlServerStandInTests : IClassFixture<SqlServerStandInFixture>, IDisposable
{
    private const string User = SqlServerStandInFixture.User;
    private const string Password = SqlServerStandInFixture.Password;
    private const string Database = SqlServerStandInFixture.Database;

    private readonly SqlServerStandInFixture _sql;
    private readonly TestDb _db;
    private readonly string _folder;
    private readonly ServiceProvider _services;
    private readonly IServiceScope _scope;

    /// <summary>
    /// The fixture's server is shared, while each test gets its own database, folder and scope.
    /// </summary>
    public SqlServerStandInTests(SqlServerStandInFixture sql)
    {
        _sql = sql;
        // The default server is not the stand-in, so the stand-in can be saved under Other SQL Servers.
        _db = new TestDb(sql.ConnectionString.Replace(sql.Name, @".\Smart"));
        // Services come from the TestDb's provider, so disposing the TestDb ends them.
        _services = _db.Services;
        // The "bak" folder that every backup here writes into.
        _folder = Directory.CreateDirectory(Path.Combine(_db.Folder, "bak")).FullName;
        // Blocks on the install because a constructor cannot await. It finishes before the test's
        // scope is created.
        _db.InstalledAsync().GetAwaiter().GetResult();
        _scope = _services.CreateScope();
    }

    /// <summary>
    /// Resolved each time from the test's single scope.
    /// </summary>
    private SqlServerConnectionService Servers => _scope.ServiceProvider.GetRequiredService<SqlServerConnectionService>();

    /// <summary>
    /// Every backup writes to this one path, so a test can put an earlier file there first.
    /// </summary>
    private string Target => Path.Combine(_folder, "Sales.bak");

    public void Dispose()
    {
        // The scope comes from the TestDb's provider, so it is disposed first.
        _scope.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// Always overwrites, never appends, and connects to the fixture's server whatever the TestDb's
    /// default is.
    /// </summary>
    private Task<BackupResult> BackUpAsync(string database, bool useChecksum = false, IProgress<int>? progress = null) =>
        _services.GetRequiredService<BackupRunner>().RunAsync(
            new BackupRequest(database, Target, AppendMode: false, UseChecksum: useChecksum, ConnectionString: _sql.ConnectionString),
            CancellationToken.None, progress);

    [Fact]
    public async Task Backup_writes_the_file_and_returns_its_size_and_progress()
    {
        var progress = new Reports<int>();
        var result = await BackUpAsync(Database, progress: progress);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(result.FileSizeBytes > 0);
        Assert.Equal(new FileInfo(Target).Length, result.FileSizeBytes);
        // The last progress report is 100 percent.
        Assert.Equal(100, progress.Values.Last());
    }

    [Fact]
    public async Task Backup_with_checksum_verifies_the_new_file_before_it_replaces_the_old_one()
    {
        // An earlier file at the target shows whether the new backup replaces it.
        File.WriteAllText(Target, "previous backup");

        var result = await BackUpAsync(Database, useChecksum: true);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(result.WasVerified);
        // Only the target file is left, so nothing used during verification stays beside it.
        Assert.Equal([Target], Directory.GetFiles(_folder));
        Assert.NotEqual("previous backup", File.ReadAllText(Target));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Backup_of_an_unknown_database_fails_with_its_message_and_leaves_no_partial_file(bool previousFile)
    {
        // Runs once with an empty folder and once with an earlier file present.
        if (previousFile)
            File.WriteAllText(Target, "previous backup");

        var result = await BackUpAsync("NoSuchDb", useChecksum: true);

        Assert.False(result.Success);
        Assert.Contains("NoSuchDb", result.ErrorMessage);
        // After the failure the folder is as it was: empty, or holding the untouched earlier file.
        Assert.Equal(previousFile ? [Target] : [], Directory.GetFiles(_folder));
        if (previousFile)
            Assert.Equal("previous backup", File.ReadAllText(Target));
    }

    [Fact]
    public async Task Schedule_editor_reads_the_databases_version_and_edition()
    {
        var helper = _services.GetRequiredService<SqlServerHelper>();

        Assert.Equal([Database], await helper.ListUserDatabasesAsync(_sql.ConnectionString));
        // The server reports major version 16 and an edition that supports compression.
        Assert.Equal(16, await helper.GetServerMajorVersionAsync(_sql.ConnectionString));
        var edition = await helper.GetEditionAsync(_sql.ConnectionString);
        Assert.Equal("Developer Edition (64-bit)", edition?.DisplayName);
        Assert.True(edition?.SupportsBackupCompression);
    }

    [Fact]
    public async Task Adding_a_server_tests_it_then_saves_the_password_protected()
    {
        // A new server is tested before it is saved.
        var test = await Servers.TestAsync(null, _sql.Name, false, User, Password);
        Assert.True(test.Success, test.Message);

        var saved = await Servers.SaveAsync(null, _sql.Name, false, User, Password);

        Assert.True(saved.Saved, saved.Error);
        // The stored password is protected: the plain text is absent, and unprotecting gives it
        // back.
        var stored = (await Servers.GetAsync(saved.ConnectionId))!.PasswordProtected!;
        Assert.DoesNotContain(Password, stored);
        Assert.Equal(Password, DataProtection.Unprotect(stored));
    }

    [Fact]
    public async Task Listed_servers_show_how_many_schedules_use_them()
    {
        var id = await SaveStandInAsync();
        await AddSchedulesAsync(id, "Nightly", "Hourly");

        var listed = Assert.Single(await Servers.ListAsync());

        // UsedBy counts the two schedules tied to this connection.
        Assert.Equal((_sql.Name, "login backup", 2), (listed.ServerName, listed.LoginText, listed.UsedBy));
    }

    [Fact]
    public async Task Testing_a_saved_server_records_the_result()
    {
        var id = await SaveStandInAsync();
        Assert.True((await Servers.TestSavedAsync(id)).Success);
        // Saving the same id with a wrong password makes the next saved test fail.
        await Servers.SaveAsync(id, _sql.Name, false, User, "wrong password");

        var result = await Servers.TestSavedAsync(id);

        var row = (await Servers.GetAsync(id))!;
        Assert.False(result.Success);
        // A failed test is recorded on the row with the same message it returns.
        Assert.Equal((false, result.Message), (row.LastTestSuccess, row.LastErrorMessage));
    }

    [Fact]
    public async Task A_server_is_removed_only_when_no_schedule_uses_it()
    {
        var id = await SaveStandInAsync();
        await AddSchedulesAsync(id, "Nightly");

        // A server still used by a schedule is blocked, and the blocking schedule names are given.
        var refused = await Servers.DeleteAsync(id);
        Assert.False(refused.Deleted);
        Assert.True(refused.Blocked);
        Assert.Equal(["Nightly"], refused.BlockingScheduleNames);

        // Deleting every schedule removes the last use, so the second delete succeeds.
        await WithDbAsync(db => db.Schedules.ExecuteDeleteAsync());
        Assert.True((await Servers.DeleteAsync(id)).Deleted);
        Assert.Empty(await Servers.ListAsync());
    }

    [Theory]
    [InlineData("localhost,{port}", "is already in the list.")]
    [InlineData(@"(local)\Smart", "is already the default SQL Server.")]
    public async Task A_duplicate_server_name_is_refused(string name, string message)
    {
        await SaveStandInAsync();

        // "{port}" is replaced with the fixture's real port before saving.
        var result = await Servers.SaveAsync(null, name.Replace("{port}", _sql.Server.Port.ToString()), false, User, Password);

        Assert.False(result.Saved);
        Assert.Contains(message, result.Error);
    }

    /// <summary>
    /// A wrong password gives a login rejection, and a closed port gives a failure to connect.
    /// </summary>
    [Theory]
    [InlineData("wrong password", false, "127.0.0.1,{port} rejected the login")]
    [InlineData(Password, true, "Could not connect to 127.0.0.1,")]
    public async Task A_failed_test_says_why_in_one_line(string password, bool closedPort, string message)
    {
        // A closed port on loopback has nothing listening, so the connection cannot be made.
        var server = closedPort ? "127.0.0.1," + ClosedPort() : _sql.Name;
        message = message.Replace("{port}", _sql.Server.Port.ToString());

        var result = await Servers.TestAsync(null, server, false, User, password);

        Assert.False(result.Success);
        // "SQL Server " is removed before the check so the message is matched either way. The
        // message must also be one line.
        Assert.StartsWith(message, result.Message.Replace("SQL Server ", ""));
        Assert.DoesNotContain('\n', result.Message);
    }

    /// <summary>
    /// Saves the fixture's server as a new entry and returns its id.
    /// </summary>
    private async Task<int> SaveStandInAsync() =>
        (await Servers.SaveAsync(null, _sql.Name, false, User, Password)).ConnectionId;

    /// <summary>Schedules change in a scope of their own, as the App's pages do.</summary>
    private Task AddSchedulesAsync(int connectionId, params string[] names) => WithDbAsync(db =>
    {
        // Each schedule is tied to the given connection, so that server counts as in use.
        db.Schedules.AddRange(names.Select(n => new Schedule { Name = n, DatabaseName = Database, SqlConnectionId = connectionId }));
        return db.SaveChangesAsync();
    });

    private async Task WithDbAsync(Func<SchedulerDbContext, Task> change)
    {
        // A scope of its own gives this change a separate context from the one behind Servers.
        using var scope = _services.CreateScope();
        await change(scope.ServiceProvider.GetRequiredService<SchedulerDbContext>());
    }

    /// <summary>
    /// Port 0 lets the system pick a free loopback port. The port is read, and the listener is
    /// stopped so nothing answers on it.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // After Stop the port is free and nothing listens there.
        listener.Stop();
        return port;
    }
}
