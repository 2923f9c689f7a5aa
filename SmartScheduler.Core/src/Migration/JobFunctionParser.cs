using System.Text.RegularExpressions;

namespace SmartScheduler.Core.Migration;

/// <summary>
/// Parses a legacy master.dbo.ScheduleTime.JobFunction into a structured backup recipe.
///
/// Legacy offline job functions are straightforward BACKUP DATABASE statements:
/// BACKUP DATABASE [db] TO DISK = N'path' [WITH FORMAT, NAME = N'...', ...].
/// We extract the database (bracket-quoted or bare), the destination folder (DISK=N'...'), the
/// backup file base name (path leaf minus extension) and whether the WITH clause lacks INIT/FORMAT.
/// Anything we can't confidently parse returns null so the caller falls back.
/// </summary>
public static class JobFunctionParser
{
    // BACKUP DATABASE [name] | name  TO DISK = N'path' WITH ... (WITH clause optional)
    // Database name may contain escaped `]]`; the path is a T-SQL string literal (single-quoted, `''`
    // escapes a quote).
    private const string BackupOption = @"[A-Za-z_]+(?:\s*=\s*(?:\d+|[A-Za-z_]+|N?'(?:[^']|'')*'))?";

    /// <summary>
    /// The pattern is anchored at both ends, so the text must be exactly one BACKUP DATABASE
    /// statement, optionally followed by ";" and GO. Any other text, or an option outside the
    /// allowed shape, makes the parse return null.
    /// </summary>
    private static readonly Regex BackupRegex = new(
        @"^\s*BACKUP\s+DATABASE\s+" +
        // Bracketed names may contain doubled brackets (`]]` = escaped `]`); match either form.
        @"(?:\[(?<db>(?:[^\]]|\]\])+)\]|\[?(?<db>[^\]\s]+)\]?)" +
        @"\s+TO\s+DISK\s*=\s*" +
        @"N?(?:''(?<path>[^']+)''|'(?<path>(?:[^']|'')+)')" +      // legacy '' escapes a quote inside a literal
        @"(?:\s+WITH\s+(?<with>" +
        BackupOption + @"(?:\s*,\s*" + BackupOption + @")*" +
        @"))?" +
        @"(?:\s*;)?(?:\s*\bGO)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Parse the BACKUP statement; returns null when it doesn't match the known shape.</summary>
    public static ParsedBackup? TryParseBackup(string? jobFunction)
    {
        if (string.IsNullOrWhiteSpace(jobFunction)) return null;

        var m = BackupRegex.Match(jobFunction);
        if (!m.Success) return null;

        // This undoes bracket escaping, so a captured name of a]]b becomes a]b.
        var dbName = m.Groups["db"].Value.Replace("]]", "]");
        // This undoes T-SQL quote escaping, so O''Neil becomes O'Neil.
        var fullPath = m.Groups["path"].Value.Replace("''", "'").Trim();
        // With no WITH clause the string is empty, and the statement therefore counts as append
        // mode.
        var withClause = m.Groups["with"].Success ? m.Groups["with"].Value : "";

        string dir, baseName;
        try
        {
            // GetDirectoryName returns null for a root path; that case becomes "".
            dir = Path.GetDirectoryName(fullPath) ?? "";
            baseName = Path.GetFileNameWithoutExtension(fullPath).Trim();          // strip .bak / .trn / .dif
            // A path ending in a separator has no file name, so the database name is used as the
            // base name.
            if (string.IsNullOrEmpty(baseName)) baseName = dbName;
        }
        catch
        {
            dir = "";
            baseName = dbName;
        }

        // Neither INIT nor FORMAT in the WITH clause looks like append mode. String literals, such
        // as NAME = N'...', are left out of the search.
        var appendMode = !Regex.IsMatch(Regex.Replace(withClause, "N?'(?:[^']|'')*'", "''"),
            @"\b(INIT|FORMAT)\b", RegexOptions.IgnoreCase);

        // Under Windows path rules, BACKUP DATABASE [Sales] TO DISK = N'D:\Bak\Sales_full.bak'
        // WITH INIT yields ("Sales", "D:\Bak", "Sales_full", false).
        return new ParsedBackup(dbName, dir, baseName, appendMode);
    }

    public record ParsedBackup(string DatabaseName, string BackupPath, string BackupFileBaseName,
        bool LooksLikeAppendMode);
}
