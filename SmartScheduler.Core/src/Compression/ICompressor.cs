namespace SmartScheduler.Core.Compression;

/// <summary>
/// Progress reports the cumulative source bytes read; failures come back in the result.
/// </summary>
public interface ICompressor
{
    Task<CompressionResult> CompressAsync(
        string sourceFile,
        string targetArchivePath,
        IProgress<long>? progress,
        CancellationToken ct);
}
