/*
 * Pass-through compressor that reports success at once and returns the source file as the archive
 * path, with no size and no progress reported.
 */
namespace SmartScheduler.Core.Compression;

public class NoopCompressor : ICompressor
{
    public Task<CompressionResult> CompressAsync(
        string sourceFile,
        string targetArchivePath,
        IProgress<long>? progress,
        CancellationToken ct)
    {
        return Task.FromResult(new CompressionResult(
            Success:          true,
            ArchivePath:      sourceFile,   // no archive, use source as-is
            ArchiveSizeBytes: null,
            Duration:         TimeSpan.Zero));
    }
}
