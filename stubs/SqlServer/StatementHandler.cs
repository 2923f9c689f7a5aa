// Stand-in for Microsoft SQL Server used by tests and manual runs: answers the statements the program
// sends (SERVERPROPERTY queries, the database list, BACKUP DATABASE, RESTORE HEADERONLY/VERIFYONLY, the
// msdb history update, the old version's tables). Statements are recognised by pattern; anything else is
// refused with an error. It is not a database engine.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

internal sealed class Session(string loginDatabase)
{
    public string LoginDatabase { get; } = loginDatabase;
    public string Database { get; set; } = loginDatabase;
}

internal sealed class StatementResult
{
    public List<ServerMessage> Messages { get; } = new();
    public IReadOnlyList<Column>? Columns { get; set; }
    public List<object?[]> Rows { get; } = new();
    /// <summary>Rows selected or affected; null leaves DONE without a count.</summary>
    public long? RowCount { get; set; }
    public ushort CurCmd { get; set; }
    public bool Failed => Messages.Any(m => m.Class >= 11);

    public static StatementResult Error(params ServerMessage[] messages)
    {
        var r = new StatementResult();
        r.Messages.AddRange(messages);
        return r;
    }

    public static StatementResult Rowset(IReadOnlyList<Column> columns, IEnumerable<object?[]> rows)
    {
        var r = new StatementResult { Columns = columns, CurCmd = 0xC1 };
        r.Rows.AddRange(rows);
        r.RowCount = r.Rows.Count;
        return r;
    }
}

internal sealed class StatementHandler(StandInOptions options)
{
    private static readonly string[] SystemDatabases = ["master", "tempdb", "model", "msdb"];
    private const string Value = @"(?:@\w+|N?'(?:[^']|'')*')";
    private const RegexOptions Rx = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    private static readonly Regex Select1 = Template("SELECT 1");
    private static readonly Regex VersionAndSysadmin =
        Template("SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS int), IS_SRVROLEMEMBER('sysadmin')");
    private static readonly Regex Version = Template("SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS int)");
    private static readonly Regex MachineName = Template(
        "SELECT COALESCE(CONVERT(nvarchar(128), SERVERPROPERTY('ComputerNamePhysicalNetBIOS')), " +
        "CONVERT(nvarchar(128), SERVERPROPERTY('MachineName')))");
    private static readonly Regex Edition = Template(
        "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('Edition')), CAST(SERVERPROPERTY('EngineEdition') AS int)");
    private static readonly Regex UserDatabases =
        Template("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name");
    private static readonly Regex TableCount = new(
        @"^SELECT\s+COUNT\s*\(\s*\*\s*\)\s+FROM\s+master\s*\.\s*sys\s*\.\s*tables\s+WHERE\s+name\s+IN\s*\((?<names>[^)]*)\)\s*;?$", Rx);
    private static readonly Regex SelectFrom = new(
        @"^SELECT\s+(?<cols>[\w\s,\[\]*]+?)\s+FROM\s+(?<obj>[\w\[\]]+(?:\s*\.\s*[\w\[\]]+){0,2})\s*;?$", Rx);
    private static readonly Regex Backup = new(
        $@"^BACKUP\s+DATABASE\s+(?<db>\[(?:[^\]]|\]\])+\]|\w+)\s+TO\s+DISK\s*=\s*(?<dev>{Value})\s*(?:WITH\s+(?<opts>.*?))?\s*;?$", Rx);
    private static readonly Regex Restore = new(
        $@"^RESTORE\s+(?<kind>HEADERONLY|VERIFYONLY)\s+FROM\s+DISK\s*=\s*(?<dev>{Value})\s*(?:WITH\s+(?<opts>.*?))?\s*;?$", Rx);
    private static readonly Regex MediaFamilyUpdate = new(
        $@"^UPDATE\s+msdb\s*\.\s*dbo\s*\.\s*backupmediafamily\s+SET\s+physical_device_name\s*=\s*(?<new>{Value})\s+WHERE\s+physical_device_name\s*=\s*(?<old>{Value})\s*;?$", Rx);
    private static readonly Regex Option = new(@"^(?<name>\w+)\s*(?:=\s*(?<value>.+)|\((?<args>.*)\))?$", Rx);

    /// <summary>msdb.dbo.backupmediafamily: the device of each backup written since start.</summary>
    private readonly List<string[]> _mediaFamily = new();
    private readonly object _lock = new();

    public IEnumerable<string> Databases =>
        SystemDatabases.Concat(options.Databases.Where(d => !SystemDatabases.Contains(d, StringComparer.OrdinalIgnoreCase)));

    public string? FindDatabase(string name) =>
        Databases.FirstOrDefault(d => d.Equals(name, StringComparison.OrdinalIgnoreCase));

    public StatementResult Execute(SqlRequest request, Session session)
    {
        var sql = request.Text.Trim();
        var p = request.Parameters;
        Match m;

        if (Select1.IsMatch(sql))
            return StatementResult.Rowset([new Column("", ColumnType.Int)], [[1]]);
        if (VersionAndSysadmin.IsMatch(sql))
            return StatementResult.Rowset([new Column("", ColumnType.Int), new Column("", ColumnType.Int)],
                [[options.MajorVersion, 1]]);
        if (Version.IsMatch(sql))
            return StatementResult.Rowset([new Column("", ColumnType.Int)], [[options.MajorVersion]]);
        if (MachineName.IsMatch(sql))
            return StatementResult.Rowset([new Column("", ColumnType.NVarChar)], [[options.MachineName]]);
        if (Edition.IsMatch(sql))
            return StatementResult.Rowset([new Column("", ColumnType.NVarChar), new Column("", ColumnType.Int)],
                [[options.Edition, options.EngineEdition]]);
        if (UserDatabases.IsMatch(sql))
            return StatementResult.Rowset([new Column("name", ColumnType.NVarChar)],
                Databases.Skip(SystemDatabases.Length).Order(StringComparer.OrdinalIgnoreCase).Select(d => new object?[] { d }));
        if ((m = TableCount.Match(sql)).Success)
        {
            // The count comes from the tables present in the data loaded from LegacyDataPath, not
            // from a real master.sys.tables.
            var tables = LegacyData.Load(options.LegacyDataPath);
            var count = Split(m.Groups["names"].Value).Select(n => Unquote(n, p)).Count(n => n is not null && tables.ContainsKey(n));
            return StatementResult.Rowset([new Column("", ColumnType.Int)], [[count]]);
        }
        // Only master.dbo tables held in the data loaded from LegacyDataPath can be read, and only
        // whole, with no WHERE clause. Any other object gives error 208 even where SQL Server
        // would find it.
        if ((m = SelectFrom.Match(sql)).Success)
            return SelectLegacy(m.Groups["obj"].Value, m.Groups["cols"].Value, session);
        if ((m = Backup.Match(sql)).Success)
            return BackupDatabase(Unbracket(m.Groups["db"].Value), Unquote(m.Groups["dev"].Value, p), m.Groups["opts"].Value, p);
        if ((m = Restore.Match(sql)).Success)
        {
            var path = Unquote(m.Groups["dev"].Value, p);
            return m.Groups["kind"].Value.Equals("HEADERONLY", StringComparison.OrdinalIgnoreCase)
                ? HeaderOnly(path)
                : VerifyOnly(path, m.Groups["opts"].Value, p);
        }
        if ((m = MediaFamilyUpdate.Match(sql)).Success)
        {
            var newName = Unquote(m.Groups["new"].Value, p);
            var oldName = Unquote(m.Groups["old"].Value, p);
            var updated = 0;
            lock (_lock)
            {
                foreach (var row in _mediaFamily.Where(r => string.Equals(r[0], oldName, StringComparison.OrdinalIgnoreCase)))
                {
                    row[0] = newName!;
                    updated++;
                }
            }
            return new StatementResult { RowCount = updated, CurCmd = 0xC5 };
        }
        return Unsupported(sql);
    }

    public static StatementResult Unsupported(string what)
    {
        var shown = what.Length > 200 ? what[..200] + "..." : what;
        return StatementResult.Error(new ServerMessage(50000, 16, $"The SQL Server stand-in does not support this statement: {shown}"));
    }

    private StatementResult SelectLegacy(string objectName, string columnList, Session session)
    {
        var parts = objectName.Split('.').Select(s => Unbracket(s.Trim())).ToArray();
        var database = parts.Length == 3 ? parts[0] : session.Database;
        var schema = parts.Length >= 2 ? parts[^2] : "dbo";
        LegacyTable? table = null;
        if (database.Equals("master", StringComparison.OrdinalIgnoreCase) && schema.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            LegacyData.Load(options.LegacyDataPath).TryGetValue(parts[^1], out table);
        if (table is null)
            return StatementResult.Error(new ServerMessage(208, 16, $"Invalid object name '{objectName}'."));

        var names = Split(columnList).Select(Unbracket).ToList();
        if (names is ["*"]) names = table.Columns.ToList();
        var unknown = names.FirstOrDefault(n => !table.Columns.Contains(n, StringComparer.OrdinalIgnoreCase));
        if (unknown is not null)
            return StatementResult.Error(new ServerMessage(207, 16, $"Invalid column name '{unknown}'."));

        var columns = names.Select(n => LegacyData.IsDateColumn(n)
            ? new Column(n, ColumnType.DateTime)
            : new Column(n, ColumnType.NVarChar, Math.Max(1, table.Rows.Max(r => (r[n] as string)?.Length) ?? 1))).ToList();
        return StatementResult.Rowset(columns, table.Rows.Select(r => names.Select(n => r[n]).ToArray()));
    }

    private StatementResult BackupDatabase(string database, string? device, string optionText, IReadOnlyDictionary<string, object?> p)
    {
        bool overwrite = false, compressed = false, checksum = false;
        int? stats = null;
        string? name = null;
        foreach (var text in Split(optionText))
        {
            var o = Option.Match(text);
            var option = o.Groups["name"].Value.ToUpperInvariant();
            switch (option)
            {
                case "INIT" or "FORMAT": overwrite = true; break;
                // These options are accepted and ignored. DESCRIPTION in particular is not stored
                // with the set, unlike SQL Server, which records it in the backup header.
                case "NOINIT" or "NOFORMAT" or "SKIP" or "NOSKIP" or "NO_COMPRESSION" or "NO_CHECKSUM" or "DESCRIPTION": break;
                case "CHECKSUM": checksum = true; break;
                case "STATS": stats = o.Groups["value"].Success ? int.Parse(o.Groups["value"].Value) : 10; break;
                case "NAME": name = Unquote(o.Groups["value"].Value.Trim(), p); break;
                case "COMPRESSION":
                    compressed = true;
                    var algorithm = Regex.Match(o.Groups["args"].Value, @"ALGORITHM\s*=\s*(\w+)", Rx).Groups[1].Value;
                    if (algorithm.Equals("ZSTD", StringComparison.OrdinalIgnoreCase) && options.MajorVersion < 17)
                        return Unsupported($"COMPRESSION (ALGORITHM = ZSTD) on major version {options.MajorVersion}");
                    break;
                default: return Unsupported($"BACKUP option {text}");
            }
        }

        var terminating = new ServerMessage(3013, 16, "BACKUP DATABASE is terminating abnormally.");
        var served = FindDatabase(database);
        if (served is null)
            return StatementResult.Error(new ServerMessage(911, 16,
                $"Database '{database}' does not exist. Make sure that the name is entered correctly."), terminating);
        if (served == "tempdb")
            return StatementResult.Error(new ServerMessage(3147, 16, "Backup and restore operations are not allowed on database tempdb."), terminating);
        if (compressed && options.EngineEdition == 4)
            return StatementResult.Error(new ServerMessage(1844, 16, $"BACKUP DATABASE WITH COMPRESSION is not supported on {options.Edition}."), terminating);

        var path = Resolve(device);
        BackupSet set;
        try
        {
            lock (_lock)
            {
                set = BackupFile.Append(path, overwrite, served, name, options.MachineName, compressed, checksum);
                _mediaFamily.Add([path]);
            }
        }
        catch (InvalidDataException)
        {
            return StatementResult.Error(IncorrectlyFormed(path), terminating);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return StatementResult.Error(CannotOpen(path, ex), terminating);
        }

        var result = new StatementResult();
        if (stats is > 0)
        {
            // All progress messages are produced after the backup has been written and arrive
            // together in one reply, whereas SQL Server sends them while the work proceeds.
            for (var percent = stats.Value; percent <= 100; percent += stats.Value)
                result.Messages.Add(new ServerMessage(3211, 0, $"{percent} percent processed."));
        }
        var pages = set.ContentLength / BackupFile.PageSize;
        result.Messages.Add(new ServerMessage(4035, 0, $"Processed {pages} pages for database '{served}', file '{served}' on file {set.Position}."));
        // The duration is fixed at 0.010 seconds and the rate is derived from it, rather than
        // measured as SQL Server does.
        result.Messages.Add(new ServerMessage(3014, 0,
            $"BACKUP DATABASE successfully processed {pages} pages in 0.010 seconds ({set.ContentLength / 1048576.0 / 0.01:0.000} MB/sec)."));
        return result;
    }

    /// <summary>The backup sets of a file, or the error SQL Server gives for a missing or foreign file.</summary>
    private StatementResult? ReadSets(string path, ServerMessage terminating, out List<BackupSet> sets)
    {
        sets = [];
        try
        {
            sets = BackupFile.ReadSets(path);
            return null;
        }
        catch (InvalidDataException)
        {
            return StatementResult.Error(IncorrectlyFormed(path), terminating);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return StatementResult.Error(CannotOpen(path, ex), terminating);
        }
    }

    private StatementResult HeaderOnly(string? device)
    {
        var path = Resolve(device);
        var terminating = new ServerMessage(3013, 16, "RESTORE HEADERONLY is terminating abnormally.");
        if (ReadSets(path, terminating, out var sets) is { } failed) return failed;

        Column[] columns =
        [
            new("BackupName", ColumnType.NVarChar), new("BackupType", ColumnType.SmallInt),
            new("Position", ColumnType.SmallInt), new("ServerName", ColumnType.NVarChar),
            new("DatabaseName", ColumnType.NVarChar), new("BackupStartDate", ColumnType.DateTime),
        ];
        // Only six header columns are returned and BackupType is always 1, whereas SQL Server's
        // RESTORE HEADERONLY returns many more columns.
        return StatementResult.Rowset(columns,
            sets.Select(s => new object?[] { s.Name, 1, s.Position, s.Server, s.Database, s.Started }));
    }

    private StatementResult VerifyOnly(string? device, string optionText, IReadOnlyDictionary<string, object?> p)
    {
        var file = 1;
        var checksum = false;
        foreach (var text in Split(optionText))
        {
            var o = Option.Match(text);
            // Only FILE, CHECKSUM and NO_CHECKSUM are accepted; other options that SQL Server
            // allows for VERIFYONLY are refused as unsupported.
            switch (o.Groups["name"].Value.ToUpperInvariant())
            {
                case "FILE": file = Convert.ToInt32(Unquote(o.Groups["value"].Value.Trim(), p)); break;
                case "CHECKSUM": checksum = true; break;
                case "NO_CHECKSUM": break;
                default: return Unsupported($"RESTORE VERIFYONLY option {text}");
            }
        }

        var path = Resolve(device);
        var terminating = new ServerMessage(3013, 16, "VERIFY DATABASE is terminating abnormally.");
        if (ReadSets(path, terminating, out var sets) is { } failed) return failed;

        var set = sets.FirstOrDefault(s => s.Position == file);
        if (set is null)
            return StatementResult.Error(new ServerMessage(4038, 16, $"Cannot find file ID {file} on device '{path}'."), terminating);
        if (checksum && !set.HasChecksum)
            return StatementResult.Error(new ServerMessage(3187, 16,
                "RESTORE WITH CHECKSUM cannot be specified because the backup set does not contain checksum information."), terminating);
        if (!set.Intact)
            return StatementResult.Error(new ServerMessage(3189, 16, "Damage to the backup set was detected."), terminating);

        var result = new StatementResult();
        result.Messages.Add(new ServerMessage(3262, 0, $"The backup set on file {file} is valid."));
        return result;
    }

    private string Resolve(string? device) =>
        string.IsNullOrEmpty(device) || Path.IsPathRooted(device) ? device ?? "" : Path.Combine(options.DefaultBackupFolder, device);

    private static ServerMessage CannotOpen(string path, Exception ex)
    {
        // Any other IO failure is reported as operating system error 32, whatever its real cause.
        var os = ex switch
        {
            FileNotFoundException => "2(The system cannot find the file specified.)",
            DirectoryNotFoundException => "3(The system cannot find the path specified.)",
            UnauthorizedAccessException => "5(Access is denied.)",
            _ => "32(The process cannot access the file because it is being used by another process.)",
        };
        return new ServerMessage(3201, 16, $"Cannot open backup device '{path}'. Operating system error {os}.");
    }

    private static ServerMessage IncorrectlyFormed(string path) =>
        new(3241, 16, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family.");

    /// <summary>@param from the RPC parameters, or the text of a N'...' literal; other text as it stands.</summary>
    private static string? Unquote(string token, IReadOnlyDictionary<string, object?> p)
    {
        token = token.Trim();
        // An undeclared parameter yields null here, whereas SQL Server rejects the statement with
        // a must-declare-the-scalar-variable error.
        if (token.StartsWith('@')) return p.TryGetValue(token, out var v) ? Convert.ToString(v) : null;
        if (token.StartsWith("N'", StringComparison.OrdinalIgnoreCase)) token = token[1..];
        return token.Length >= 2 && token[0] == '\'' && token[^1] == '\'' ? token[1..^1].Replace("''", "'") : token;
    }

    private static string Unbracket(string name) =>
        name.StartsWith('[') && name.EndsWith(']') ? name[1..^1].Replace("]]", "]") : name;

    /// <summary>Splits on commas outside parentheses and quotes.</summary>
    private static List<string> Split(string text)
    {
        var parts = new List<string>();
        var depth = 0;
        var quoted = false;
        var current = new StringBuilder();
        foreach (var c in text)
        {
            if (c == '\'') quoted = !quoted;
            else if (!quoted && c == '(') depth++;
            else if (!quoted && c == ')') depth--;
            if (c == ',' && depth == 0 && !quoted)
            {
                parts.Add(current.ToString().Trim());
                current.Clear();
            }
            else current.Append(c);
        }
        if (current.ToString().Trim().Length > 0) parts.Add(current.ToString().Trim());
        return parts;
    }

    /// <summary>A statement template as a regex: same words and symbols, any whitespace between them.</summary>
    private static Regex Template(string text)
    {
        var tokens = Regex.Matches(text, @"'[^']*'|\w+|\S").Select(t => t.Value).ToList();
        var pattern = new StringBuilder("^");
        for (var i = 0; i < tokens.Count; i++)
        {
            if (i > 0) pattern.Append(char.IsLetterOrDigit(tokens[i - 1][^1]) && char.IsLetterOrDigit(tokens[i][0]) ? @"\s+" : @"\s*");
            pattern.Append(Regex.Escape(tokens[i]));
        }
        return new Regex(pattern.Append(@"\s*;?$").ToString(), Rx);
    }
}
