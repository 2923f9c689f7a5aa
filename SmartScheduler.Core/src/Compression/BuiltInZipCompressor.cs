/*
 * Compresses one source file into a single-entry zip archive. The archive is first written to a
 * temporary path and only handed to CompletedFilePublisher once the archive is fully written and
 * closed. Progress reports the running count of source bytes read. Any failure, including
 * cancellation or a missing source, comes back as an unsuccessful CompressionResult rather than an
 * exception, and any partial temporary file is deleted.
 */
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Storage;

namespace SmartScheduler.Core.Compression;

public class BuiltInZipCompressor : ICompressor
{
    private readonly ILogger<BuiltInZipCompressor> _logger;

    public BuiltInZipCompressor(ILogger<BuiltInZipCompressor> logger)
    {
        _logger = logger;
    }

    public async Task<CompressionResult> CompressAsync(
        string sourceFile,
        string targetArchivePath,
        IProgress<long>? progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // Non-null means an unpublished partial archive exists that the catch block must delete;
        // it is cleared right after publishing so the finished archive is never removed.
        string? temporaryPath = null;

        try
        {
            // Returns before anything is created, so there is no temporary file to clean up.
            if (!File.Exists(sourceFile))
            {
                sw.Stop();
                return new CompressionResult(false, targetArchivePath, null, sw.Elapsed, $"Source file not found: {sourceFile}");
            }

            var directory = Path.GetDirectoryName(targetArchivePath);
            // An empty directory (a bare file name) is skipped, since there is no folder to
            // create.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Compress into a "*.zip.tmp" file, publish only once every byte —
            // including ZipArchive's own central-directory footer, written on
            // dispose — is on disk. A cancelled/crashed run leaves only the
            // ignored ".tmp" partial, never a *.zip uploadable garbage.
            temporaryPath = CompletedFilePublisher.CreateTemporaryPath(targetArchivePath);

            _logger.LogInformation("Compressing {Source} -> {Target}", sourceFile, targetArchivePath);

            // The archive must be disposed before publishing, because disposal writes the
            // central-directory footer.
            using (var zip = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
            {
                // The entry uses only the source's file name, so the archive stores no folder
                // structure.
                var entry = zip.CreateEntry(Path.GetFileName(sourceFile), System.IO.Compression.CompressionLevel.Optimal);

                using (var entryStream = entry.Open())
                using (var source = File.OpenRead(sourceFile))
                {
                    // Progress counts source bytes, not compressed bytes; a 2.5 MB source reports
                    // 1048576, 2097152, then 2621440.
                    var buffer = new byte[1024 * 1024]; // 1 MB
                    long bytesDone = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                    {
                        await entryStream.WriteAsync(buffer.AsMemory(0, read), ct);
                        bytesDone += read;
                        progress?.Report(bytesDone);
                    }
                }
            }

            // Last chance to refuse: don't publish a zip a late
            // cancel should have thrown away.
            ct.ThrowIfCancellationRequested();

            CompletedFilePublisher.Publish(temporaryPath, targetArchivePath);
            temporaryPath = null; // published — nothing left to clean up

            // The size is read from the published target, not from the temporary file.
            var archiveSize = new FileInfo(targetArchivePath).Length;
            sw.Stop();

            _logger.LogInformation("Compression done in {Duration} — {Size:N0} bytes", sw.Elapsed, archiveSize);

            return new CompressionResult(true, targetArchivePath, archiveSize, sw.Elapsed);
        }
        catch (Exception ex)
        {
            // Cancellation also lands here and is reported as a failed result whose message comes
            // from the cancellation exception.
            sw.Stop();
            _logger.LogError(ex, "Compression failed for {Source}", sourceFile);

            try
            {
                if (temporaryPath is not null && File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            catch (Exception deleteEx)
            {
                // A failed delete is only logged, so the original error message is still returned.
                _logger.LogWarning(deleteEx, "Could not delete partial archive {Path}", temporaryPath);
            }

            return new CompressionResult(false, targetArchivePath, null, sw.Elapsed, ex.Message);
        }
    }
}
