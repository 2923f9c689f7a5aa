// A stand-in for the SSP file portal: an ASP.NET Core minimal API on 127.0.0.1 serving the calls the
// Core's SspApiClient, TusUploadClient and S3MultipartUploadClient make — login, users/me,
// access-token delete, space-usage, bootstrap-data, the tus upload endpoints, the S3 multipart
// endpoints and a loopback "storage" endpoint for the signed part PUTs. Uploaded bytes are kept on
// disk. Tests start it with SspStandIn.StartAsync; Program.cs runs it by hand.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stubs.Ssp;

public sealed class SspStandInOptions
{
    /// <summary>0 takes a free port.</summary>
    public int Port { get; set; }

    /// <summary>The users who can log in: e-mail → password.</summary>
    public Dictionary<string, string> Users { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>bootstrap-data names an S3 backend (the multipart path) instead of a local one (tus).</summary>
    public bool S3Backend { get; set; }

    /// <summary>The space-usage "available" figure; null leaves it out.</summary>
    public long? Available { get; set; }

    public string OrganizationName { get; set; } = "Stand-in organisation";

    /// <summary>The organisation's licence expiry in bootstrap-data; null leaves it out.</summary>
    public DateTime? LicenseExpiresAt { get; set; }

    /// <summary>Where stored files go; null makes a temporary folder, deleted when the stand-in stops.</summary>
    public string? StorageFolder { get; set; }

    /// <summary>How long each tus chunk or S3 part is held before the portal answers.</summary>
    public TimeSpan ChunkDelay { get; set; }

    /// <summary>The sub-path the portal is hosted under, such as "/ssp"; "" serves it at the root.</summary>
    public string PathBase { get; set; } = "";
}

public sealed class SspStandIn : IAsyncDisposable
{
    public const string S3BackendId = "r2";

    private readonly WebApplication _app;
    private readonly PortalStore _store;
    private readonly bool _ownsFolder;
    private readonly string _pathBase;

    private SspStandIn(WebApplication app, PortalStore store, bool ownsFolder, string pathBase)
    {
        _app = app;
        _store = store;
        _ownsFolder = ownsFolder;
        _pathBase = pathBase;
    }

    /// <summary>http://127.0.0.1:PORT plus the path base — the SSP connection's base URL.</summary>
    public string BaseUrl => _app.Urls.First() + _pathBase;

    public string StorageFolder => _store.Folder;

    /// <summary>The files the portal holds now.</summary>
    public IReadOnlyList<StoredFile> Files => _store.Files;

    public static async Task<SspStandIn> StartAsync(SspStandInOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var folder = options.StorageFolder ?? Directory.CreateTempSubdirectory("ssp-standin-").FullName;
        var store = new PortalStore(folder);
        Map(app, store, options);
        await app.StartAsync();
        return new SspStandIn(app, store, options.StorageFolder is null, options.PathBase);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        if (_ownsFolder) Directory.Delete(_store.Folder, recursive: true);
    }

    private record LoginBody(string? Email, string? Password, [property: JsonPropertyName("token_name")] string? TokenName);
    private record UploadKeyBody(string UploadKey);
    private record CreateBody(string Filename, long Size, string BackendId, int? ParentId);
    private record SignBody(string UploadId, int[] PartNumbers);
    private record PartBody(int PartNumber, string Etag);
    private record CompleteBody(string UploadId, List<PartBody> Parts);
    private record EntryBody(string Key, string Filename, int? ParentId, string? DuplicateStrategy);

    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static object Entry(StoredFile f) => new
    {
        fileEntry = new { id = f.Id, name = f.Name, file_name = Path.GetFileName(f.Path), file_size = f.Size, hash = f.Hash, parent_id = f.ParentId },
    };

    private static void Map(WebApplication app, PortalStore store, SspStandInOptions options)
    {
        var signingKey = RandomNumberGenerator.GetBytes(32);
        string Sign(string uploadId, int part) =>
            Convert.ToHexStringLower(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes($"{uploadId}/{part}")));
        string UserOf(HttpContext ctx) => (string)ctx.Items["user"]!;

        var api = app.MapGroup(options.PathBase + "/api/v1");

        api.MapPost("/auth/login", (LoginBody body) =>
        {
            if (string.IsNullOrEmpty(body.Email) || string.IsNullOrEmpty(body.Password))
                return Error(422, "The email and password fields are required.");
            if (!options.Users.TryGetValue(body.Email, out var password) || password != body.Password)
                return Error(401, "These credentials do not match our records.");
            var token = store.Issue(body.Email, body.TokenName ?? "api");
            return Results.Json(new { user = new { id = UserId(body.Email), email = body.Email, access_token = token.Value } });
        });

        // Everything else needs "Authorization: Bearer <token>" of a token not revoked.
        var authed = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
            var email = header.StartsWith("Bearer ", StringComparison.Ordinal) ? store.EmailOf(header["Bearer ".Length..]) : null;
            if (email is null) return Error(401, "Unauthenticated.");
            ctx.HttpContext.Items["user"] = email;
            return await next(ctx);
        });

        authed.MapGet("/users/me", (HttpContext ctx) =>
        {
            var email = UserOf(ctx);
            var tokens = store.TokensOf(email).Select(t => new { id = t.Id, name = t.Name });
            return Results.Json(new { user = new { id = UserId(email), email, tokens } });
        });

        authed.MapDelete("/access-tokens/{tokenId:int}", (HttpContext ctx, int tokenId) =>
            store.Revoke(UserOf(ctx), tokenId) ? Results.NoContent() : Error(404, "Access token not found."));

        authed.MapGet("/user/space-usage", (HttpContext ctx) =>
            Results.Json(new { used = store.UsedBy(UserOf(ctx)), available = options.Available }));

        authed.MapGet("/bootstrap-data", () =>
        {
            var backend = options.S3Backend
                ? new { id = S3BackendId, driver = "s3", direct_upload = true }
                : new { id = "local", driver = "local", direct_upload = false };
            var data = new
            {
                uploading_types = new { ssp = new { backends = new[] { backend } } },
                user = new { organization = new { name = options.OrganizationName, license_expires_at = options.LicenseExpiresAt?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") } },
            };
            return Results.Json(new { data = JsonSerializer.Serialize(data) });
        });

        // ── tus 1.0.0 ────────────────────────────────────────────────────────
        authed.MapPost("/tus/upload", (HttpContext ctx) =>
        {
            var req = ctx.Request;
            if (req.Headers["Tus-Resumable"] != "1.0.0") return TusStatus(ctx, 412);
            if (!long.TryParse(req.Headers["Upload-Length"], out var length) || length < 0)
                return Error(400, "Upload-Length is required.");
            var meta = ParseMetadata(req.Headers["Upload-Metadata"].ToString());
            if (!meta.TryGetValue("filename", out var name) || name.Length == 0)
                return Error(422, "The filename metadata is required.");
            int? parentId = meta.TryGetValue("parentId", out var p) ? int.Parse(p) : null;
            var upload = store.Begin(UserOf(ctx), length, name, parentId, meta.GetValueOrDefault("duplicateStrategy"));
            ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
            return Results.Created($"{options.PathBase}/api/v1/tus/upload/{upload.Key}", (object?)null);
        });

        authed.MapMethods("/tus/upload/{key}", ["HEAD"], (HttpContext ctx, string key) =>
        {
            var upload = store.Upload(UserOf(ctx), key);
            if (upload is null) return TusStatus(ctx, 404);
            ctx.Response.Headers.CacheControl = "no-store";
            ctx.Response.Headers["Upload-Length"] = upload.Length.ToString();
            return TusStatus(ctx, 200, upload.Offset);
        });

        authed.MapPatch("/tus/upload/{key}", async (HttpContext ctx, string key) =>
        {
            var req = ctx.Request;
            var upload = store.Upload(UserOf(ctx), key);
            if (upload is null) return TusStatus(ctx, 404);
            if (req.ContentType != "application/offset+octet-stream") return TusStatus(ctx, 415);
            if (!long.TryParse(req.Headers["Upload-Offset"], out var offset) || offset != upload.Offset) return TusStatus(ctx, 409);
            if (offset + (req.ContentLength ?? 0) > upload.Length) return TusStatus(ctx, 413);
            await using (var file = new FileStream(upload.Path, FileMode.Append))
            {
                await req.Body.CopyToAsync(file);
                upload.Offset = file.Length;
            }
            await Task.Delay(options.ChunkDelay);
            return TusStatus(ctx, 204, upload.Offset);
        });

        authed.MapPost("/tus/entries", (HttpContext ctx, UploadKeyBody body) =>
        {
            var upload = store.Upload(UserOf(ctx), body.UploadKey);
            if (upload is null) return Error(404, "Upload not found.");
            if (upload.Offset != upload.Length) return Error(422, "The upload is not complete.");
            return Results.Json(Entry(store.Register(upload, "tus", upload.Name, upload.ParentId, upload.DuplicateStrategy)));
        });

        // ── S3 multipart ─────────────────────────────────────────────────────
        authed.MapPost("/s3/multipart/create", (HttpContext ctx, CreateBody body) =>
        {
            if (!options.S3Backend || body.BackendId != S3BackendId) return Error(422, "Unknown upload backend.");
            var upload = store.Begin(UserOf(ctx), body.Size, body.Filename, body.ParentId, null);
            Directory.CreateDirectory(upload.Path + ".parts");
            // S3 hands back an upload ID separate from the object key, but here both are the same
            // store key, so later calls work with either value.
            return Results.Json(new { key = upload.Key, uploadId = upload.Key });
        });

        authed.MapPost("/s3/multipart/batch-sign-part-urls", (HttpContext ctx, SignBody body) =>
        {
            if (store.Upload(UserOf(ctx), body.UploadId) is null) return Error(404, "Upload not found.");
            var origin = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            var urls = body.PartNumbers.Select(n => new
            {
                partNumber = n,
                url = $"{origin}/storage/{body.UploadId}/{n}?signature={Sign(body.UploadId, n)}",
            });
            return Results.Json(new { urls });
        });

        // The signed part PUTs: no API token, the signature in the URL is the permission.
        app.MapPut("/storage/{uploadId}/{partNumber:int}", async (HttpContext ctx, string uploadId, int partNumber, string? signature) =>
        {
            // Any integer part number is accepted here, while S3 takes only part numbers from 1 to
            // 10000.
            if (signature != Sign(uploadId, partNumber)) return Results.StatusCode(403);
            var partPath = Path.Combine(store.Folder, "uploads", uploadId + ".parts", partNumber.ToString());
            if (!Directory.Exists(Path.GetDirectoryName(partPath))) return Results.NotFound();
            await using (var file = File.Create(partPath))
                await ctx.Request.Body.CopyToAsync(file);
            await Task.Delay(options.ChunkDelay);
            ctx.Response.Headers.ETag = $"\"{PartHash(partPath)}\"";
            return Results.Ok();
        });

        authed.MapPost("/s3/multipart/complete", async (HttpContext ctx, CompleteBody body) =>
        {
            var upload = store.Upload(UserOf(ctx), body.UploadId);
            if (upload is null) return Error(404, "Upload not found.");
            var partsFolder = upload.Path + ".parts";
            // The parts are sorted here before they are checked, while S3's
            // CompleteMultipartUpload rejects a list that is not in ascending order. S3's minimum
            // part size of 5 MiB for every part but the last is not enforced either.
            var parts = body.Parts.OrderBy(p => p.PartNumber).ToList();
            var paths = parts.Select(p => Path.Combine(partsFolder, p.PartNumber.ToString())).ToList();
            for (int i = 0; i < parts.Count; i++)
            {
                if (!File.Exists(paths[i]) || PartHash(paths[i]) != parts[i].Etag.Trim('"'))
                    return Error(400, $"Part {parts[i].PartNumber} is missing or its ETag does not match.");
            }
            await using (var target = new FileStream(upload.Path, FileMode.Create))
            {
                foreach (var path in paths)
                {
                    await using var part = File.OpenRead(path);
                    await part.CopyToAsync(target);
                }
            }
            Directory.Delete(partsFolder, recursive: true);
            upload.Assembled = true;
            return Results.Json(new { location = upload.Key });
        });

        authed.MapPost("/s3/entries", (HttpContext ctx, EntryBody body) =>
        {
            var upload = store.Upload(UserOf(ctx), body.Key);
            if (upload is null || !upload.Assembled) return Error(422, "No completed upload under this key.");
            return Results.Json(Entry(store.Register(upload, "s3", body.Filename, body.ParentId, body.DuplicateStrategy)));
        });

        int UserId(string email) => options.Users.Keys.ToList().FindIndex(k => k.Equals(email, StringComparison.OrdinalIgnoreCase)) + 1;
    }

    private static IResult TusStatus(HttpContext ctx, int status, long? offset = null)
    {
        ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
        if (offset is long o) ctx.Response.Headers["Upload-Offset"] = o.ToString();
        return Results.StatusCode(status);
    }

    private static string PartHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(MD5.HashData(stream));
    }

    /// <summary>"key base64,key base64" → key → value.</summary>
    private static Dictionary<string, string> ParseMetadata(string header) =>
        header.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(pair => pair.Split(' ', 2))
            .ToDictionary(kv => kv[0], kv => kv.Length > 1 ? Encoding.UTF8.GetString(Convert.FromBase64String(kv[1])) : "");
}
