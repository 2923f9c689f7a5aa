namespace SmartScheduler.Core.Backup;

/// <summary>
/// Bound from the "Backup" section; an unset CommandTimeoutSeconds stays 0.
/// </summary>
public class BackupOptions
{
    public const string SectionName = "Backup";

    /// <summary>
    /// Connection string used when generating a .bak. Operators
    /// configure this in Settings → SQL Server Connection.
    /// </summary>
    public string SqlConnectionString { get; set; } = "";

    /// <summary>Command timeout for BACKUP/RESTORE/VERIFYONLY; large databases
    /// can take hours.</summary>
    public int CommandTimeoutSeconds { get; set; }
}
