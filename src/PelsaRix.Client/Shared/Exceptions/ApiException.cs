/*
 * Holds the details of a failed HTTP call. One constructor records a server reply with its status
 * code and body. The other records a call that failed before any reply, marking it as a transport
 * error with no status or body.
 */
using System;
using System.Net;
using System.Net.Http;

namespace PelsaRix.Client.Shared.Exceptions
{
    public class ApiException : HttpRequestException
    {
        private readonly HttpStatusCode? _statusCode;

        public HttpStatusCode? StatusCode => _statusCode;
        public string Endpoint { get; }
        public string ResponseBody { get; }
        public bool IsTransportError { get; }

        /// <summary>
        /// Used when a response arrived: IsTransportError stays false and the response body is kept
        /// for callers to inspect.
        /// </summary>
        public ApiException(HttpStatusCode statusCode, string endpoint, string responseBody, string message, Exception innerException = null)
            : base(message, innerException)
        {
            _statusCode = statusCode;
            Endpoint = endpoint;
            ResponseBody = responseBody;
            IsTransportError = false;
        }

        public ApiException(string endpoint, string message, Exception innerException)
            : base(message, innerException)
        {
            _statusCode = null;
            Endpoint = endpoint;
            ResponseBody = null;
            IsTransportError = true;
        }
    }
}
