using Microsoft.Data.SqlClient;

namespace SmartScheduler.Core.Backup;

/// <summary>
/// Server names as the operator types them: "host", "host\instance", "host,port" or
/// "host\instance,port". The local aliases ".", "(local)", "localhost", "127.0.0.1" and this PC's
/// name all name this PC; the default instance MSSQLSERVER is the same as no instance. Instance
/// and port still tell servers on one PC apart.
/// </summary>
public static class SqlServerNames
{
    private const string DefaultInstance = "MSSQLSERVER";

    private static readonly string[] LocalHosts = [".", "(local)", "localhost", "127.0.0.1"];

    public static string DescribeLogin(bool integratedSecurity, string? userId) =>
        integratedSecurity ? "Windows login" : "login " + (userId ?? "").Trim();

    /// <summary>True when both name the same server; a blank name names none.</summary>
    public static bool SameServer(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>"HOST[\INSTANCE][,PORT]" with a local alias replaced by this PC's name.</summary>
    public static string Normalize(string server)
    {
        var (host, instance, port) = Split(server);
        var name = instance.Length > 0 ? host + "\\" + instance : host;
        return port.Length > 0 ? name + "," + port : name;
    }

    public static bool IsOnThisPc(string serverName) =>
        string.Equals(Split(serverName).Host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A file-name-safe nickname: the host without its domain, then instance and port, joined by "_".
    /// "SALES.corp.local\SQLEXPRESS" gives "SALES_SQLEXPRESS".
    /// </summary>
    public static string ShortName(string? serverName)
    {
        if (string.IsNullOrWhiteSpace(serverName))
            return "";
        var (host, instance, port) = Split(serverName);
        if (!System.Net.IPAddress.TryParse(host, out _))
            host = host.Split('.')[0];
        var invalid = Path.GetInvalidFileNameChars();
        var parts = new[] { host, instance, port }.Where(p => p.Length > 0)
            .Select(p => new string(p.Select(c => invalid.Contains(c) ? '_' : c).ToArray()));
        return string.Join("_", parts);
    }

    /// <summary>One line for the operator, chosen by the SQL Server error number.</summary>
    public static string DescribeConnectError(Exception ex, string server) => ex is SqlException sql
        ? sql.Number switch
        {
            18456 or 18452 => "SQL Server " + server + " rejected the login. Check the username and password, or tick 'Use Windows login'.",
            229 or 4060 => "Logged in to " + server + ", but this login is not allowed to open its database. Try another login.",
            -1 or 2 or 26 or 40 or 53 or 10061 or 10060 or 11001 or 1231 or 1236 => "Cannot reach SQL Server " + server + ". Check the server name and that SQL Server is running.",
            -2 => server + " did not answer in time. Check that SQL Server is running and reachable from this PC.",
            _ => "Could not connect to " + server + ": " + FirstLine(ex),
        }
        : "Could not connect to " + server + ": " + FirstLine(ex);

    private static string FirstLine(Exception ex) =>
        ex.Message.Split('\n', 2)[0].Trim();

    private static (string Host, string Instance, string Port) Split(string server)
    {
        var text = server.Trim();
        var port = "";
        var comma = text.LastIndexOf(',');
        if (comma >= 0)
        {
            port = text[(comma + 1)..].Trim();
            text = text[..comma].Trim();
        }
        var instance = "";
        var slash = text.IndexOf('\\');
        if (slash >= 0)
        {
            instance = text[(slash + 1)..].Trim();
            text = text[..slash].Trim();
        }
        if (string.Equals(instance, DefaultInstance, StringComparison.OrdinalIgnoreCase))
            instance = "";
        var host = LocalHosts.Contains(text, StringComparer.OrdinalIgnoreCase) ? Environment.MachineName : text;
        return (host, instance, port);
    }
}
