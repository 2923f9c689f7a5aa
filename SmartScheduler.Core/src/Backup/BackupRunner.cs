using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SmartScheduler.Core.Storage;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Backup;

public class BackupRunner
{
    private readonly BackupOptions _options;
    private readonly ILogger<BackupRunner> _logger;

    public BackupRunner(IOptions<BackupOptions> options, ILogger<BackupRunner> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public async Task<BackupResult> RunAsync(
        BackupRequest request,
        CancellationToken ct,
        IProgress<int>? backupProgress = null)
    {
        var stopwatch = Stopwatch.StartNew();
        string? temporaryPath = null;
        ReplacePlan plan = ReplacePlan.InPlace;
        DateTime? targetWrittenBefore = null;
        bool wasVerified = false;
        bool verificationFailed = false;

        // A per-request connection string takes precedence over the configured one.
        var connectionString = request.ConnectionString ?? _options.SqlConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return new BackupResult(
                false,
                request.TargetFilePath,
                null,
                stopwatch.Elapsed,
                "BackupOptions.SqlConnectionString is not configured.",
                false,
                false);
        }

        // NOINIT, NOSKIP appends a new backup set to whatever the file already holds. FORMAT,
        // INIT, SKIP overwrites the file with a single set. Only the overwrite case is planned for
        // staging; append mode always stays InPlace.
        var baseOptions = request.AppendMode ? "NOINIT, NOSKIP" : "FORMAT, INIT, SKIP";
        var backupName = request.BackupName
            ?? $"{request.DatabaseName} backup {MalaysiaTime.Now:yyyy-MM-dd HH:mm:ss}";

        try
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync(ct);

            // The target folder can be a fresh Backup/yearMM/jobName/yyyyMMdd
            // path that doesn't exist yet; BACKUP DATABASE fails outright (it never
            // creates missing directories) with:
            // "Operating system error 3(The system cannot find the path specified.)".
            // Create it first — idempotent, no-op when the folder already exists.
            BackupPathBuilder.EnsureDirectoryExists(request.TargetFilePath);

            // An in-place overwrite whose backup fails destroys the previous good
            // copy. Stage to a sibling .tmp: the target is replaced only once SQL
            // Server reports success, so a failure leaves the previous file intact.
            //
            // A staged file needs a second full copy on the same drive. On a TIGHT drive
            // that sizing fact must be settled now: discovering it at write time leaves
            // the disk full in the middle of a multi-gigabyte transfer.
            if (!request.AppendMode)
            {
                plan = await PlanReplaceAsync(conn, request.TargetFilePath, ct);
            }

            temporaryPath = plan == ReplacePlan.Staged
                ? CompletedFilePublisher.CreateTemporaryPath(request.TargetFilePath)
                : null;

            // A direct write creates or overwrites the destination. Recording the
            // original timestamp lets a failure remove a file that this attempt
            // created or changed.
            if (plan == ReplacePlan.Direct && File.Exists(request.TargetFilePath))
            {
                targetWrittenBefore = File.GetLastWriteTimeUtc(request.TargetFilePath);
            }

            var sqlTargetPath = temporaryPath ?? request.TargetFilePath;

            // COMPRESSION is Enterprise/Standard only — Express and LocalDB reject
            // it, so compression is dropped for editions that cannot use it.
            // Only ZSTD_* opts into ZSTD (SQL 2025+).
            var useCompression = request.UseCompression;
            if (useCompression)
            {
                var edition = await GetEditionAsync(conn, ct);
                // If the edition could not be read (null), compression stays as requested.
                if (edition is not null && !edition.SupportsBackupCompression)
                {
                    useCompression = false;
                    _logger.LogInformation(
                        "{Edition} cannot compress backups, so [{Database}] is backed up without compression.",
                        edition.DisplayName, request.DatabaseName);
                }
            }

            var compressionToken = useCompression ? ", COMPRESSION" : "";
            // Only an exact, case-sensitive ZSTD_LOW/MEDIUM/HIGH selects ZSTD. Any other mode
            // keeps plain COMPRESSION.
            if (useCompression && TryParseZstdLevel(request.SqlCompressionMode, out var zstdLevel))
            {
                var major = await GetServerMajorVersionAsync(conn, ct);
                if (major >= 17) // SQL Server 2025 (17.x) is the first release with ZSTD.
                {
                    compressionToken = $", COMPRESSION (ALGORITHM = ZSTD, LEVEL = {zstdLevel})";
                }
                else
                {
                    _logger.LogWarning(
                        "Schedule requests ZSTD compression but the server is SQL major version {Major} (< 17 / 2025). Falling back to default COMPRESSION.",
                        major);
                }
            }

            var checksumToken = request.UseChecksum ? ", CHECKSUM" : "";
            // Example: "FORMAT, INIT, SKIP, COMPRESSION, CHECKSUM, STATS = 10".
            var opts = $"{baseOptions}{compressionToken}{checksumToken}, STATS = 10";
            var sql = $@"
BACKUP DATABASE {EscapeIdentifier(request.DatabaseName)}
TO DISK = @path
WITH {opts}, NAME = @name;";

            // STATS = 10 makes SQL Server emit percentage messages on its
            // informational error stream. Relay them to the caller and log them at
            // debug level.
            conn.InfoMessage += (_, e) =>
            {
                foreach (SqlError sqlMessage in e.Errors)
                {
                    _logger.LogDebug("SQL: {Message}", sqlMessage.Message);
                    // A message such as "10 percent processed." yields 10. Messages that don't
                    // match are only logged.
                    var match = PercentRegex.Match(sqlMessage.Message ?? string.Empty);
                    if (match.Success && int.TryParse(match.Groups[1].Value, out var percent))
                    {
                        backupProgress?.Report(percent);
                    }
                }
            };

            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = _options.CommandTimeoutSeconds };
            cmd.Parameters.AddWithValue("@path", sqlTargetPath);
            cmd.Parameters.AddWithValue("@name", backupName);

            _logger.LogInformation("Starting BACKUP DATABASE [{Database}] to {Path}", request.DatabaseName, sqlTargetPath);
            await cmd.ExecuteNonQueryAsync(ct);

            long? size = null;
            if (temporaryPath is not null)
            {
                // Publish only after the staged file exists, is non-empty and, when
                // checksums are requested, VERIFYONLY confirms it is readable.
                ct.ThrowIfCancellationRequested();
                if (!File.Exists(temporaryPath))
                {
                    throw new IOException(
                        "SQL Server reported backup success, but this scheduler cannot access " +
                        $"{temporaryPath}. Choose a backup folder that both SQL Server and this PC can access.");
                }

                size = new FileInfo(temporaryPath).Length;
                // A zero-length file is treated as a failed backup. The catch deletes it and the
                // previous target is kept.
                if (size == 0)
                {
                    throw new IOException($"SQL Server created an empty backup file: {temporaryPath}");
                }

                if (request.UseChecksum)
                {
                    // The run's resolved connection string is passed so that verification targets
                    // the same server even when the request overrides the configured one.
                    var verification = await VerifyAsync(temporaryPath, verifyChecksum: true, ct, connectionString);
                    if (!verification.Success)
                    {
                        // This flag is set before throwing so that the failure result can report a
                        // verification failure separately from a backup failure.
                        verificationFailed = true;
                        throw new InvalidOperationException(
                            $"Backup verification failed: {verification.ErrorMessage}");
                    }

                    wasVerified = true;
                }

                // This is the last cancellation point. After publishing, the run is reported as
                // successful.
                ct.ThrowIfCancellationRequested();
                CompletedFilePublisher.Publish(temporaryPath, request.TargetFilePath);
                var stagedPath = temporaryPath;
                // Clearing temporaryPath here means a later failure in this try is not mistaken
                // for an unpublished file. With the plan Staged, the catch then deletes nothing.
                temporaryPath = null;

                // The publish rename moved the file after SQL Server recorded its
                // name, and backup-history queries now report a file that no longer
                // exists. Repoint the history entries that name the staged file at
                // the published file.
                await PointBackupHistoryAtFileAsync(conn, stagedPath, request.TargetFilePath);
            }
            else if (File.Exists(request.TargetFilePath))
            {
                size = new FileInfo(request.TargetFilePath).Length;
            }

            stopwatch.Stop();
            _logger.LogInformation(
                "Backup of [{Database}] completed in {Duration} — {Size:N0} bytes",
                request.DatabaseName, stopwatch.Elapsed, size ?? 0L);

            // The final false is verificationFailed; a successful run never has a failed
            // verification.
            return new BackupResult(true, request.TargetFilePath, size, stopwatch.Elapsed, null, wasVerified, false);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Backup failed for [{Database}]", request.DatabaseName);

            // Don't leave a partial .bak on disk to confuse retention or the file browser.
            if (temporaryPath is not null)
            {
                // Cleanup failures are only logged, so the original error still reaches the
                // result.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch (Exception cleanup)
                {
                    _logger.LogWarning(cleanup, "Could not delete partial .bak {Path}", temporaryPath);
                }
            }
            else if (plan == ReplacePlan.Direct)
            {
                try
                {
                    // Delete the file only if this attempt created it or changed it;
                    // an untouched previous backup is kept.
                    if (File.Exists(request.TargetFilePath)
                        && File.GetLastWriteTimeUtc(request.TargetFilePath) != targetWrittenBefore)
                    {
                        File.Delete(request.TargetFilePath);
                    }
                }
                catch (Exception cleanup)
                {
                    _logger.LogWarning(cleanup, "Could not delete partial .bak {Path}", request.TargetFilePath);
                }
            }

            return new BackupResult(false, request.TargetFilePath, null, stopwatch.Elapsed, ex.Message,
                wasVerified, verificationFailed);
        }
    }

    /// <summary>
    /// Checks a backup file without restoring it — SQL Server confirms the SET is readable, which
    /// catches "backup written but unusable" far earlier than a restore test. Uses a fresh
    /// connection and verifies the latest backup set in the file.
    /// </summary>
    public async Task<BackupVerificationResult> VerifyAsync(
        string backupFilePath,
        bool verifyChecksum,
        CancellationToken ct,
        string? connectionString = null)
    {
        var stopwatch = Stopwatch.StartNew();
        // The configured connection string is used only when the caller passes none.
        connectionString ??= _options.SqlConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return new BackupVerificationResult(
                false,
                null,
                stopwatch.Elapsed,
                "BackupOptions.SqlConnectionString is not configured.");
        }

        if (!File.Exists(backupFilePath))
        {
            return new BackupVerificationResult(
                false,
                null,
                stopwatch.Elapsed,
                $"Backup file not found: {backupFilePath}");
        }

        try
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync(ct);

            // Only the highest-numbered set is verified. Earlier sets appended to the same file
            // are not checked here.
            var position = await GetLatestBackupSetPositionAsync(conn, backupFilePath, ct);
            var checksumToken = verifyChecksum ? ", CHECKSUM" : "";
            var sql = $"RESTORE VERIFYONLY FROM DISK = @path WITH FILE = {position}{checksumToken};";

            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = _options.CommandTimeoutSeconds };
            cmd.Parameters.AddWithValue("@path", backupFilePath);

            _logger.LogInformation(
                "Verifying backup set {Position} in {Path} (checksum={Checksum}).",
                position, backupFilePath, verifyChecksum);
            await cmd.ExecuteNonQueryAsync(ct);

            stopwatch.Stop();
            _logger.LogInformation(
                "Backup verification succeeded for set {Position} in {Duration}.",
                position, stopwatch.Elapsed);
            return new BackupVerificationResult(true, position, stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Backup verification failed for {Path}.", backupFilePath);
            return new BackupVerificationResult(false, null, stopwatch.Elapsed, ex.Message);
        }
    }

    private async Task<int> GetLatestBackupSetPositionAsync(SqlConnection conn, string backupFilePath, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("RESTORE HEADERONLY FROM DISK = @path;", conn)
        {
            CommandTimeout = _options.CommandTimeoutSeconds
        };
        cmd.Parameters.AddWithValue("@path", backupFilePath);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var positionOrdinal = reader.GetOrdinal("Position");
        var latestPosition = 0;
        while (await reader.ReadAsync(ct))
        {
            if (!reader.IsDBNull(positionOrdinal))
            {
                // Position numbers sets from 1 in the order they were written, so the maximum is
                // the most recently appended set.
                latestPosition = Math.Max(latestPosition, Convert.ToInt32(reader.GetValue(positionOrdinal)));
            }
        }

        // A header with no rows, or only null positions, leaves 0. That is reported as an
        // unreadable file rather than passed on as FILE = 0.
        if (latestPosition <= 0)
        {
            throw new InvalidOperationException("SQL Server did not find a readable backup set in the file.");
        }

        return latestPosition;
    }

    /// <summary>
    /// Maps a stored SqlCompressionMode onto T-SQL's ZSTD LEVEL keyword.
    /// </summary>
    private static bool TryParseZstdLevel(string? mode, out string level)
    {
        level = mode switch
        {
            "ZSTD_LOW" => "LOW",
            "ZSTD_MEDIUM" => "MEDIUM",
            "ZSTD_HIGH" => "HIGH",
            _ => ""
        };
        return level.Length > 0;
    }

    /// <summary>
    /// SQL Server major version, used to gate ZSTD compression (SQL Server 2025,
    /// version 17.x). Returns 0 if it cannot be read.
    /// </summary>
    private static async Task<int> GetServerMajorVersionAsync(SqlConnection conn, CancellationToken ct)
    {
        try
        {
            await using var cmd = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS int);", conn)
            { CommandTimeout = 15 };
            // A null or non-int result becomes 0. That fails the 17 check and falls back to plain
            // COMPRESSION.
            return await cmd.ExecuteScalarAsync(ct) is int v ? v : 0;
        }
        catch
        {
            return 0;
        }
    }

    private async Task<SqlServerEdition?> GetEditionAsync(SqlConnection conn, CancellationToken ct)
    {
        try
        {
            return await SqlServerHelper.ReadEditionAsync(conn, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not read the SQL Server edition before backup.");
            return null;
        }
    }

    /// <summary>
    /// How to write the .bak (see RunAsync):
    /// - Staged: write a sibling .tmp and replace the existing file only after success.
    /// - Direct: write straight to the target; on failure a file this attempt created
    ///   or changed is removed.
    /// - InPlace: write straight to the target and leave it alone afterwards; used when
    ///   this process cannot see or manage the destination the way SQL Server does.
    /// </summary>
    private enum ReplacePlan { InPlace, Direct, Staged }

    private async Task<ReplacePlan> PlanReplaceAsync(
        SqlConnection conn,
        string targetFilePath,
        CancellationToken ct)
    {
        // A relative path resolves against this process's current directory, not SQL Server's.
        var fullPath = Path.GetFullPath(targetFilePath);

        // A local path names the same file for SQL Server and for this process only
        // when both run on the same machine. A UNC path is shared by both; any other
        // path on a different (or unidentified) server is left to SQL Server alone.
        if (!fullPath.StartsWith(@"\\", StringComparison.Ordinal)
            && !string.Equals(await GetServerComputerNameAsync(conn, ct), Environment.MachineName,
                StringComparison.OrdinalIgnoreCase))
        {
            return ReplacePlan.InPlace;
        }

        // A file captured when the schedule was SAVED can be half a day old by the
        // time it runs — enough to plan staging around a file that no longer exists,
        // or around one that has grown since. Decide at run time, from the world as
        // it is now.
        var directory = Path.GetDirectoryName(fullPath)!;
        // If this process cannot create files in the folder, it can neither stage nor clean up.
        // The file is left entirely to SQL Server.
        if (!CompletedFilePublisher.CanCreateFilesIn(directory))
        {
            return ReplacePlan.InPlace;
        }

        if (!System.IO.File.Exists(fullPath))
        {
            return ReplacePlan.Direct;
        }

        // Temporary files left by an earlier attempt; never mistake them for an operator file.
        CompletedFilePublisher.DeleteStaleTemporaryFiles(fullPath);

        var existingSize = new FileInfo(fullPath).Length;
        var freeBytes = CompletedFilePublisher.GetFreeBytes(directory);

        // Staging briefly needs a complete copy of the file beside the original, plus
        // slack for the file to grow while SQL Server writes it. Where that copy cannot
        // be afforded, the existing file is overwritten directly.
        if (freeBytes.HasValue && freeBytes.Value >= existingSize + existingSize / 4)
        {
            return ReplacePlan.Staged;
        }

        _logger.LogInformation(
            "Not enough free space beside {Path} to keep the previous backup while writing the new one; overwriting it.",
            fullPath);
        return ReplacePlan.Direct;
    }

    /// <summary>
    /// SQL Server records the device it wrote. Repoint the history entries that name
    /// the staged file after the publish rename moves it.
    /// </summary>
    private async Task PointBackupHistoryAtFileAsync(
        SqlConnection conn, string stagedPath, string finalPath)
    {
        try
        {
            await using var cmd = new SqlCommand(
                "UPDATE msdb.dbo.backupmediafamily SET physical_device_name = @final WHERE physical_device_name = @staged;", conn)
            { CommandTimeout = 15 };
            cmd.Parameters.AddWithValue("@final", finalPath);
            cmd.Parameters.AddWithValue("@staged", stagedPath);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            // The backup is published and on disk; only its stale history entry
            // remains. Never fail the run over it.
            _logger.LogInformation(
                "SQL Server's backup history still names {Path}: {Message}", stagedPath, ex.Message);
        }
    }

    /// <summary>
    /// The machine SQL Server is actually running on. SERVERPROPERTY('MachineName')
    /// returns the virtual server name of a clustered instance rather than the node
    /// it runs on, so the physical node name is checked first.
    /// </summary>
    private async Task<string?> GetServerComputerNameAsync(SqlConnection conn, CancellationToken ct)
    {
        try
        {
            await using var cmd = new SqlCommand(
                "SELECT COALESCE(CONVERT(nvarchar(128), SERVERPROPERTY('ComputerNamePhysicalNetBIOS')), " +
                "CONVERT(nvarchar(128), SERVERPROPERTY('MachineName')));", conn)
            { CommandTimeout = 15 };
            // A blank or non-string name returns null, which makes PlanReplaceAsync choose InPlace
            // for local paths.
            return await cmd.ExecuteScalarAsync(ct) is string s && !string.IsNullOrWhiteSpace(s)
                ? s.Trim()
                : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not identify the SQL Server computer before backup.");
            return null;
        }
    }

    /// <summary>
    /// Example: a]b becomes [a]]b]. Doubling the closing bracket keeps the name inside one quoted
    /// identifier.
    /// </summary>
    private static string EscapeIdentifier(string name) =>
        "[" + name.Replace("]", "]]") + "]";

    private static readonly Regex PercentRegex =
        new(@"(\d+)\s*percent\s+processed", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}

public record BackupVerificationResult(
    bool Success,
    int? BackupSetPosition,
    TimeSpan Duration,
    string? ErrorMessage = null);
