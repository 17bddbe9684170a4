using System;
using System.Net;

namespace BrineNo.Exceptions
{
    /// <summary>
    /// Raised by RequestHandler when the server answers with a status it does not handle itself.
    /// ErrorMessage holds the translated server error text, when the server sent one.
    /// </summary>
    public class HttpCodeException : Exception
    {
        public HttpCodeException(string message, HttpStatusCode statusCode) : this(message, statusCode, null)
        {
        }

        public HttpCodeException(string message, HttpStatusCode statusCode, string errorMessage) : base(message)
        {
            StatusCode = statusCode;
            ErrorMessage = errorMessage;
        }

        public HttpStatusCode StatusCode { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// Server errors (5xx), timeouts (408) and throttling (429) may pass on a second try; any
        /// other status, such as 400, 401 or 403, will not.
        /// </summary>
        public bool ShouldRetry
        {
            get
            {
                var code = (int)StatusCode;
                return code >= 500 || code == 408 || code == 429;
            }
        }
    }
}
