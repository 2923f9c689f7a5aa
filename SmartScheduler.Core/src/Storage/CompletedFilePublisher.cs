namespace SmartScheduler.Core.Storage;

/// <summary>
/// Writes a file under a sibling temporary name and moves it over the target only once it is
/// complete, so a crash or cancel leaves only a "*.tmp" partial and never a half-written target.
/// Temporary names are "&lt;target&gt;.&lt;32 hex&gt;.tmp", so stale ones are recognised
/// and operator files are never touched.
/// </summary>
public static class CompletedFilePublisher
{
    private const string TemporarySuffix = ".tmp";

    public static string CreateTemporaryPath(string targetPath)
        => $"{targetPath}.{Guid.NewGuid():N}{TemporarySuffix}";

    /// <summary>Moves the completed temporary file over the target, replacing it.</summary>
    public static void Publish(string temporaryPath, string targetPath)
        => File.Move(temporaryPath, targetPath, overwrite: true);

    public static bool CanCreateFilesIn(string directory)
    {
        try
        {
            var probe = Path.Combine(directory, $".write-probe.{Guid.NewGuid():N}{TemporarySuffix}");
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Deletes temporary files an earlier attempt left for this target.</summary>
    public static void DeleteStaleTemporaryFiles(string targetPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(targetPath));
        if (directory is null || !Directory.Exists(directory)) return;
        var prefix = Path.GetFileName(targetPath) + ".";
        foreach (var file in Directory.EnumerateFiles(directory, prefix + "*" + TemporarySuffix))
        {
            var middle = Path.GetFileName(file)[prefix.Length..^TemporarySuffix.Length];
            if (middle.Length != 32 || !middle.All(Uri.IsHexDigit)) continue;
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Free bytes on the drive holding the folder; null when unknown.</summary>
    public static long? GetFreeBytes(string directory)
    {
        try
        {
            return new DriveInfo(Path.GetFullPath(directory)).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
