using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using PelsaRix.Shared.Constants;

namespace PelsaRix.Client.Shared.Services
{
    /// <summary>
    /// Multipart uploads whose file parts report progress as they are written
    /// (ProgressableByteArrayContent). The request goes through ApiService, so a 401 refreshes the
    /// session once and the form is built again for the retry. Progress is reported as
    /// (percent, "sent / total" sizes, bytes sent, total bytes) over all files together.
    /// </summary>
    public class ProgressHttpClient
    {
        private readonly HttpClient _httpClient;

        /// <param name="httpClient">Gives the bearer token (its Authorization header) and the timeout.</param>
        public ProgressHttpClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Posts the form fields and one file to a full URL with the client's bearer token.
        /// </summary>
        public Task<HttpResponseMessage> PostWithFileProgressAndRefreshAsync(
            string url,
            Action<MultipartFormDataContent> addFormFields,
            string filePath,
            string fileFieldName = "File",
            Action<int, string, long, long> progressCallback = null,
            CancellationToken pageToken = default)
        {
            return PostFilesAsync(url, _httpClient.DefaultRequestHeaders.Authorization?.Parameter, addFormFields,
                new[] { filePath }, fileFieldName, progressCallback, pageToken);
        }

        /// <summary>
        /// Posts the form fields and one file to a path of the API (ApiConfig.ApiPaths) with the
        /// given token.
        /// </summary>
        public Task<HttpResponseMessage> PostMultipartWithProgressAsync(
            string path,
            string bearerToken,
            string fileField,
            string filePath,
            Action<MultipartFormDataContent> formFields,
            Action<int, string, long, long> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            return PostMultipartWithProgressAsync(path, bearerToken, fileField, new[] { filePath }, formFields, onProgress, cancellationToken);
        }

        /// <summary>
        /// As above with several files, each a part under the same field name.
        /// </summary>
        public Task<HttpResponseMessage> PostMultipartWithProgressAsync(
            string path,
            string bearerToken,
            string fileField,
            IReadOnlyList<string> filePaths,
            Action<MultipartFormDataContent> formFields,
            Action<int, string, long, long> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            return PostFilesAsync(ConstantsComon.HomeApiUrl + path, bearerToken, formFields, filePaths, fileField, onProgress, cancellationToken);
        }

        private async Task<HttpResponseMessage> PostFilesAsync(
            string url,
            string bearerToken,
            Action<MultipartFormDataContent> addFormFields,
            IReadOnlyList<string> filePaths,
            string fileFieldName,
            Action<int, string, long, long> progressCallback,
            CancellationToken cancellationToken)
        {
            // The files are read once; a retry after a refresh sends the same bytes again.
            var files = new List<KeyValuePair<string, byte[]>>();
            foreach (var filePath in filePaths)
            {
                files.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(filePath), await File.ReadAllBytesAsync(filePath, cancellationToken)));
            }
            var totalBytes = files.Sum(f => (long)f.Value.Length);

            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                if (_httpClient.Timeout != Timeout.InfiniteTimeSpan)
                    timeoutCts.CancelAfter(_httpClient.Timeout);

                return await new ApiService(bearerToken).SendWithRefreshAsync(() =>
                {
                    var form = new MultipartFormDataContent();
                    addFormFields?.Invoke(form);

                    long sentBefore = 0;
                    foreach (var file in files)
                    {
                        var offset = sentBefore;
                        var content = new ProgressableByteArrayContent(file.Value, (sent, total) =>
                            Report(progressCallback, offset + sent, totalBytes));
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        form.Add(content, fileFieldName, file.Key);
                        sentBefore += file.Value.Length;
                    }
                    return new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
                }, timeoutCts.Token);
            }
        }

        private static void Report(Action<int, string, long, long> progressCallback, long bytesSent, long totalBytes)
        {
            if (progressCallback == null)
                return;

            var percent = totalBytes == 0 ? 100 : (int)(bytesSent * 100 / totalBytes);
            progressCallback(percent, $"{FormatSize(bytesSent)} / {FormatSize(totalBytes)}", bytesSent, totalBytes);
        }

        /// <summary>
        /// E.g. 512 gives "512 B", 1536 gives "1.5 KB", 3,250,000 gives "3.1 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:0.#} KB";
            return $"{bytes / (1024.0 * 1024.0):0.#} MB";
        }
    }
}
