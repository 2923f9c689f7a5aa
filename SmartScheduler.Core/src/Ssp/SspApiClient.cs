using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SmartScheduler.Core.Ssp
{
    public record SspUploadBackend(string Id, string Driver, bool DirectUpload)
    {
        /// <summary>Convenience: a backend that uses the S3 driver (S3/R2 multipart).</summary>
        public bool IsS3 => string.Equals(Driver, "s3", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Slim view of the organization record embedded in the bootstrap payload.
    /// </summary>
    public record SspOrganizationInfo(string Name, DateTime? LicenseExpiresAt);

    /// <summary>
    /// Every non-success status surfaces as SspApiException. The client never disposes the
    /// HttpClient it is given.
    /// </summary>
    public class SspApiClient
    {
        private readonly HttpClient _http;

        // Shared by the request bodies and the HttpContent JSON extensions (ReadFromJsonAsync / PostAsJsonAsync).
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        public SspApiClient(HttpClient http) { _http = http; }

        public Uri BaseAddress => _http.BaseAddress ?? throw new InvalidOperationException("BaseAddress not set.");

        /// <summary>
        /// Pulls /bootstrap-data and returns the upload backend configured for <paramref name="uploadType"/>.
        /// An S3-driver backend is preferred so the uploader can pick the multipart path; otherwise the
        /// first listed backend is returned.
        /// </summary>
        public async Task<SspUploadBackend?> GetUploadBackendAsync(string uploadType, CancellationToken ct)
        {
            using var res = await _http.GetAsync("api/v1/bootstrap-data", ct);
            await EnsureSuccessAsync(res, ct);

            // The "data" property holds the bootstrap payload as a JSON string, so it is parsed
            // twice. A missing, non-string or empty value yields null, while malformed JSON throws
            // JsonException.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.String)
                return null;
            var inner = dataEl.GetString();
            if (string.IsNullOrEmpty(inner)) return null;

            using var bootstrap = JsonDocument.Parse(inner);
            if (!bootstrap.RootElement.TryGetProperty("uploading_types", out var uts) || uts.ValueKind != JsonValueKind.Object)
                return null;
            if (!uts.TryGetProperty(uploadType, out var typeEl) || !typeEl.TryGetProperty("backends", out var backends) || backends.ValueKind != JsonValueKind.Array)
                return null;

            // Prefer an S3-driver backend; otherwise return the first entry as a fallback.
            SspUploadBackend? first = null;
            // An empty array gives null. An S3 entry anywhere in the list beats earlier entries,
            // and without one the first valid entry wins.
            foreach (var b in backends.EnumerateArray())
            {
                var id = b.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
                // Entries without a string id are skipped, not returned with a blank id.
                if (string.IsNullOrEmpty(id)) continue;
                // A missing or non-string driver counts as "local", so such a backend is never
                // treated as S3.
                var driver = b.TryGetProperty("driver", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : "local";
                // Only a literal JSON true enables direct upload. The string "true" or 1 reads as
                // false.
                var direct = b.TryGetProperty("direct_upload", out var dd) && dd.ValueKind == JsonValueKind.True;

                var be = new SspUploadBackend(id, driver ?? "local", direct);
                first ??= be;
                if (be.IsS3) return be;
            }
            return first;
        }

        /// <summary>
        /// Slim organization metadata pulled from /bootstrap-data. The bootstrap blob
        /// embeds the organization record under <c>user.organization</c>. Returns null when
        /// the field is absent; callers should treat that as "unknown".
        /// </summary>
        public async Task<SspOrganizationInfo?> GetOrganizationInfoAsync(CancellationToken ct)
        {
            // Fetches /bootstrap-data again rather than sharing a result with
            // GetUploadBackendAsync.
            using var res = await _http.GetAsync("api/v1/bootstrap-data", ct);
            await EnsureSuccessAsync(res, ct);

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.String)
                return null;
            var inner = dataEl.GetString();
            if (string.IsNullOrEmpty(inner)) return null;

            using var bootstrap = JsonDocument.Parse(inner);
            if (!bootstrap.RootElement.TryGetProperty("user", out var userEl) || userEl.ValueKind != JsonValueKind.Object)
                return null;
            if (!userEl.TryGetProperty("organization", out var orgEl) || orgEl.ValueKind != JsonValueKind.Object)
                return null;

            string? name = orgEl.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
                ? nameEl.GetString()
                : null;

            DateTime? licenseExp = null;
            // An absent or unparseable expiry leaves null, as does a missing organization record.
            if (orgEl.TryGetProperty("license_expires_at", out var licEl)
                && licEl.ValueKind == JsonValueKind.String
                && DateTime.TryParse(licEl.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                                     System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                // The time is converted to UTC first and then dropped. For example, 23:30 at
                // +02:00 becomes 21:30 UTC, which becomes midnight of that UTC day.
                licenseExp = parsed.Date;
            }

            // A missing name still returns the organization, with an empty name.
            return new SspOrganizationInfo(name ?? string.Empty, licenseExp);
        }

        public async Task<SspLoginResponse> LoginAsync(string email, string password, string tokenName, CancellationToken ct)
        {
            var body = new SspLoginRequest(email, password, tokenName);
            using var res = await _http.PostAsJsonAsync("api/v1/auth/login", body, JsonOpts, ct);
            return await ReadJsonOrThrowAsync<SspLoginResponse>(res, ct);
        }

        /// <summary>Fetches the user the current access token belongs to.</summary>
        public async Task<SspUser> GetMeAsync(CancellationToken ct)
        {
            using var res = await _http.GetAsync("api/v1/users/me", ct);
            var body = await ReadJsonOrThrowAsync<SspUserMeResponse>(res, ct);
            // A 2xx without a user throws with the success status and no error body.
            return body.User ?? throw new SspApiException("Empty user in /users/me response", res.StatusCode, null);
        }

        public async Task<SspFolder> CreateFolderAsync(string name, int? parentId, CancellationToken ct)
        {
            var body = new SspFolderRequest(name, parentId);
            using var res = await _http.PostAsJsonAsync("api/v1/folders", body, JsonOpts, ct);
            var parsed = await ReadJsonOrThrowAsync<SspFolderResponse>(res, ct);
            return parsed.Folder ?? throw new SspApiException("Folder missing in response", res.StatusCode, null);
        }

        public async Task<SspSpaceUsageResponse> GetSpaceUsageAsync(CancellationToken ct)
        {
            using var res = await _http.GetAsync("api/v1/user/space-usage", ct);
            return await ReadJsonOrThrowAsync<SspSpaceUsageResponse>(res, ct);
        }

        /// <summary>
        /// In-process multipart upload to /file-entries. Progress ticks to
        /// <paramref name="bytesSentProgress"/> as the stream is read off disk.
        /// </summary>
        public async Task<SspFileEntry> UploadFileAsync(string filePath, int? parentId, IProgress<long>? bytesSentProgress, CancellationToken ct)
        {
            // Fails before any request is sent. The file can still disappear before it is opened.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Upload source not found.", filePath);

            var fileInfo = new FileInfo(filePath);
            await using var fileStream = File.OpenRead(filePath);
            using HttpContent streamContent = bytesSentProgress is null
                ? new StreamContent(fileStream)
                : new ProgressableStreamContent(fileStream, 65536, bytesSentProgress);
            streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The size is taken from disk, so the multipart body has a computable total length.
            streamContent.Headers.ContentLength = fileInfo.Length;

            // SSP's upload backend reads the multipart stream incrementally and looks up each part's
            // field name. We have to put the file part FIRST — otherwise when a large stream arrives
            // and we've already enqueued the small `parentId` string, the upload backend sees the
            // parentId part first and rejects with "File field not found ... after 0.00s" because
            // it can't find a 'file' field in the first bytes of the body.
            using var multipart = new MultipartFormDataContent();
            multipart.Add(streamContent, "file", fileInfo.Name);
            // No parentId field is sent when it is null.
            if (parentId.HasValue)
                multipart.Add(new StringContent(parentId.Value.ToString()), "parentId");

            using var res = await _http.PostAsync("api/v1/file-entries", multipart, ct);
            var parsed = await ReadJsonOrThrowAsync<SspFileEntryResponse>(res, ct);
            return parsed.FileEntry ?? throw new SspApiException("FileEntry missing in response", res.StatusCode, null);
        }

        public async Task RevokeTokenAsync(int tokenId, CancellationToken ct)
        {
            using var res = await _http.DeleteAsync($"api/v1/access-tokens/{tokenId}", ct);
            await EnsureSuccessAsync(res, ct);
        }

        internal static async Task<T> ReadJsonOrThrowAsync<T>(HttpResponseMessage res, CancellationToken ct)
        {
            // The status is checked first so an error envelope is never deserialized as T.
            await EnsureSuccessAsync(res, ct);
            // A JSON null body reaches the check below. Malformed JSON throws the serializer's own
            // exception instead.
            var parsed = await res.Content.ReadFromJsonAsync<T>(JsonOpts, ct);
            if (parsed is null)
                throw new SspApiException("Response body was empty or unparseable", res.StatusCode, null);
            return parsed;
        }

        internal static async Task EnsureSuccessAsync(HttpResponseMessage res, CancellationToken ct)
        {
            if (res.IsSuccessStatusCode) return;

            SspErrorResponse? errorBody = null;
            // The bare catch also absorbs cancellation while reading the error body, so the
            // status-based exception is still thrown.
            try { errorBody = await res.Content.ReadFromJsonAsync<SspErrorResponse>(JsonOpts, ct); }
            catch { /* swallow — error body may not be JSON */ }

            throw new SspApiException(
                errorBody?.Message ?? $"SSP request failed: {(int)res.StatusCode} {res.ReasonPhrase}",
                res.StatusCode,
                errorBody);
        }

        /// <summary>
        /// Wraps a Stream so we can report bytes-sent as the request body is consumed.
        /// Progress is reported once per buffer chunk, not per byte, so UI ticks stay manageable.
        /// </summary>
        private sealed class ProgressableStreamContent : HttpContent
        {
            private readonly Stream _stream;
            private readonly int _bufferSize;
            private readonly IProgress<long> _progress;

            public ProgressableStreamContent(Stream stream, int bufferSize, IProgress<long> progress)
            {
                _stream = stream;
                _bufferSize = bufferSize;
                _progress = progress;
            }

            /// <summary>
            /// Reads from the stream's current position and never rewinds, so this content can be
            /// serialized only once.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            {
                var buffer = new byte[_bufferSize];
                long totalSent = 0;
                int read;
                // Neither the read nor the write is given a cancellation token.
                while ((read = await _stream.ReadAsync(buffer, CancellationToken.None)) > 0)
                {
                    await stream.WriteAsync(buffer.AsMemory(0, read));
                    totalSent += read;
                    // Reports the running total, not the chunk size. A 150000-byte file reports
                    // 65536, then 131072, then 150000.
                    _progress.Report(totalSent);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // A stream that cannot report its length gives -1 and false, meaning the length is
                // unknown.
                try { length = _stream.Length; return true; }
                catch { length = -1; return false; }
            }

            protected override void Dispose(bool disposing)
            {
                // The content owns the stream, so disposing it closes the file.
                if (disposing) _stream.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
