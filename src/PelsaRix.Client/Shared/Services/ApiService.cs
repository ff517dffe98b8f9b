using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.Exceptions;
using PelsaRix.Client.Shared.Models;

namespace PelsaRix.Client.Shared.Services
{
    /// <summary>
    /// Authenticated API calls with the session's bearer token. A 401 answer triggers one token
    /// refresh through RefreshCoordinator and one retry with a rebuilt request; any other answer,
    /// and a 401 that the refresh could not cure, goes back to the caller.
    /// </summary>
    public class ApiService : IApiService
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        private string _jwt;
        private HttpClient _client;

        public ApiService(string jwt)
        {
            _jwt = jwt;
        }

        /// <summary>
        /// A client that sends this service's bearer token with every request.
        /// </summary>
        public HttpClient GetClient()
        {
            if (_client == null)
            {
                _client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
                if (!string.IsNullOrWhiteSpace(_jwt))
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _jwt);
            }
            return _client;
        }

        /// <summary>
        /// Posts data as JSON. Failures come back as an unsuccessful ApiResponse, never as an
        /// exception; a non-2xx status is carried as an ApiException in OriginalException.
        /// </summary>
        public async Task<ApiResponse> PostAsync(string url, object data, IProgress<int> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                using (var response = await SendCoreAsync(() =>
                {
                    var content = new ProgressableByteArrayContent(body, (sent, total) =>
                        progress?.Report(total == 0 ? 100 : (int)(sent * 100 / total)));
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                    return new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                }, HttpCompletionOption.ResponseContentRead, cancellationToken))
                {
                    var text = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                        return new ApiResponse { ApiResultSuccess = true, ApiResultStr = text };

                    return new ApiResponse
                    {
                        ApiResultSuccess = false,
                        ApiResultStr = string.IsNullOrWhiteSpace(text) ? null : text,
                        OriginalException = new ApiException(response.StatusCode, url, text, $"{(int)response.StatusCode} {response.ReasonPhrase}")
                    };
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("ApiService.PostAsync", ex);
                return new ApiResponse { ApiResultSuccess = false, ApiResultStr = null, OriginalException = ex };
            }
        }

        /// <summary>
        /// Returns the response body; a non-2xx status throws ApiException with that status.
        /// </summary>
        public async Task<string> GetStringOrThrowAsync(string url, CancellationToken cancellationToken = default)
        {
            using (var response = await GetWithRefreshAsync(url, HttpCompletionOption.ResponseContentRead, cancellationToken))
            {
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new ApiException(response.StatusCode, url, text, $"{(int)response.StatusCode} {response.ReasonPhrase}");
                return text;
            }
        }

        public Task<HttpResponseMessage> GetWithRefreshAsync(string url, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            return SendCoreAsync(() => new HttpRequestMessage(HttpMethod.Get, url), completionOption, cancellationToken);
        }

        public Task<HttpResponseMessage> SendWithRefreshAsync(HttpMethod method, string url, HttpContent content, CancellationToken cancellationToken)
        {
            return SendWithRefreshAsync(new HttpRequestMessage(method, url) { Content = content }, cancellationToken);
        }

        /// <summary>
        /// The content is buffered first, so the retry can send it again.
        /// </summary>
        public async Task<HttpResponseMessage> SendWithRefreshAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content != null)
                await request.Content.LoadIntoBufferAsync();

            var first = true;
            return await SendCoreAsync(() =>
            {
                if (first)
                {
                    first = false;
                    return request;
                }
                return new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content };
            }, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }

        public async Task<HttpResponseMessage> PostMultipartWithRefreshAsync(string url, Action<MultipartFormDataContent> buildForm, CancellationToken cancellationToken)
        {
            return await SendCoreAsync(() =>
            {
                var form = new MultipartFormDataContent();
                buildForm(form);
                return new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
            }, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }

        /// <summary>
        /// Sends the request that buildRequest makes; a 401 builds it again for the one retry, so
        /// content that is written only once (an upload reporting progress) is made fresh.
        /// </summary>
        public Task<HttpResponseMessage> SendWithRefreshAsync(Func<HttpRequestMessage> buildRequest, CancellationToken cancellationToken)
        {
            return SendCoreAsync(buildRequest, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }

        private async Task<HttpResponseMessage> SendCoreAsync(Func<HttpRequestMessage> buildRequest, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            var response = await SendOnceAsync(buildRequest(), completionOption, cancellationToken);
            if (response.StatusCode != HttpStatusCode.Unauthorized)
                return response;

            AppLogger.Log("ApiService", "401 from " + response.RequestMessage?.RequestUri + ", refreshing the session");
            if (!await RefreshCoordinator.TryRefreshAsync())
                return response;

            response.Dispose();
            _jwt = TokenStore.GetAccessToken();
            _client = null;
            return await SendOnceAsync(buildRequest(), completionOption, cancellationToken);
        }

        private Task<HttpResponseMessage> SendOnceAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(_jwt))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwt);
            return _httpClient.SendAsync(request, completionOption, cancellationToken);
        }
    }
}
