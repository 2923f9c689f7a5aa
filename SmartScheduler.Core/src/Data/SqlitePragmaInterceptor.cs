using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SmartScheduler.Core.Data;

/// <summary>
/// Applies per-connection SQLite tunings every time the app opens the database.
///
/// - <c>PRAGMA journal_mode=WAL</c>: lets the 30-second UI poll, the scheduler
///   and queue persistence all run against the same file without
///   the default DELETE-journal mode's exclusive-write behavior.
/// - <c>PRAGMA busy_timeout=5000</c>: EF Core's connection pool opens multiple
///   connections in parallel under load (e.g. scheduler tick + UI poll). The default
///   busy_timeout of 0 means a second writer fails instantly with "database is locked"
///   — even in WAL mode, where writes still serialize.
///   5s gives every contended write a chance to land before surfacing an error.
/// - <c>PRAGMA foreign_keys=ON</c>: SQLite doesn't enforce these by default; the
///   schema uses ON DELETE SET NULL / CASCADE, which need this on.
///
/// Both the sync and the async open hooks apply the same pragmas.
/// </summary>
internal sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// Calls Apply and does not call the base implementation.
    /// </summary>
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        Apply(connection);
    }

    public override Task ConnectionOpenedAsync(
        DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Apply(connection);
        return Task.CompletedTask;
    }

    private static void Apply(DbConnection connection)
    {
        // SQLite keeps busy_timeout and foreign_keys per connection, so these must run on every
        // opened connection, not once at startup.
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
        // journal_mode=WAL returns a result row; ExecuteNonQuery discards it, which is all this
        // needs.
        cmd.ExecuteNonQuery();
    }
}
