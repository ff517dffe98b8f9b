/*
 * Sends a byte array as an HTTP body in 4 KB writes, passing bytes sent and the total to a
 * callback as the upload proceeds, while TryComputeLength gives the body length up front.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace PelsaRix.Client.Shared.Services
{
    /// <summary>
    /// Custom HttpContent that reports upload progress as chunks are written to the stream.
    /// </summary>
    internal class ProgressableByteArrayContent : HttpContent
    {
        private readonly byte[] _content;
        private readonly Action<long, long> _progressCallback;
        private const int BufferSize = 4096; // 4 KB buffer

        public ProgressableByteArrayContent(byte[] content, Action<long, long> progressCallback)
        {
            _content = content;
            _progressCallback = progressCallback;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            long totalBytes = _content.Length;
            var bytesSent = 0L;
            var lastReportedPercent = -1;

            var offset = 0;
            // For an empty array the loop is skipped, so no division by a zero total happens and
            // only the final call runs, reporting 0 of 0.
            while (offset < _content.Length)
            {
                var count = Math.Min(BufferSize, _content.Length - offset);
                await stream.WriteAsync(_content, offset, count);
                bytesSent += count;

                // Report progress (throttled to avoid UI spam - only update on percent change)
                var currentPercent = (int)((bytesSent * 100) / totalBytes);
                // The callback fires only when the whole-number percent changes; 10,000 bytes go
                // out as 4096, 4096 and 1808, reporting 40, 81 and 100.
                if (currentPercent != lastReportedPercent)
                {
                    lastReportedPercent = currentPercent;
                    _progressCallback?.Invoke(bytesSent, totalBytes);
                }

                offset += BufferSize;
            }

            // Ensure final 100% progress is reported
            _progressCallback?.Invoke(totalBytes, totalBytes);
        }

        /// <summary>
        /// Returning the exact array length lets the request carry a known Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _content.Length;
            return true;
        }
    }
}
