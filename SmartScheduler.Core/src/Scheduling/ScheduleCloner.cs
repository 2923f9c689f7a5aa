namespace SmartScheduler.Core.Scheduling;

using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Data.Enums;

/// <summary>
/// Builds a copy of a database backup schedule for another database. Pure — no database work here;
/// the caller supplies the names already in use and decides whether the backup folder should follow
/// the new database name.
/// </summary>
public static class ScheduleCloner
{
    /// <summary>Longest name a copied schedule gets, the " (n)" uniquifier included.</summary>
    public const int MaxNameLength = 255;

    /// <summary>
    /// Clone <paramref name="source"/> for <paramref name="targetDatabase"/>. Returns an unsaved
    /// entity; the caller adds and persists it.
    /// </summary>
    /// <param name="replaceDatabaseNameInFolder">
    /// Also swap the source database's name for the target's in the backup folder. This only has an
    /// effect when the folder mentions the database (see <see cref="FolderMentionsDatabase"/>).
    /// </param>
    public static Schedule CloneForDatabase(Schedule source, string targetDatabase, string createdBy,
        DateTime nowUtc, bool replaceDatabaseNameInFolder, IReadOnlyCollection<string> existingNames)
    {
        // Only backup schedules can be copied. Any other job kind throws before anything is built,
        // and so does a blank target.
        if (source.JobKind != JobKind.BackupDatabase)
            throw new InvalidOperationException("Only database backup schedules can be copied to another database.");
        if (string.IsNullOrWhiteSpace(targetDatabase))
            throw new ArgumentException("Target database is required.", nameof(targetDatabase));

        // Every derived name, file name and folder below gets this trimmed target, so none of them
        // picks up stray spaces.
        var target = targetDatabase.Trim();
        var sourceDb = source.DatabaseName;
        var clone = new Schedule
        {
            Name = MakeUnique(DeriveName(source.Name, sourceDb, target), existingNames),
            Description = source.Description,
            IsEnabled = source.IsEnabled,
            JobKind = JobKind.BackupDatabase,
            DatabaseName = target,
            CustomSql = source.CustomSql,
            SqlConnectionId = source.SqlConnectionId, // overwritten by the caller once it picks the connection
            BackupPath = DeriveBackupPath(source.BackupPath, sourceDb, target, replaceDatabaseNameInFolder),
            BackupFileBaseName = DeriveBackupFileBaseName(source.BackupFileBaseName, sourceDb, target),
            AppendTimestamp = source.AppendTimestamp,
            AppendMode = source.AppendMode,
            OrganizeByDay = source.OrganizeByDay,
            CompressionType = source.CompressionType,
            DeleteBakAfterZip = source.DeleteBakAfterZip,
            UseCompression = source.UseCompression,
            VerifyBackupAfterCreation = source.VerifyBackupAfterCreation,
            SqlCompressionMode = source.SqlCompressionMode,
            ScheduleType = source.ScheduleType,
            DaysOfWeek = source.DaysOfWeek,
            IsDaily = source.IsDaily,
            DailyCopyDays = source.DailyCopyDays,
            FixedTime = source.FixedTime,
            IntervalHours = source.IntervalHours,
            UploadToSsp = source.UploadToSsp,
            SspCredentialId = source.SspCredentialId,
            // Left blank on purpose — pointing both schedules at one SSP folder is the overwrite this guards.
            SspFolderPath = null,
            DeleteLocalAfterUpload = source.DeleteLocalAfterUpload,
            OverwriteWeekly = source.OverwriteWeekly,
            OverwriteRetentionDays = source.OverwriteRetentionDays,
            DateInUploadName = source.DateInUploadName,
            // Never carry these over — they belong to the source schedule only.
            LegacyJobCode = null,
            LegacyJobFunction = null,
            LastRunAt = null,
            LastStatus = null,
            LastErrorMessage = null,
            CreatedAt = nowUtc,
            CreatedBy = createdBy,
        };
        return clone;
    }

    /// <summary>"Prod (OldDb)" → "Prod (NewDb)"; no mention of the old name → just suffix the new one.</summary>
    public static string DeriveName(string? sourceName, string? sourceDb, string targetDb)
    {
        // A blank source name yields the target database name alone. Matching ignores case and
        // replaces every occurrence. With source "OldDb" and target "NewDb", "Nightly OLDDB" gives
        // "Nightly NewDb" and "Nightly" gives "Nightly - NewDb".
        var name = (sourceName ?? "").Trim();
        if (name.Length == 0) return Truncate(targetDb, MaxNameLength);
        if (Mentions(name, sourceDb)) return Truncate(ReplaceIgnoreCase(name, sourceDb, targetDb), MaxNameLength);
        return Truncate($"{name} - {targetDb}", MaxNameLength);
    }

    /// <summary>
    /// The backup file base name: if it's just the database name swap it outright, otherwise replace a
    /// mention of the source database or append the target so the file stays distinguishable.
    /// Blank means "the database name", which is already distinct per database.
    /// </summary>
    public static string DeriveBackupFileBaseName(string? sourceBaseName, string? sourceDb, string targetDb)
    {
        var baseName = (sourceBaseName ?? "").Trim();
        if (baseName.Length == 0 || (!string.IsNullOrWhiteSpace(sourceDb)
                                     && baseName.Equals(sourceDb.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Truncate(targetDb, MaxNameLength);
        if (Mentions(baseName, sourceDb)) return Truncate(ReplaceIgnoreCase(baseName, sourceDb, targetDb), MaxNameLength);
        // No mention of the source database, so the target is appended: "Sales_bak" with target
        // "NewDb" gives "Sales_bak_NewDb".
        return Truncate($"{baseName}_{targetDb}", MaxNameLength);
    }

    /// <summary>
    /// The drive/share root is never touched, only the portion under it — so the swap can't change the
    /// drive or share the folder lives on. A null/empty source path is returned as-is.
    /// </summary>
    public static string? DeriveBackupPath(string? sourcePath, string? sourceDb, string targetDb,
        bool replaceDatabaseName)
    {
        if (!replaceDatabaseName || !FolderMentionsDatabase(sourcePath, sourceDb)) return sourcePath;
        // sourceDb is non-blank here, because FolderMentionsDatabase returned true. For example,
        // "D:\Backups\OldDb" splits into root "D:\" and "Backups\OldDb", giving
        // "D:\Backups\NewDb".
        var root = SafeRoot(sourcePath!);
        return root + ReplaceIgnoreCase(sourcePath![root.Length..], sourceDb!, targetDb);
    }

    /// <summary>True when the folder, below its drive/share root, contains the database name.</summary>
    public static bool FolderMentionsDatabase(string? path, string? sourceDb)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(sourceDb)) return false;
        var root = SafeRoot(path);
        // The root is left out of the search, so a drive or share named after the database doesn't
        // count as a mention.
        return path[root.Length..].Contains(sourceDb.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Append a counter until the name differs from every existing one.</summary>
    public static string MakeUnique(string name, IReadOnlyCollection<string> existingNames)
    {
        // Taken names are compared ignoring case, so "Prod" and "PROD" count as the same name.
        var taken = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;

        // Counting starts at (2) and ends after (999). The base is cut so that name plus suffix
        // stays within MaxNameLength. A 255-character name keeps its first 251 characters before "
        // (2)".
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Truncate(name, MaxNameLength - $" ({i})".Length) + $" ({i})";
            if (!taken.Contains(candidate)) return candidate;
        }
        // When every candidate up to (999) is taken, the original name is returned even though it
        // is already in use.
        return name; // pathological
    }

    /// <summary>
    /// A null or blank token never counts as a mention. The token is trimmed; the text is not.
    /// </summary>
    static bool Mentions(string text, string? token) =>
        !string.IsNullOrWhiteSpace(token) && text.Contains(token.Trim(), StringComparison.OrdinalIgnoreCase);

    static string ReplaceIgnoreCase(string text, string oldValue, string newValue) =>
        text.Replace(oldValue.Trim(), newValue, StringComparison.OrdinalIgnoreCase);

    static string SafeRoot(string path)
    {
        // If GetPathRoot throws, the root is empty, so the whole path is treated as lying below
        // the root.
        try { return Path.GetPathRoot(path) ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// After a cut, trailing spaces are dropped, so the result may be shorter than max. Values
    /// already within max come back untouched, spaces included.
    /// </summary>
    static string Truncate(string value, int max) => value.Length > max ? value[..max].TrimEnd() : value;
}
