namespace SmartScheduler.Core.Ssp;

/// <summary>
/// Hands out SSP clients bound to one portal and, when given, one access token.
/// </summary>
public interface ISspApiClientFactory
{
    SspApiClient Create(string baseUrl, string? accessToken = null);
    TusUploadClient CreateTus(string baseUrl, string accessToken);
    S3MultipartUploadClient CreateS3Multipart(string baseUrl, string accessToken);
}
