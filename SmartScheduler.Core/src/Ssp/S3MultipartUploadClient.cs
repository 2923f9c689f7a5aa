/*
 * Uploads a local file to the portal's S3 storage in 8 MiB parts and returns the outcome as a
 * result record instead of throwing for HTTP, API and file errors. UploadAsync runs a fixed order
 * of steps: create the upload, sign one URL per part, read and PUT each part, then complete and
 * register the entry. The key and upload id from create tie the later calls together. API calls go
 * through PostAsync on the token-bearing client, while part bodies go to the storage client. A
 * failure after all parts are stored is marked CompletionUnknown when IsLostAnswer finds the
 * portal may have acted.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

namespace SmartScheduler.Core.Ssp;

/// <summary>
/// CompletionUnknown: the parts were stored but the answer to complete/register was lost, so the
/// file may or may not be on the portal.
/// </summary>
public record S3MultipartUploadResult(
    bool Success,
    string? ErrorMessage,
    bool CompletionUnknown,
    int? FileEntryId,
    string? FileName,
    string? Hash,
    long BytesSent,
    long? FileSize,
    TimeSpan Duration);

/// <summary>
/// Multipart upload to the portal's S3 backend: create (POST /api/v1/s3/multipart/create), sign the
/// part URLs (POST /api/v1/s3/multipart/batch-sign-part-urls), PUT each part to its signed URL through
/// the storage client (no API token) collecting the ETags, complete (POST /api/v1/s3/multipart/complete)
/// and register the file entry (POST /api/v1/s3/entries).
/// </summary>
public class S3MultipartUploadClient
{
    private const string Mime = "application/octet-stream";
    private const int PartSize = 8 * 1024 * 1024;

    private readonly HttpClient _apiHttp;
    private readonly HttpClient _storageHttp;
    private readonly ILogger<S3MultipartUploadClient> _logger;

    public S3MultipartUploadClient(HttpClient apiHttp, HttpClient storageHttp, ILogger<S3MultipartUploadClient> logger)
    {
        _apiHttp = apiHttp;
        _storageHttp = storageHttp;
        _logger = logger;
    }

    private record CreateResponse(string Key, string UploadId);
    private record SignedPart(int PartNumber, string Url);
    private record SignResponse(List<SignedPart> Urls);

    public async Task<S3MultipartUploadResult> UploadAsync(
        string localFile,
        string backendId,
        string uploadType,
        string? remoteFileName,
        string? duplicateStrategy,
        int? parentFolderId,
        IProgress<long>? bytesSent,
        CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var name = remoteFileName ?? Path.GetFileName(localFile);
        var extension = Path.GetExtension(name).TrimStart('.');
        long sent = 0;
        // Failed reads sent when it is called, so a failure result reports the bytes stored so
        // far.
        S3MultipartUploadResult Failed(string message, bool unknown = false) =>
            new(false, message, unknown, null, null, null, sent, null, watch.Elapsed);

        string key, uploadId;
        long size;
        try
        {
            // The stream stays open for every step, and its length feeds both the create request
            // and the part count.
            await using var file = File.OpenRead(localFile);
            size = file.Length;
            var created = await PostAsync<CreateResponse>("api/v1/s3/multipart/create",
                new { filename = name, mime = Mime, size, extension, backendId, uploadType, parentId = parentFolderId }, ct);
            (key, uploadId) = (created.Key, created.UploadId);

            // Ceiling division: a 20 MiB file gives (20 + 8 - 1) / 8 = 3 parts of 8, 8 and 4 MiB.
            // An empty file still gets one part.
            int partCount = (int)Math.Max(1, (size + PartSize - 1) / PartSize);
            var signed = await PostAsync<SignResponse>("api/v1/s3/multipart/batch-sign-part-urls",
                new { key, uploadId, partNumbers = Enumerable.Range(1, partCount) }, ct);

            var parts = new List<object>();
            // One buffer is reused for every part. It is no larger than the file (a 3 MiB file
            // gets 3 MiB) and at least 1 byte, so an empty file still gets an array.
            var buffer = new byte[(int)Math.Clamp(size, 1, PartSize)];
            // The file is read front to back, so parts are sent in part-number order rather than
            // in response order.
            foreach (var part in signed.Urls.OrderBy(p => p.PartNumber))
            {
                // This is the bytes left, capped at PartSize, so the third part of the 20 MiB
                // example is 4 MiB.
                int count = (int)Math.Min(PartSize, size - sent);
                await file.ReadExactlyAsync(buffer.AsMemory(0, count), ct);
                using var res = await _storageHttp.PutAsync(part.Url, new ByteArrayContent(buffer, 0, count), ct);
                // Complete needs every part's ETag, so a success answer without one still fails
                // the upload.
                if (!res.IsSuccessStatusCode || res.Headers.ETag is null)
                    return Failed($"Storage refused part {part.PartNumber}: {(int)res.StatusCode} {res.ReasonPhrase}");
                parts.Add(new { partNumber = part.PartNumber, etag = res.Headers.ETag.Tag });
                sent += count;
                bytesSent?.Report(sent);
            }

            // From here on a lost answer leaves the outcome unknown: the portal may have the file.
            try
            {
                await PostAsync<object>("api/v1/s3/multipart/complete", new { key, uploadId, parts }, ct);
                var entry = (await PostAsync<SspFileEntryResponse>("api/v1/s3/entries",
                    new { key, filename = name, size, extension, mime = Mime, backendId, uploadType, parentId = parentFolderId, duplicateStrategy }, ct)).FileEntry;
                // A register answer without an entry is a definite failure, not an unknown one.
                if (entry is null) return Failed("FileEntry missing in response");
                return new S3MultipartUploadResult(true, null, false, entry.Id, entry.FileName, entry.Hash, sent, entry.FileSize, watch.Elapsed);
            }
            catch (Exception ex) when (IsLostAnswer(ex, ct))
            {
                _logger.LogWarning("S3 completion of {Key} has no definite answer: {Message}", key, ex.Message);
                return Failed("The upload's completion could not be confirmed: " + ex.Message, unknown: true);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or SspApiException or IOException && !ct.IsCancellationRequested)
        {
            // Definite failures land here: errors before completion and completion errors that
            // IsLostAnswer rejects, such as 4xx answers. A caller cancellation propagates instead.
            return Failed(ex.Message);
        }
    }

    /// <summary>No answer, a timeout or a server error: the request may have been carried out.</summary>
    private static bool IsLostAnswer(Exception ex, CancellationToken ct) => ex switch
    {
        SspApiException api => (int)api.StatusCode >= 500,
        HttpRequestException or TaskCanceledException => !ct.IsCancellationRequested,
        _ => false,
    };

    /// <summary>
    /// Parsing and raising SspApiException for error answers are left to
    /// SspApiClient.ReadJsonOrThrowAsync.
    /// </summary>
    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        using var res = await _apiHttp.PostAsJsonAsync(path, body, ct);
        return await SspApiClient.ReadJsonOrThrowAsync<T>(res, ct);
    }
}
