// Stand-in for Microsoft SQL Server used by tests and manual runs: the old version's tables
// master.dbo.ScheduleTime and master.dbo.ScheduleLog, read from a JSON data file:
// {"ScheduleTime":[{"JobCode":"J1","Mon":"Y",...,"LastRunDate":"2024-05-01T02:30:00"}],"ScheduleLog":[...]}
// A table exists when its property is present. LastRunDate is datetime, every other column nvarchar.
using System.Globalization;
using System.Text.Json;

namespace SqlServerStandIn;

internal sealed record LegacyTable(string Name, IReadOnlyList<string> Columns, List<Dictionary<string, object?>> Rows);

internal static class LegacyData
{
    private static readonly Dictionary<string, string[]> Schemas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ScheduleTime"] =
        [
            "JobCode", "JobFunction", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun", "IsDaily", "IsEveryHour",
            "FixTime", "EveryHour", "DBName", "JobDesc", "LastRunDate", "ZipDB", "SevenzipDB", "BackupFileName",
            "DelBackupFile", "SplitBackupFile", "BackupinSameFile", "Backuptimestamp",
        ],
        ["ScheduleLog"] = ["DBName", "JobCode", "LastRunDate"],
    };

    public static bool IsDateColumn(string column) => column.Equals("LastRunDate", StringComparison.OrdinalIgnoreCase);

    /// <summary>The tables in master, read from the file each time (none without a file).</summary>
    public static Dictionary<string, LegacyTable> Load(string? path)
    {
        var tables = new Dictionary<string, LegacyTable>(StringComparer.OrdinalIgnoreCase);
        if (path is null || !File.Exists(path)) return tables;

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            if (!Schemas.TryGetValue(property.Name, out var columns)) continue;
            var table = new LegacyTable(property.Name, columns, new());
            foreach (var item in property.Value.EnumerateArray())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var column in columns)
                {
                    row[column] = item.TryGetProperty(column, out var v) ? Value(column, v) : null;
                }
                table.Rows.Add(row);
            }
            tables[property.Name] = table;
        }
        return tables;
    }

    private static object? Value(string column, JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Null) return null;
        var text = v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
        return IsDateColumn(column) ? DateTime.Parse(text, CultureInfo.InvariantCulture) : text;
    }
}
