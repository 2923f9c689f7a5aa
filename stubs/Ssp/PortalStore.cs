// A stand-in for the SSP file portal: what it holds — users' access tokens, uploads in progress and
// the stored files (bytes on disk, with their real size and SHA-256 hash).

using System.Security.Cryptography;

namespace Stubs.Ssp;

/// <summary>A file the portal stores. Path is the file on the stand-in's disk; Via is "tus" or "s3".</summary>
public sealed record StoredFile(int Id, string Owner, string Name, int? ParentId, string Path, long Size, string Hash, string Via);

internal sealed record AccessToken(int Id, string Value, string Email, string Name);

/// <summary>An upload in progress: tus (Length known, Offset growing) or S3 multipart (parts, then the object).</summary>
internal sealed class PendingUpload
{
    public required string Key { get; init; }
    public required string Owner { get; init; }
    public required string Path { get; init; }
    public long Length { get; init; }
    public long Offset { get; set; }
    public string Name { get; init; } = "";
    public int? ParentId { get; init; }
    public string? DuplicateStrategy { get; init; }
    public bool Assembled { get; set; }
}

internal sealed class PortalStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, AccessToken> _tokens = new();
    private readonly Dictionary<string, PendingUpload> _uploads = new();
    private readonly List<StoredFile> _files = new();
    private int _nextTokenId;
    private int _nextFileId;

    public PortalStore(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(System.IO.Path.Combine(folder, "files"));
        Directory.CreateDirectory(System.IO.Path.Combine(folder, "uploads"));
    }

    public string Folder { get; }

    public IReadOnlyList<StoredFile> Files { get { lock (_gate) return _files.ToList(); } }

    public AccessToken Issue(string email, string name)
    {
        lock (_gate)
        {
            var token = new AccessToken(++_nextTokenId, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), email, name);
            _tokens[token.Value] = token;
            return token;
        }
    }

    public string? EmailOf(string? tokenValue)
    {
        lock (_gate) return tokenValue is not null && _tokens.TryGetValue(tokenValue, out var t) ? t.Email : null;
    }

    public List<AccessToken> TokensOf(string email)
    {
        lock (_gate) return _tokens.Values.Where(t => t.Email == email).OrderBy(t => t.Id).ToList();
    }

    public bool Revoke(string email, int tokenId)
    {
        lock (_gate)
        {
            var token = _tokens.Values.FirstOrDefault(t => t.Id == tokenId && t.Email == email);
            return token is not null && _tokens.Remove(token.Value);
        }
    }

    public long UsedBy(string email)
    {
        lock (_gate) return _files.Where(f => f.Owner == email).Sum(f => f.Size);
    }

    public PendingUpload Begin(string owner, long length, string name, int? parentId, string? duplicateStrategy)
    {
        var key = Guid.NewGuid().ToString("N");
        var upload = new PendingUpload
        {
            Key = key, Owner = owner, Path = System.IO.Path.Combine(Folder, "uploads", key), Length = length,
            Name = name, ParentId = parentId, DuplicateStrategy = duplicateStrategy,
        };
        File.WriteAllBytes(upload.Path, []);
        lock (_gate) _uploads[key] = upload;
        return upload;
    }

    public PendingUpload? Upload(string owner, string key)
    {
        lock (_gate) return _uploads.TryGetValue(key, out var u) && u.Owner == owner ? u : null;
    }

    /// <summary>
    /// Makes the upload's bytes a stored file. The strategy "replace" removes the owner's files of the
    /// same name in the same folder first; otherwise both are kept.
    /// </summary>
    public StoredFile Register(PendingUpload upload, string via, string name, int? parentId, string? duplicateStrategy)
    {
        var path = System.IO.Path.Combine(Folder, "files", upload.Key);
        File.Move(upload.Path, path);
        string hash;
        using (var stream = File.OpenRead(path))
            hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        lock (_gate)
        {
            _uploads.Remove(upload.Key);
            if (duplicateStrategy == "replace")
            {
                foreach (var old in _files.Where(f => f.Owner == upload.Owner && f.Name == name && f.ParentId == parentId).ToList())
                {
                    _files.Remove(old);
                    File.Delete(old.Path);
                }
            }
            var file = new StoredFile(++_nextFileId, upload.Owner, name, parentId, path, new FileInfo(path).Length, hash, via);
            _files.Add(file);
            return file;
        }
    }
}
