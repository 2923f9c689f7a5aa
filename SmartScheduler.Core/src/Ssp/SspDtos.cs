using System.Text.Json.Serialization;

namespace SmartScheduler.Core.Ssp;

// Request and response bodies of the SSP portal API. The client writes request bodies with the
// property names as declared and reads responses case-insensitively, so only the names that differ
// from the C# names by more than case carry [JsonPropertyName].

public record SspLoginRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("token_name")] string TokenName);

public record SspLoginResponse(SspUser? User);

public record SspUserMeResponse(SspUser? User);

public record SspUser(
    int Id,
    string? Email,
    [property: JsonPropertyName("access_token")] string? AccessToken,
    IReadOnlyList<SspAccessToken>? Tokens);

/// <summary>One of the user's access tokens, as /users/me lists them.</summary>
public record SspAccessToken(int Id, string? Name);

public record SspFolderRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("parentId")] int? ParentId);

public record SspFolderResponse(SspFolder? Folder);

public record SspFolder(int Id, string? Name, string? Hash, [property: JsonPropertyName("parent_id")] int? ParentId);

public record SspFileEntryResponse(SspFileEntry? FileEntry);

/// <summary>A file the portal stores: Name is the name shown, FileName the name on the portal's disk.</summary>
public record SspFileEntry(
    int Id,
    string? Name,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("file_size")] long? FileSize,
    string? Hash,
    [property: JsonPropertyName("parent_id")] int? ParentId);

public record SspSpaceUsageResponse(long Used, long? Available);

public record SspErrorResponse(string? Message);
