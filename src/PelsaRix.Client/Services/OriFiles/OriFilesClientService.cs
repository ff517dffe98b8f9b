/*
 * Calls the server to search ORI files, list categories and download a file, and turns failed
 * responses into exceptions. Each instance fixes one JWT when it is built and creates two
 * ApiService objects from it. The IApiService one is used only for search, and the other handles
 * categories and downloads. A download returns a live response stream and hands its HTTP response
 * to the caller. On a 403 it may raise SubscriptionRequiredException and also starts a background
 * refresh of the subscription state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PelsaRix.Shared.Constants;
using PelsaRix.Client.Models;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Shared.Domain.OriFiles.DTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OriFileSearchRequest = PelsaRix.Shared.Domain.OriFiles.DTO.OriFileSearchRequest;

namespace PelsaRix.Client.Services.OriFiles
{
    /// <summary>
    /// سرویس سمت کلاینت برای همهٔ عملیات مربوط به جستجو و دانلود فایل‌های ORI.
    /// </summary>
    public class OriFilesClientService
    {
        private readonly string _jwtToken;
        private readonly IApiService _apiService;
        /// <summary>
        /// Used for categories and downloads, while search goes through _apiService; both are built
        /// from the same token.
        /// </summary>
        private readonly ApiService _refreshApiService;

        public OriFilesClientService()
        {
            // The token is read from TokenStore only here, so an instance keeps the token that was
            // current when it was created.
            _jwtToken = TokenStore.GetAccessToken();
            _apiService = new ApiService(_jwtToken);
            _refreshApiService = new ApiService(_jwtToken);
        }

        public OriFilesClientService(string jwtToken)
        {
            _jwtToken = jwtToken;
            _apiService = new ApiService(_jwtToken);
            _refreshApiService = new ApiService(_jwtToken);
        }

        /// <summary>
        /// جستجوی فایل‌های ORI بر اساس شماره پارت و سایر فیلترها.
        /// </summary>
        public async Task<OriFileSearchResult> SearchAsync(OriFileSearchRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            request.Normalize();

            var response = await _apiService.PostAsync(
                ConstantsComon.Api.OriFilesSearchUrl,
                request,
                null,
                cancellationToken);

            // A null response and an unsuccessful result both raise InvalidOperationException. The
            // server's result text is the message, falling back to the localized
            // SearchFailedMessage when the response is null, and any original exception becomes
            // the inner one.
            if (response == null || !response.ApiResultSuccess)
            {
                var ex = response?.OriginalException;
                throw new InvalidOperationException(
                    response?.ApiResultStr ?? Resources.Strings.Strings.SearchFailedMessage,
                    ex);
            }

            return JsonConvert.DeserializeObject<OriFileSearchResult>(response.ApiResultStr);
        }

        /// <summary>
        /// دریافت لیست دسته‌بندی‌های فایل ORI.
        /// </summary>
        public async Task<List<CategoryDto>> GetCategoriesAsync()
        {
            var categoriesUrl = ConstantsComon.HomeApiUrl + "/api/categories";
            // No cancellation token is passed, so the caller cannot cancel this request.
            var jsonStr = await _refreshApiService.GetStringOrThrowAsync(categoriesUrl, default(CancellationToken));
            return JsonConvert.DeserializeObject<List<CategoryDto>>(jsonStr);
        }

        /// <summary>
        /// دریافت استریم دانلود یک فایل ORI.
        /// </summary>
        public async Task<DownloadStreamResult> GetDownloadStreamAsync(int fileId, CancellationToken cancellationToken = default)
        {
            // Ids of zero or below are rejected before any request is made; for example, fileId 0
            // throws ArgumentOutOfRangeException.
            if (fileId <= 0) throw new ArgumentOutOfRangeException(nameof(fileId));

            // For fileId 42 the URL is the download base URL followed by /42.
            var url = $"{ConstantsComon.Api.OriFilesDownloadUrl}/{fileId}";

            HttpResponseMessage? response = null;
            try
            {
                // ResponseHeadersRead lets the call return once the headers arrive, so the file
                // body is streamed instead of buffered first.
                response = await _refreshApiService.GetWithRefreshAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read first so it can be parsed for a subscription error
                    // and also appended to the final exception message.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        // فقط وقتی سرویس Subscription در DI وجود دارد تازه‌سازی انجام می‌شود.
                        if (ServiceLocator.IsRegistered<ISubscriptionStateService>())
                        {
                            var subState = ServiceLocator.Get<ISubscriptionStateService>();
                            // Refresh the subscription state without waiting for it
                            _ = subState.RefreshSubscriptionStateAsync();
                        }

                        // اگر دانلود به دلیل محدودیت Subscription مسدود شده باشد، تلاش به parsing پیام.
                        try
                        {
                            // Only a body whose first character is '{' is parsed; leading
                            // whitespace or any other text skips straight to the generic error.
                            if (!string.IsNullOrWhiteSpace(errorContent) && errorContent.StartsWith("{"))
                            {
                                var bodyObj = JObject.Parse(errorContent);
                                if (bodyObj != null && (string?)bodyObj["error"] == "SubscriptionRequired")
                                {
                                    throw new PelsaRix.Client.Shared.Exceptions.SubscriptionRequiredException(
                                        (string?)bodyObj["message"] ?? Resources.Strings.Strings.DownloadFailed,
                                        (string?)bodyObj["requiredAccessLevel"]);
                                }
                            }
                        }
                        catch (PelsaRix.Client.Shared.Exceptions.SubscriptionRequiredException)
                        {
                            // Rethrown so the catch-all below does not swallow the subscription
                            // error.
                            throw;
                        }
                        catch
                        {
                            // in case of parsing error, we should not take down the flow.
                        }
                    }

                    // Every other failure ends here, including a 403 without a
                    // SubscriptionRequired body; for example, a 404 yields the DownloadFailed
                    // text, then (404), then the body.
                    throw new InvalidOperationException($"{Resources.Strings.Strings.DownloadFailed} ({(int)response.StatusCode}). {errorContent}");
                }

                var contentStream = await response.Content.ReadAsStreamAsync();
                var result = new DownloadStreamResult(response, contentStream);
                // Clearing the local hands the response to the result, so the finally block leaves
                // it open while the stream is read; on every error path the finally disposes it.
                response = null;
                return result;
            }
            finally
            {
                response?.Dispose();
            }
        }

    }
}
