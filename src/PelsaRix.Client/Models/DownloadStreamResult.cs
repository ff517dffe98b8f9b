/*
 * Wraps an HTTP response together with its content stream so both are disposed together. It also
 * copies Content-Length and the media type from the response headers.
 */
using System;
using System.IO;
using System.Net.Http;

namespace PelsaRix.Client.Models
{
    public sealed class DownloadStreamResult : IDisposable
    {
        private readonly HttpResponseMessage _response;

        internal DownloadStreamResult(
            HttpResponseMessage response,
            Stream contentStream)
        {
            _response = response ?? throw new ArgumentNullException(nameof(response));
            ContentStream = contentStream ?? throw new ArgumentNullException(nameof(contentStream));

            // If the content has no headers, ContentLength and ContentType stay null.
            if (response.Content?.Headers != null)
            {
                ContentLength = response.Content.Headers.ContentLength;
                ContentType = response.Content.Headers.ContentType?.MediaType;
            }
        }

        /// <summary>
        /// Binary response stream.
        /// </summary>
        public Stream ContentStream { get; }

        /// <summary>
        /// Content-Length from HTTP headers (if provided by server).
        /// </summary>
        public long? ContentLength { get; }

        /// <summary>
        /// Content-Type from HTTP headers.
        /// </summary>
        public string? ContentType { get; }

        public void Dispose()
        {
            // The stream is disposed first, then the response that produced it.
            ContentStream?.Dispose();
            _response?.Dispose();
        }
    }
}
