using System.Net;
using System.Text.Json;

namespace SmartScheduler.Core.Ssp
{
    /// <summary>
    /// Raised when the remote SSP API returns a non-success status, or when the response
    /// body cannot be parsed the way we expect. Carries the HTTP status and (when available)
    /// the parsed error envelope so callers can map specific codes onto user-friendly messages.
    /// </summary>
    public class SspApiException : Exception
    {
        /// <summary>
        /// Status of the failing response, or the success status when a 2xx body lacked an expected
        /// field.
        /// </summary>
        public HttpStatusCode StatusCode { get; }
        /// <summary>
        /// Null whenever the error body was not JSON or the response succeeded but was incomplete.
        /// </summary>
        public SspErrorResponse? ErrorBody { get; }

        public SspApiException(string message, HttpStatusCode status, SspErrorResponse? body, Exception? inner = null)
            : base(message, inner)
        {
            StatusCode = status;
            ErrorBody = body;
        }
    }
}
