/*
 * Copies backup tasks and their run history from the old master.dbo.ScheduleTime and
 * master.dbo.ScheduleLog tables into the scheduler's EF Core database. ScanAsync reads both old
 * tables and the migration map to preview counts and warnings without writing. MigrateAsync reads
 * the same data, converts each new task through BuildSchedule, saves it, and records the old code
 * to new id pair in MigrationMap before it imports history linked through that map. Reruns skip
 * task codes already in the map, and they count existing legacy history rows per key so only the
 * surplus is added. Codes are compared case-insensitively after trimming.
 */
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Migration;

public class MigrationService
{
    /// <summary>
    /// Serves both the reads of what was imported before and every write; MigrateAsync saves
    /// through it many times, so earlier saves stay committed even if a later step fails.
    /// </summary>
    private readonly SchedulerDbContext _db;
    private readonly ILogger<MigrationService> _logger;

    /// <summary>
    /// Shared by ScanAsync and MigrateAsync so the preview and the real run give the same text; one
    /// copy is added per blank-code row, so three such rows give three identical warnings.
    /// </summary>
    private const string NoTaskCodeWarning = "Skipped one old task that has no task code.";

    public MigrationService(SchedulerDbContext db, ILogger<MigrationService> logger)
    {
        _db = db;
        _logger = logger;
    }

    // ------------------------------------------------------------------
    // Scan - read-only. Counts how many old tasks and history rows the
    // migration would bring in, and how many were already brought in.
    // This never writes anything.
    // ------------------------------------------------------------------
    public async Task<MigrationPreview> ScanAsync(
        string sourceConnectionString, CancellationToken ct = default)
    {
        // Each old-table read opens and closes its own connection, and the source is read in full
        // before any counting.
        var oldSchedules = await ReadOldSchedulesAsync(sourceConnectionString, ct);
        var oldLogs = await ReadOldLogsAsync(sourceConnectionString, ct);
        var alreadyMigratedSet = await ReadMigratedJobCodesAsync(ct);

        var warnings = new List<string>();
        var pending = 0;
        var alreadyMigrated = 0;
        // Tracks codes already counted as pending in this scan, so a code listed twice in the old
        // table adds to pending only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in oldSchedules)
        {
            // Clean has already turned empty or whitespace-only codes into null, so this catches
            // both.
            if (string.IsNullOrWhiteSpace(row.JobCode))
            {
                warnings.Add(NoTaskCodeWarning);
                continue;
            }

            // Count each task once, even if it somehow appears twice.
            if (alreadyMigratedSet.Contains(row.JobCode))
            {
                alreadyMigrated++;
                continue;
            }
            // HashSet.Add returns false for a repeat, which drops the duplicate without a warning.
            if (!seen.Add(row.JobCode))
                continue;

            pending++;
            // Warnings are only gathered for tasks that would actually be imported, not for those
            // already migrated.
            CheckWarnings(row, warnings);
        }

        // In the preview a history row is orphaned when its code matches no row in the old task
        // table at all, whether or not that task was migrated; rows with no code are not counted.
        var orphanLogs = oldLogs.Count(l =>
            !string.IsNullOrEmpty(l.JobCode) &&
            oldSchedules.All(s => !string.Equals(s.JobCode, l.JobCode, StringComparison.OrdinalIgnoreCase)));

        return new MigrationPreview(
            oldSchedules.Count,
            oldLogs.Count,
            alreadyMigrated,
            pending,
            orphanLogs,
            warnings);
    }

    // ------------------------------------------------------------------
    // Migrate
    // ------------------------------------------------------------------
    public async Task<MigrationReport> MigrateAsync(
        string sourceConnectionString,
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        int? sqlConnectionId = null)
    {
        // The counters sit outside the try so the cancel and error paths can report how far the
        // run got.
        var stopwatch = Stopwatch.StartNew();
        var warnings = new List<string>();
        int schedulesMigrated = 0, schedulesSkipped = 0;
        int logsMigrated = 0, logsSkipped = 0, orphanLogs = 0;

        try
        {
            progress?.Report("Reading the old task list...");
            var oldSchedules = await ReadOldSchedulesAsync(sourceConnectionString, ct);

            progress?.Report("Reading the old history...");
            var oldLogs = await ReadOldLogsAsync(sourceConnectionString, ct);

            progress?.Report("Checking which tasks were imported before...");
            // Keys are trimmed so they match the trimmed codes from Clean; if the map holds one
            // code twice, TryAdd keeps the first entry.
            var existingMap = new Dictionary<string, MigrationMap>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in await _db.MigrationMap.AsNoTracking().ToListAsync(ct))
                existingMap.TryAdd(m.OldJobCode.Trim(), m);

            // ---------- 1. Schedules ----------
            for (int i = 0; i < oldSchedules.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var row = oldSchedules[i];

                if (string.IsNullOrWhiteSpace(row.JobCode))
                {
                    warnings.Add(NoTaskCodeWarning);
                    schedulesSkipped++;
                    continue;
                }

                // A code already in the map is skipped, so a rerun never creates a second schedule
                // for the same old task.
                if (existingMap.ContainsKey(row.JobCode))
                {
                    schedulesSkipped++;
                    continue;
                }

                progress?.Report($"Importing task {i + 1} of {oldSchedules.Count} ({row.JobCode})...");

                // BuildSchedule has no database access, so the optional connection id is set here
                // afterwards.
                var (schedule, rowWarnings) = BuildSchedule(row);
                schedule.SqlConnectionId = sqlConnectionId;
                warnings.AddRange(rowWarnings);

                _db.Schedules.Add(schedule);
                await _db.SaveChangesAsync(ct);   // save so schedule.JobId is real

                // The map row needs the generated JobId from the previous save, so this order of
                // the two saves matters.
                _db.MigrationMap.Add(new MigrationMap
                {
                    OldJobCode = row.JobCode,
                    NewJobId = schedule.JobId,
                    OldDatabaseName = row.DBName,
                    Notes = rowWarnings.Count > 0 ? string.Join(" | ", rowWarnings) : null
                });
                await _db.SaveChangesAsync(ct);

                // Adding the code here makes a later duplicate of the same code in the old list
                // hit the skip above, and lets the history loop below resolve its new JobId; only
                // NewJobId is read from this entry.
                existingMap[row.JobCode] = new MigrationMap { OldJobCode = row.JobCode, NewJobId = schedule.JobId };
                schedulesMigrated++;
            }

            // ---------- 2. History ----------
            progress?.Report("Importing the history...");

            // Count the legacy rows that are already in SmartScheduler_DB for
            // each (task code, database, run time), so running this again does
            // not copy them a second time.
            var existingLogCounts = await ReadExistingLegacyLogCountsAsync(ct);

            for (int i = 0; i < oldLogs.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var oldLog = oldLogs[i];

                int? newJobId = null;
                // Unlike the preview, a history row is orphaned here when its code is blank or did
                // not end up in the map, for example because its task row had no code; it is still
                // imported with a null JobId.
                if (!string.IsNullOrEmpty(oldLog.JobCode) && existingMap.TryGetValue(oldLog.JobCode, out var map))
                    newJobId = map.NewJobId;
                else
                    orphanLogs++;

                // A history row that exists more than once in the old table
                // (two tasks backing up the same database) is still a real,
                // separate run, so it is copied once for each one that exists.
                if (ConsumeExistingLog(existingLogCounts, LegacyLogKey.From(oldLog)))
                {
                    // A skipped row uses up one existing copy. With 3 identical old rows and 1
                    // already stored, the first is skipped and the other two are added, and a
                    // later rerun skips all 3.
                    logsSkipped++;
                    continue;
                }

                // StartedAt uses the same DateTime.MinValue fallback as LegacyLogKey.From, so rows
                // with no run date match their stored copies on a rerun. Every legacy row is
                // marked Success.
                _db.ExecutionLogs.Add(new ExecutionLog
                {
                    JobId = newJobId,
                    LegacyJobCode = oldLog.JobCode,
                    DatabaseName = oldLog.DBName,
                    StartedAt = oldLog.LastRunDate ?? DateTime.MinValue,
                    Status = ExecutionStatus.Success,
                    IsLegacy = true
                });
                logsMigrated++;

                // Saves in batches of 200 added rows; with 450 new rows the saves happen at 200
                // and 400, and the final save below writes the last 50.
                if (logsMigrated % 200 == 0)
                    await _db.SaveChangesAsync(ct);
            }
            // Writes whatever is left from the last partial batch, and is also the only save when
            // fewer than 200 rows were added.
            await _db.SaveChangesAsync(ct);

            stopwatch.Stop();
            return new MigrationReport(true, schedulesMigrated, schedulesSkipped,
                logsMigrated, logsSkipped, orphanLogs, stopwatch.Elapsed, warnings, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a failed run, not rethrown; schedules and history
            // batches already saved stay in the database.
            stopwatch.Stop();
            return new MigrationReport(false, schedulesMigrated, schedulesSkipped,
                logsMigrated, logsSkipped, orphanLogs, stopwatch.Elapsed, warnings, "Cancelled by user.");
        }
        catch (Exception ex)
        {
            // Any other error is logged and turned into a failed report carrying the exception
            // message instead of being thrown to the caller.
            _logger.LogError(ex, "Migration failed.");
            stopwatch.Stop();
            return new MigrationReport(false, schedulesMigrated, schedulesSkipped,
                logsMigrated, logsSkipped, orphanLogs, stopwatch.Elapsed, warnings, ex.Message);
        }
    }

    /// <summary>Task codes that have already been brought over - the whole
    /// task list, not just the first few hundred.</summary>
    private async Task<HashSet<string>> ReadMigratedJobCodesAsync(CancellationToken ct) =>
        new(
            (await _db.MigrationMap.AsNoTracking().Select(m => m.OldJobCode).ToListAsync(ct))
                .Select(c => c.Trim()),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts the legacy history rows that are already in SmartScheduler_DB,
    /// grouped by (task code, database, run time). Counting the actual rows
    /// rather than relying on a "this was imported" flag is what stops running
    /// the migration a second time from doubling every backup in the history.
    /// </summary>
    private async Task<Dictionary<LegacyLogKey, int>> ReadExistingLegacyLogCountsAsync(CancellationToken ct)
    {
        // Only the three key columns of legacy rows are loaded, and they are grouped in memory,
        // not by the database.
        var existing = await _db.ExecutionLogs
            .AsNoTracking()
            .Where(log => log.IsLegacy)
            .Select(log => new { log.LegacyJobCode, log.DatabaseName, log.StartedAt })
            .ToListAsync(ct);

        var counts = new Dictionary<LegacyLogKey, int>();
        foreach (var log in existing)
        {
            var key = LegacyLogKey.Of(log.LegacyJobCode, log.DatabaseName, log.StartedAt);
            // When the key is missing, TryGetValue leaves n at 0, so the first sighting stores 1.
            counts.TryGetValue(key, out var n);
            counts[key] = n + 1;
        }
        return counts;
    }

    /// <summary>Takes one copy of <paramref name="key"/> out of the leftover
    /// counts. Returns false when there is nothing left, i.e. this history row
    /// really is new and the caller should add it.</summary>
    private static bool ConsumeExistingLog(Dictionary<LegacyLogKey, int> counts, LegacyLogKey key)
    {
        // A missing key or a count already used up means the incoming row is new.
        if (!counts.TryGetValue(key, out var left) || left == 0)
            return false;

        counts[key] = left - 1;
        return true;
    }

    // ------------------------------------------------------------------
    // Reading the old database
    //
    // One query, every needed column, explicit names - no SELECT *, so a new
    // column on the old side cannot silently change the result.
    // ------------------------------------------------------------------
    private static async Task<List<OldScheduleTimeRow>> ReadOldSchedulesAsync(
        string connectionString, CancellationToken ct)
    {
        var rows = new List<OldScheduleTimeRow>();
        // Disposed when the method returns, after the reader and command, because of the await
        // using declarations.
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);

        // CommandTimeout is in seconds.
        await using var cmd = new SqlCommand(@"
SELECT JobCode, JobFunction, Mon, Tue, Wed, Thu, Fri, Sat, Sun,
       IsDaily, IsEveryHour, FixTime, EveryHour, DBName, JobDesc,
       LastRunDate, ZipDB, SevenzipDB, BackupFileName, DelBackupFile,
       SplitBackupFile, BackupinSameFile, Backuptimestamp
FROM master.dbo.ScheduleTime;", connection)
        {
            CommandTimeout = 60
        };

        // Rows are read one at a time into memory; the whole table is returned as a list.
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Text columns used as keys or names go through Clean, while the Y/N and time columns
            // stay raw and are trimmed later by IsY, ParseHHmm and TryParseDecimal. A database
            // NULL comes back as DBNull, which the as casts turn into null.
            rows.Add(new OldScheduleTimeRow
            {
                JobCode = Clean(reader["JobCode"] as string),
                JobFunction = Clean(reader["JobFunction"] as string),
                Mon = reader["Mon"] as string,
                Tue = reader["Tue"] as string,
                Wed = reader["Wed"] as string,
                Thu = reader["Thu"] as string,
                Fri = reader["Fri"] as string,
                Sat = reader["Sat"] as string,
                Sun = reader["Sun"] as string,
                IsDaily = reader["IsDaily"] as string,
                IsEveryHour = reader["IsEveryHour"] as string,
                FixTime = reader["FixTime"] as string,
                EveryHour = reader["EveryHour"] as string,
                DBName = Clean(reader["DBName"] as string),
                JobDesc = Clean(reader["JobDesc"] as string),
                LastRunDate = reader["LastRunDate"] as DateTime?,
                ZipDB = reader["ZipDB"] as string,
                SevenzipDB = reader["SevenzipDB"] as string,
                BackupFileName = Clean(reader["BackupFileName"] as string),
                DelBackupFile = reader["DelBackupFile"] as string,
                SplitBackupFile = reader["SplitBackupFile"] as string,
                BackupinSameFile = reader["BackupinSameFile"] as string,
                Backuptimestamp = reader["Backuptimestamp"] as string
            });
        }
        return rows;
    }

    /// <summary>
    /// Reads only the three columns needed to link a history row to its task and to build its key.
    /// </summary>
    private static async Task<List<OldScheduleLogRow>> ReadOldLogsAsync(
        string connectionString, CancellationToken ct)
    {
        var rows = new List<OldScheduleLogRow>();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);

        await using var cmd = new SqlCommand(
            "SELECT DBName, JobCode, LastRunDate FROM master.dbo.ScheduleLog;", connection)
        {
            CommandTimeout = 60
        };

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            rows.Add(new OldScheduleLogRow
            {
                DBName = Clean(reader["DBName"] as string),
                JobCode = Clean(reader["JobCode"] as string),
                LastRunDate = reader["LastRunDate"] as DateTime?
            });
        }
        return rows;
    }

    /// <summary>
    /// Gives null for null, empty or whitespace-only text, and otherwise the trimmed text, so '  '
    /// and null are treated alike everywhere.
    /// </summary>
    internal static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// True only for 'Y' or 'y' with optional surrounding spaces; null, 'N', 'Yes' and '1' are all
    /// false.
    /// </summary>
    private static bool IsY(string? s) =>
        string.Equals(s?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------
    // The conversion itself
    // ------------------------------------------------------------------
    private static (Schedule, List<string>) BuildSchedule(OldScheduleTimeRow row)
    {
        var warnings = new List<string>();

        // A task counts as a backup only when its command parses as one; anything else, including
        // a null command, becomes custom SQL.
        var parsedBackup = JobFunctionParser.TryParseBackup(row.JobFunction);
        var kind = parsedBackup is not null ? JobKind.BackupDatabase : JobKind.CustomSql;
        if (parsedBackup is null)
            warnings.Add(NotABackupWarning(row));

        // Days.
        var dayMap = new (string? v, DaysOfWeekFlags f)[]
        {
            (row.Mon, DaysOfWeekFlags.Mon), (row.Tue, DaysOfWeekFlags.Tue), (row.Wed, DaysOfWeekFlags.Wed),
            (row.Thu, DaysOfWeekFlags.Thu), (row.Fri, DaysOfWeekFlags.Fri), (row.Sat, DaysOfWeekFlags.Sat),
            (row.Sun, DaysOfWeekFlags.Sun)
        };
        // Builds a flag set from the seven Y/N columns, for example Mon and Fri ticked gives Mon |
        // Fri.
        var days = DaysOfWeekFlags.None;
        foreach (var (v, f) in dayMap)
            if (IsY(v)) days |= f;

        var isDaily = IsY(row.IsDaily);
        // A daily task needs no ticked days, so the warning is only for tasks that are neither
        // daily nor have any day set.
        if (!isDaily && days == DaysOfWeekFlags.None)
            warnings.Add(NoDaysWarning(row.JobCode));

        // Run time.
        var scheduleType = IsY(row.IsEveryHour) ? ScheduleType.EveryNHours : ScheduleType.FixedTime;
        TimeOnly? fixedTime = null;
        decimal? intervalHours = null;

        // Fixed-time tasks with an unreadable time are still imported, at 02:00, with a warning.
        if (scheduleType == ScheduleType.FixedTime)
        {
            fixedTime = ParseHHmm(row.FixTime);
            if (fixedTime is null)
            {
                warnings.Add(BadRunTimeWarning(row.JobCode, row.FixTime));
                fixedTime = new TimeOnly(2, 0);
            }
        }
        else
        {
            // A missing, unparseable, zero or negative interval turns the task into a fixed 02:00
            // run; IntervalHours is still stored as 24.
            intervalHours = TryParseDecimal(row.EveryHour);
            if (intervalHours is null or <= 0)
            {
                warnings.Add(BadHoursWarning(row.JobCode, row.EveryHour));
                intervalHours = 24;
                scheduleType = ScheduleType.FixedTime;
                fixedTime = new TimeOnly(2, 0);
            }
        }

        // Compression - old "both ticked" meant zip once, so pick one.
        var compression = CompressionType.None;
        // When both options are Y, 7-Zip wins and ZIP is ignored.
        if (IsY(row.SevenzipDB)) compression = CompressionType.SevenZip;
        else if (IsY(row.ZipDB)) compression = CompressionType.BandiZip;

        if (IsY(row.SevenzipDB) && IsY(row.ZipDB))
            warnings.Add($"Task {row.JobCode}: both ZIP options were ticked in the old program. The backup will be zipped once.");

        // The old DBName column is preferred, and the database parsed from the backup command is
        // used only when that column is blank.
        var databaseName = row.DBName ?? parsedBackup?.DatabaseName;

        // IsEnabled is false for custom SQL tasks. DailyCopyDays copies the day flags only for
        // daily tasks with split backups, and LastRunAt keeps the old last-run time so the next
        // run follows from it.
        var schedule = new Schedule
        {
            LegacyJobCode = row.JobCode,
            Name = $"Migrated: {databaseName ?? "unknown"} ({row.JobCode})",
            Description = row.JobDesc,
            IsEnabled = kind != JobKind.CustomSql,   // custom SQL is imported switched OFF
            JobKind = kind,
            DatabaseName = databaseName,
            CustomSql = kind == JobKind.CustomSql ? row.JobFunction : null,
            LegacyJobFunction = row.JobFunction,
            BackupPath = parsedBackup?.BackupPath,
            BackupFileBaseName = parsedBackup?.BackupFileBaseName ?? row.BackupFileName,
            AppendTimestamp = IsY(row.Backuptimestamp),
            AppendMode = IsY(row.BackupinSameFile),
            OrganizeByDay = IsY(row.SplitBackupFile),
            CompressionType = compression,
            DeleteBakAfterZip = IsY(row.DelBackupFile),
            UseCompression = true,
            ScheduleType = scheduleType,
            DaysOfWeek = days,
            IsDaily = isDaily,
            DailyCopyDays = isDaily && IsY(row.SplitBackupFile) ? days : DaysOfWeekFlags.None,
            DateInUploadName = true,
            FixedTime = fixedTime,
            IntervalHours = intervalHours,
            LastRunAt = row.LastRunDate,   // DO NOT recalculate from today - keep the cursor
            CreatedAt = MalaysiaTime.Now,
            CreatedBy = "migration-tool"
        };

        return (schedule, warnings);
    }

    /// <summary>
    /// Repeats the checks BuildSchedule makes, without building anything, so the preview shows the
    /// same warnings the migration would give.
    /// </summary>
    private static void CheckWarnings(OldScheduleTimeRow row, List<string> warnings)
    {
        if (JobFunctionParser.TryParseBackup(row.JobFunction) is null)
            warnings.Add(NotABackupWarning(row));
        if (!(IsY(row.Mon) || IsY(row.Tue) || IsY(row.Wed) || IsY(row.Thu) ||
              IsY(row.Fri) || IsY(row.Sat) || IsY(row.Sun) || IsY(row.IsDaily)))
            warnings.Add(NoDaysWarning(row.JobCode));
        if (IsY(row.IsEveryHour))
        {
            var hours = TryParseDecimal(row.EveryHour);
            if (hours is null or <= 0)
                warnings.Add(BadHoursWarning(row.JobCode, row.EveryHour));
        }
        else if (ParseHHmm(row.FixTime) is null)
        {
            warnings.Add(BadRunTimeWarning(row.JobCode, row.FixTime));
        }
    }

    /// <summary>
    /// Picks one of two texts: a command that is not a backup, or no command at all.
    /// </summary>
    private static string NotABackupWarning(OldScheduleTimeRow row) =>
        row.JobFunction is not null
            ? $"Task {row.JobCode}: this is not a normal database backup (it runs its own SQL command). SmartScheduler cannot run SQL commands like this, so it is imported switched off."
            : $"Task {row.JobCode}: the old task has no backup command, so it is imported switched off.";

    private static string NoDaysWarning(string? jobCode) =>
        $"Task {jobCode}: no days are ticked, so it will not run. Tick its days after the import.";

    private static string BadHoursWarning(string? jobCode, string? everyHour) =>
        $"Task {jobCode}: the number of hours '{everyHour}' could not be read. It will run once a day at 02:00 instead.";

    private static string BadRunTimeWarning(string? jobCode, string? fixTime) =>
        $"Task {jobCode}: the run time '{fixTime}' could not be read. It is set to 02:00.";

    /// <summary>Parses the old 'HHmm' run time. Short values such as '930' are padded with leading zeros.</summary>
    private static TimeOnly? ParseHHmm(string? s)
    {
        // Blank input gives null, which the callers turn into the 02:00 fallback.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Padding makes '930' become '0930', read as 09:30; only the first four characters are
        // read, so '12345' gives 12:34.
        s = s.Trim().PadLeft(4, '0');
        if (s.Length < 4) return null;
        if (!int.TryParse(s.AsSpan(0, 2), out var h) ||
            !int.TryParse(s.AsSpan(2, Math.Min(2, s.Length - 2)), out var m))
            return null;
        // Values such as '2400' or '1260' parse as numbers but are rejected here, and a value such
        // as '9:30' fails the number parse above.
        if (h is < 0 or > 23 || m is < 0 or > 59) return null;
        return new TimeOnly(h, m);
    }

    private static decimal? TryParseDecimal(string? s)
    {
        // Uses the invariant culture so '1.5' is read as one and a half on any machine;
        // NumberStyles.Any also accepts signs, separators and currency symbols.
        if (string.IsNullOrWhiteSpace(s)) return null;
        return decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>Identifies one legacy history run by task code, database and run time.</summary>
    private readonly record struct LegacyLogKey(string? JobCode, string? DatabaseName, DateTime StartedAt)
    {
        /// <summary>
        /// Both text parts go through Clean, so a stored key built from entity fields equals one
        /// built from a freshly read old row with the same values.
        /// </summary>
        public static LegacyLogKey Of(string? jobCode, string? databaseName, DateTime startedAt) =>
            new(Clean(jobCode), Clean(databaseName), startedAt);

        public static LegacyLogKey From(OldScheduleLogRow row) =>
            Of(row.JobCode, row.DBName, row.LastRunDate ?? DateTime.MinValue);
    }
}
