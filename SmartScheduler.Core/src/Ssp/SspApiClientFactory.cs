/*
 * Builds SSP API clients, each over an HttpClient taken from the named "Ssp" client of the
 * injected factory. Create, CreateTus and CreateS3Multipart all pass through ConfigureHttp, which
 * sets the base address, a JSON Accept header and an optional bearer token. Each call creates a
 * new HttpClient, so headers set for one client do not carry over to another.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace SmartScheduler.Core.Ssp
{
    public class SspApiClientFactory : ISspApiClientFactory
    {
        private readonly IHttpClientFactory _httpFactory;
        private readonly ILoggerFactory _loggers;

        public SspApiClientFactory(IHttpClientFactory httpFactory, ILoggerFactory loggers)
        {
            _httpFactory = httpFactory;
            _loggers = loggers;
        }

        public SspApiClient Create(string baseUrl, string? accessToken = null)
        {
            var http = ConfigureHttp(baseUrl, accessToken);
            return new SspApiClient(http);
        }

        public TusUploadClient CreateTus(string baseUrl, string accessToken)
        {
            var http = ConfigureHttp(baseUrl, accessToken);
            return new TusUploadClient(http, _loggers.CreateLogger<TusUploadClient>());
        }

        public S3MultipartUploadClient CreateS3Multipart(string baseUrl, string accessToken)
        {
            var apiHttp = ConfigureHttp(baseUrl, accessToken);
            // This second client comes from the "SspR2" name and skips ConfigureHttp, so it gets
            // no base address, Accept header or bearer token here.
            var r2Http = _httpFactory.CreateClient("SspR2");
            return new S3MultipartUploadClient(apiHttp, r2Http, _loggers.CreateLogger<S3MultipartUploadClient>());
        }

        private HttpClient ConfigureHttp(string baseUrl, string? accessToken)
        {
            var http = _httpFactory.CreateClient("Ssp");
            // Request paths are relative and the base address ends in "/", so a path in the base
            // URL, such as /ssp, is kept as their prefix.
            http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            // Clearing first leaves JSON as the only Accept value.
            http.DefaultRequestHeaders.Accept.Clear();
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // A null or empty token sends no Authorization header.
            if (!string.IsNullOrEmpty(accessToken))
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return http;
        }
    }
}
