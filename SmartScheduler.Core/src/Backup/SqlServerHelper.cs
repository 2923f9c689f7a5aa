using Microsoft.Data.SqlClient;

namespace SmartScheduler.Core.Backup;

/// <summary>
/// Reads what the schedule editor and the backup runner need to know about a SQL Server: its user
/// databases, major version and edition. Errors are left to the callers.
/// </summary>
public class SqlServerHelper
{
    private const int QueryTimeoutSeconds = 15;

    /// <summary>Reads the edition on an already open connection; null when the server returns no row.</summary>
    public static async Task<SqlServerEdition?> ReadEditionAsync(SqlConnection conn, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(
            "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('Edition')), CAST(SERVERPROPERTY('EngineEdition') AS int);", conn)
        { CommandTimeout = QueryTimeoutSeconds };
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return null;
        return new SqlServerEdition(
            reader.IsDBNull(0) ? "" : reader.GetString(0),
            reader.IsDBNull(1) ? 0 : reader.GetInt32(1));
    }

    /// <summary>Online databases other than master, tempdb, model and msdb, by name.</summary>
    public async Task<List<string>> ListUserDatabasesAsync(string connectionString, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(connectionString, ct);
        await using var cmd = new SqlCommand(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name;", conn)
        { CommandTimeout = QueryTimeoutSeconds };
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var names = new List<string>();
        while (await reader.ReadAsync(ct))
            names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>The major version (17 is SQL Server 2025); 0 when the server returns none.</summary>
    public async Task<int> GetServerMajorVersionAsync(string connectionString, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(connectionString, ct);
        await using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS int);", conn)
        { CommandTimeout = QueryTimeoutSeconds };
        return await cmd.ExecuteScalarAsync(ct) is int major ? major : 0;
    }

    public async Task<SqlServerEdition?> GetEditionAsync(string connectionString, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(connectionString, ct);
        return await ReadEditionAsync(conn, ct);
    }

    private static async Task<SqlConnection> OpenAsync(string connectionString, CancellationToken ct)
    {
        var conn = new SqlConnection(connectionString);
        try
        {
            await conn.OpenAsync(ct);
            return conn;
        }
        catch
        {
            await conn.DisposeAsync();
            throw;
        }
    }
}
