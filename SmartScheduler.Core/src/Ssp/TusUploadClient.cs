/*
 * UploadAsync drives one upload from start to end. It opens the file, creates the upload with
 * CreateAsync and then loops PatchAsync, taking each new position from the portal's reply instead
 * of adding up what it sent. After a failed chunk it waits, asks HeadOffsetAsync where the portal
 * stands and carries on, using one retry counter for the whole file. HTTP, SspApiException and
 * file errors come back as a result with Success false, while cancellation is thrown to the
 * caller. The UploadKey it returns is what FinalizeAsync needs, so the two calls must run in that
 * order.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SmartScheduler.Core.Ssp;

/// <summary>UploadKey is the last path segment of the upload URL the portal handed out.</summary>
public record TusUploadResult(bool Success, string? ErrorMessage, int Retries, long BytesSent, TimeSpan Duration, string UploadKey);

/// <summary>FileName is the name on the portal's disk; FileSize the size it stored.</summary>
public record TusFinalizeResult(bool Success, string? ErrorMessage, int? FileEntryId, string? FileName, long? FileSize, string? Hash);

/// <summary>
/// Resumable upload over tus 1.0.0: create the upload (POST /api/v1/tus/upload with Upload-Length and
/// Upload-Metadata), send it in chunks (PATCH with Upload-Offset), and after an error ask the portal
/// where it stands (HEAD) and go on from there. FinalizeAsync then registers the upload as a file entry
/// (POST /api/v1/tus/entries).
/// </summary>
public class TusUploadClient
{
    /// <summary>
    /// Both paths are relative, so the injected HttpClient needs a BaseAddress; HttpClient refuses
    /// a relative request URI without one.
    /// </summary>
    private const string UploadPath = "api/v1/tus/upload";
    private const string EntriesPath = "api/v1/tus/entries";
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes per PATCH, so a 12 MiB file goes as 5, 5 and 2 MiB.
    /// </summary>
    private const int ChunkSize = 5 * 1024 * 1024;
    /// <summary>
    /// Counts failures across the whole file, not per chunk: the fourth failing PATCH anywhere in
    /// the upload ends it with a failure result.
    /// </summary>
    private const int MaxRetries = 3;

    private readonly HttpClient _http;
    private readonly ILogger<TusUploadClient> _logger;

    public TusUploadClient(HttpClient http, ILogger<TusUploadClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// Progress reports the running total the portal has confirmed. The file is stored under
    /// <paramref name="remoteFileName"/> when given, otherwise under its own name.
    /// </summary>
    public async Task<TusUploadResult> UploadAsync(
        string filePath,
        int? parentFolderId = null,
        IProgress<long>? bytesSent = null,
        CancellationToken ct = default,
        string? remoteFileName = null,
        string? duplicateStrategy = null)
    {
        var watch = Stopwatch.StartNew();
        int retries = 0;
        long offset = 0;
        // Set only once creation succeeds, so a failure during creation returns a result without a
        // usable key.
        string key = "";
        try
        {
            await using var file = File.OpenRead(filePath);
            long length = file.Length;
            var uploadUrl = await CreateAsync(length, Metadata(remoteFileName ?? Path.GetFileName(filePath), parentFolderId, duplicateStrategy), ct);
            // For a Location ending in /api/v1/tus/upload/abc123 the key is abc123.
            key = uploadUrl.Segments[^1];
            // The clamp keeps the buffer at least one byte long for an empty file. With length 0
            // the loop never runs, so an empty file is created and reported as sent without any
            // PATCH.
            var buffer = new byte[(int)Math.Clamp(length, 1, ChunkSize)];
            while (offset < length)
            {
                try
                {
                    // The new offset comes from the portal's Upload-Offset, not from offset plus
                    // count, so a chunk the portal stored only in part is resumed where it
                    // stopped.
                    offset = await PatchAsync(uploadUrl, file, buffer, offset, length, ct);
                    bytesSent?.Report(offset);
                }
                catch (Exception ex) when (ex is HttpRequestException or SspApiException && retries < MaxRetries && !ct.IsCancellationRequested)
                {
                    // Only HTTP and SspApiException failures reach this handler; an IOException
                    // from reading the file and any cancellation skip it.
                    retries++;
                    _logger.LogWarning("tus PATCH at offset {Offset} failed ({Message}); retry {Retry} of {Max}.", offset, ex.Message, retries, MaxRetries);
                    // The wait grows with the retry count: 1, 2, then 3 seconds.
                    await Task.Delay(TimeSpan.FromSeconds(retries), ct);
                    // A failing HEAD throws out of this handler, so it is not retried and instead
                    // ends the upload through the outer catch. If the portal reports the old
                    // offset, the same chunk is sent again.
                    offset = await HeadOffsetAsync(uploadUrl, ct);
                }
            }
            return new TusUploadResult(true, null, retries, offset, watch.Elapsed, key);
        }
        catch (Exception ex) when (ex is HttpRequestException or SspApiException or IOException && !ct.IsCancellationRequested)
        {
            // File errors, including EndOfStreamException when the file turns out shorter than
            // expected, also become a failure result here. OperationCanceledException, which
            // covers an HttpClient timeout's TaskCanceledException, is not among these types and
            // propagates.
            return new TusUploadResult(false, ex.Message, retries, offset, watch.Elapsed, key);
        }
    }

    /// <summary>Registers a finished upload as a file entry and returns what the portal stored.</summary>
    public async Task<TusFinalizeResult> FinalizeAsync(string uploadKey, CancellationToken ct)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync(EntriesPath, new { uploadKey }, ct);
            var entry = (await SspApiClient.ReadJsonOrThrowAsync<SspFileEntryResponse>(res, ct)).FileEntry;
            // A success response without a FileEntry is reported as a failure instead of throwing.
            return entry is null
                ? new TusFinalizeResult(false, "FileEntry missing in response", null, null, null, null)
                : new TusFinalizeResult(true, null, entry.Id, entry.FileName, entry.FileSize, entry.Hash);
        }
        catch (Exception ex) when (ex is HttpRequestException or SspApiException && !ct.IsCancellationRequested)
        {
            return new TusFinalizeResult(false, ex.Message, null, null, null, null);
        }
    }

    private static string Metadata(string fileName, int? parentFolderId, string? duplicateStrategy)
    {
        // Each pair is the key, a space and the Base64 of the UTF-8 value, and the pairs are
        // joined with commas: filename a.bak with parent 12 gives "filename YS5iYWs=,parentId
        // MTI=".
        var pairs = new List<string> { Pair("filename", fileName) };
        if (parentFolderId is int parent) pairs.Add(Pair("parentId", parent.ToString()));
        if (!string.IsNullOrEmpty(duplicateStrategy)) pairs.Add(Pair("duplicateStrategy", duplicateStrategy));
        return string.Join(',', pairs);

        static string Pair(string key, string value) => key + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    }

    private async Task<Uri> CreateAsync(long length, string metadata, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Post, new Uri(UploadPath, UriKind.Relative));
        req.Headers.Add("Upload-Length", length.ToString());
        req.Headers.Add("Upload-Metadata", metadata);
        // The body is empty, so the creation request carries no file data and the length travels
        // only in Upload-Length.
        req.Content = new ByteArrayContent([]);
        using var res = await _http.SendAsync(req, ct);
        await SspApiClient.EnsureSuccessAsync(res, ct);
        var location = res.Headers.Location
            ?? throw new SspApiException("tus creation returned no Location", res.StatusCode, null);
        // A relative Location is resolved against the creation request.
        return new Uri(res.RequestMessage!.RequestUri!, location);
    }

    private async Task<long> PatchAsync(Uri uploadUrl, FileStream file, byte[] buffer, long offset, long length, CancellationToken ct)
    {
        int count = (int)Math.Min(buffer.Length, length - offset);
        // Seeking to the given offset every time lets a retry resend from the portal's position
        // rather than from where the stream last stopped.
        file.Position = offset;
        // Throws EndOfStreamException if the file has shrunk since its length was taken.
        await file.ReadExactlyAsync(buffer.AsMemory(0, count), ct);

        using var req = Request(HttpMethod.Patch, uploadUrl);
        req.Headers.Add("Upload-Offset", offset.ToString());
        // Only the first count bytes of the reused buffer are sent, so a short last chunk carries
        // no stale bytes from the previous one.
        req.Content = new ByteArrayContent(buffer, 0, count);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
        using var res = await _http.SendAsync(req, ct);
        await SspApiClient.EnsureSuccessAsync(res, ct);
        return ReadOffset(res);
    }

    private async Task<long> HeadOffsetAsync(Uri uploadUrl, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Head, uploadUrl);
        using var res = await _http.SendAsync(req, ct);
        await SspApiClient.EnsureSuccessAsync(res, ct);
        return ReadOffset(res);
    }

    private static HttpRequestMessage Request(HttpMethod method, Uri uri)
    {
        var req = new HttpRequestMessage(method, uri);
        req.Headers.Add("Tus-Resumable", "1.0.0");
        return req;
    }

    /// <summary>
    /// A missing or unparsable Upload-Offset becomes an SspApiException, which counts as a
    /// retryable failure when it comes from PatchAsync.
    /// </summary>
    private static long ReadOffset(HttpResponseMessage res) =>
        res.Headers.TryGetValues("Upload-Offset", out var values) && long.TryParse(values.FirstOrDefault(), out var offset)
            ? offset
            : throw new SspApiException("tus response carried no Upload-Offset", res.StatusCode, null);
}
