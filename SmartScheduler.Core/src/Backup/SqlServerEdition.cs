namespace SmartScheduler.Core.Backup;

/// <summary>
/// A server's edition as SERVERPROPERTY('Edition') and SERVERPROPERTY('EngineEdition') report it.
/// </summary>
public record SqlServerEdition(string Edition, int EngineEdition)
{
    /// <summary>EngineEdition 4 is Express, which LocalDB also reports.</summary>
    private const int ExpressEngine = 4;

    public string DisplayName => string.IsNullOrWhiteSpace(Edition) ? "This SQL Server edition" : Edition.Trim();

    /// <summary>
    /// Express, LocalDB and Web reject BACKUP ... WITH COMPRESSION. Any other edition, including one
    /// this code does not know, counts as able to compress.
    /// </summary>
    public bool SupportsBackupCompression =>
        EngineEdition != ExpressEngine && !Edition.TrimStart().StartsWith("Web", StringComparison.OrdinalIgnoreCase);
}
