namespace SmartScheduler.Core.Ssp;

/// <summary>
/// Outcome of an SSP upload.
/// </summary>
public record SspUploadResult(
    bool Success,
    int? FileEntryId,
    string? FileEntryHash,
    long? FileSizeBytes,
    string? ErrorMessage,
    bool CompletionUnknown = false);
