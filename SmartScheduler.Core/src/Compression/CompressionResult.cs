/*
 * Outcome of one compression; size is null when nothing was archived.
 */
namespace SmartScheduler.Core.Compression;

public record CompressionResult(
    bool     Success,
    string   ArchivePath,
    long?    ArchiveSizeBytes,
    TimeSpan Duration,
    string?  ErrorMessage = null);
