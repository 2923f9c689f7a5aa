// Stand-in for Microsoft SQL Server used by tests and manual runs: the settings of one listener.
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStandIn;

public sealed class StandInOptions
{
    /// <summary>TCP port on 127.0.0.1; 0 picks a free one (read it back from <see cref="TdsStandIn.Port"/>).</summary>
    public int Port { get; set; }

    /// <summary>SQL logins: user name (case-insensitive) to password.</summary>
    public Dictionary<string, string> Logins { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>User databases served besides the system ones (master, model, msdb, tempdb).</summary>
    public List<string> Databases { get; set; } = new();

    /// <summary>
    /// Folder that a relative BACKUP/RESTORE DISK path is resolved against, as SQL Server does with its
    /// default backup directory. Absolute paths are used as given.
    /// </summary>
    public string DefaultBackupFolder { get; set; } = Path.GetTempPath();

    /// <summary>TLS certificate with private key. Null: the server answers ENCRYPT_NOT_SUP.</summary>
    public X509Certificate2? Certificate { get; set; }

    /// <summary>PKCS#12 file loaded when <see cref="Certificate"/> is null.</summary>
    public string? CertificatePath { get; set; }

    public string? CertificatePassword { get; set; }

    /// <summary>
    /// JSON file with the old tables master.dbo.ScheduleTime / ScheduleLog:
    /// {"ScheduleTime":[{"JobCode":"..",...}],"ScheduleLog":[...]}. Null: the tables don't exist.
    /// </summary>
    public string? LegacyDataPath { get; set; }

    /// <summary>Answer of SERVERPROPERTY('MachineName') / ('ComputerNamePhysicalNetBIOS').</summary>
    public string MachineName { get; set; } = Environment.MachineName;

    public int MajorVersion { get; set; } = 16;

    public string Edition { get; set; } = "Developer Edition (64-bit)";

    public int EngineEdition { get; set; } = 3;
}
