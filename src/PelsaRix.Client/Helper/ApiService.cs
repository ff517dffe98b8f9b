/*
 * Wraps HTTP GET and POST calls with timing logs and failure logging, and turns most failures into
 * a null result or an ApiException. Two lazily built, shared HttpClient instances differ only in
 * timeout. The long-timeout one serves general downloads and POSTs; the short one serves version
 * checks. The GET helpers return null on a non-2xx status or on any exception. PostAsync lets 400
 * and 429 bodies through for deserialization and throws for other failures. Every failure path
 * ends in LogHttpFailure, which strips the query and fragment from the URL before it is written to
 * the log.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRix.Client.Shared.Exceptions;
using System.Diagnostics;

namespace PelsaRix.Client.Helper
{
    public static class ApiService
    {
        /// <summary>
        /// Each client is created on first use and then reused by every later call of its kind; the
        /// download client gives each request 120 seconds, the version client 10 seconds.
        /// </summary>
        private static readonly Lazy<HttpClient> _downloadClientLazy = new Lazy<HttpClient>(() => CreateClient(120));
        private static readonly Lazy<HttpClient> _versionClientLazy = new Lazy<HttpClient>(() => CreateClient(10));

        private static HttpClient _downloadClient => _downloadClientLazy.Value;
        private static HttpClient _versionClient => _versionClientLazy.Value;

        /// <summary>
        /// The timeout applies to every request sent through the returned client.
        /// </summary>
        private static HttpClient CreateClient(int timeoutSeconds)
        {
            return new HttpClient() { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        }

        /// <summary>
        /// Returns the body as text only for a 2xx status; a non-2xx status, a timeout, a transport
        /// error or any other exception all yield null, so the return value alone does not tell
        /// these cases apart.
        /// </summary>
        public static async Task<string> GetStringAsync(string url)
        {
            HttpResponseMessage response = null;
            try
            {
                // GetAsync buffers the whole body by default, so DurationMs covers both the
                // headers and the content download.
                var sw = Stopwatch.StartNew();
                AppLogger.Log("ApiService", "API GET: " + url);
                // Use the download client (appropriate timeout)
                response = await _downloadClient.GetAsync(url);
                sw.Stop();
                AppLogger.Log("ApiService", "API GET " + url + " -> " + ((int)response.StatusCode).ToString() + " DurationMs=" + sw.ElapsedMilliseconds.ToString());
                if (!response.IsSuccessStatusCode)
                {
                    AppLogger.Log("ApiService", $"API GET http error ({(int)response.StatusCode} {response.ReasonPhrase}): " + url);
                    LogHttpFailure("GetStringAsync", url, response);
                    return null;
                }

                return await response.Content.ReadAsStringAsync();
            }
            catch (TaskCanceledException tce)
            {
                AppLogger.Log("ApiService", "API GET timeout/cancelled: " + url);
                LogHttpFailure("GetStringAsync", url, response, tce);
                return null;
            }
            catch (HttpRequestException hre)
            {
                AppLogger.Log("ApiService", "API GET transport/network error: " + url + " -> " + hre.Message);
                LogHttpFailure("GetStringAsync", url, response, hre);
                return null;
            }
            catch (Exception ex)
            {
                LogHttpFailure("GetStringAsync", url, response, ex);
                return null;
            }
        }

        /// <summary>
        /// Same null-on-failure contract as GetStringAsync, but on the 10-second client, so a slow
        /// version endpoint gives null quickly instead of holding the caller for two minutes.
        /// </summary>
        public static async Task<string> GetVersionStringAsync(string url)
        {
            HttpResponseMessage response = null;
            try
            {
                var sw = Stopwatch.StartNew();
                AppLogger.Log("ApiService", "API VERSION: " + url);
                response = await _versionClient.GetAsync(url);
                sw.Stop();
                AppLogger.Log("ApiService", "API VERSION " + url + " -> " + ((int)response.StatusCode).ToString() + " DurationMs=" + sw.ElapsedMilliseconds.ToString());
                if (!response.IsSuccessStatusCode)
                {
                    AppLogger.Log("ApiService", $"API VERSION http error ({(int)response.StatusCode} {response.ReasonPhrase}): " + url);
                    LogHttpFailure("GetVersionStringAsync", url, response);
                    return null;
                }

                return await response.Content.ReadAsStringAsync();
            }
            catch (TaskCanceledException tce)
            {
                AppLogger.Log("ApiService", "API VERSION timeout/cancelled: " + url);
                LogHttpFailure("GetVersionStringAsync", url, response, tce);
                return null;
            }
            catch (HttpRequestException hre)
            {
                AppLogger.Log("ApiService", "API VERSION transport/network error: " + url + " -> " + hre.Message);
                LogHttpFailure("GetVersionStringAsync", url, response, hre);
                return null;
            }
            catch (Exception ex)
            {
                LogHttpFailure("GetVersionStringAsync", url, response, ex);
                return null;
            }
        }

        /// <summary>
        /// Byte-array counterpart of GetStringAsync: only a 2xx status returns the body bytes, and
        /// every failure returns null.
        /// </summary>
        public static async Task<byte[]> GetByteArrayAsync(string url)
        {
            HttpResponseMessage response = null;
            try
            {
                var sw = Stopwatch.StartNew();
                AppLogger.Log("ApiService", "API GET bytes: " + url);
                response = await _downloadClient.GetAsync(url);
                sw.Stop();
                AppLogger.Log("ApiService", "API GET bytes " + url + " -> " + ((int)response.StatusCode).ToString() + " DurationMs=" + sw.ElapsedMilliseconds.ToString());
                if (!response.IsSuccessStatusCode)
                {
                    AppLogger.Log("ApiService", $"API GET bytes http error ({(int)response.StatusCode} {response.ReasonPhrase}): " + url);
                    LogHttpFailure("GetByteArrayAsync", url, response);
                    return null;
                }

                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (TaskCanceledException tce)
            {
                AppLogger.Log("ApiService", "API GET bytes timeout/cancelled: " + url);
                LogHttpFailure("GetByteArrayAsync", url, response, tce);
                return null;
            }
            catch (HttpRequestException hre)
            {
                AppLogger.Log("ApiService", "API GET bytes transport/network error: " + url + " -> " + hre.Message);
                LogHttpFailure("GetByteArrayAsync", url, response, hre);
                return null;
            }
            catch (Exception ex)
            {
                LogHttpFailure("GetByteArrayAsync", url, response, ex);
                return null;
            }
        }

        /// <summary>
        /// Serializes the payload to JSON and posts it. A 2xx, 400 or 429 response body is
        /// deserialized into TResponse. Any other status throws ApiException carrying the status,
        /// the URL and the raw body. Timeouts are rethrown unchanged, and transport errors are
        /// wrapped in ApiException.
        /// </summary>
        public static async Task<TResponse> PostAsync<TRequest, TResponse>(
            string url,
            TRequest payload)
            where TResponse : class
        {
            HttpResponseMessage response = null;
            try
            {
                // The stopwatch starts before serialization, so DurationMs here also includes the
                // time spent building the JSON body.
                var sw = Stopwatch.StartNew();
                AppLogger.Log("ApiService", "API POST: " + url);
                // Use the download client for POST as well (increased timeout)
                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                response = await _downloadClient.PostAsync(url, content);
                sw.Stop();
                AppLogger.Log("ApiService", "API POST " + url + " -> " + ((int)response.StatusCode).ToString() + " DurationMs=" + sw.ElapsedMilliseconds.ToString());

                // Treat success and typical client errors (400, 429) as valid response bodies we may want to deserialize
                if (!response.IsSuccessStatusCode &&
                    response.StatusCode != HttpStatusCode.BadRequest &&
                    response.StatusCode != HttpStatusCode.TooManyRequests)
                {
                    // The body is read before throwing so that it can be logged and handed to the
                    // caller inside the exception.
                    var error = await response.Content.ReadAsStringAsync();
                    AppLogger.Log("ApiService", "API POST failure response: " + error);
                    LogHttpFailure("PostAsync", url, response);
                    throw new ApiException(
                        response.StatusCode,
                        url,
                        error,
                        "Server error",
                        null);
                }

                var body = await response.Content.ReadAsStringAsync();

                // Only 400 and 429 reach this point with a non-success status; a 429 body goes
                // straight to the plain deserialization at the end.
                if (!response.IsSuccessStatusCode)
                {
                    AppLogger.Log("ApiService", "API POST returning validation error payload: " + body);
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        // This quick text check avoids parsing bodies that cannot hold a
                        // validation-problem shape; a body that has only "title" parses, but with
                        // no "errors" it falls through to plain deserialization.
                        if (body.Contains("\"errors\"") || body.Contains("\"title\""))
                        {
                            // If parsing fails or the errors object has an unexpected shape, the
                            // empty catch swallows it and the raw body is deserialized as-is.
                            try
                            {
                                var jObject = JObject.Parse(body);
                                if (jObject["errors"] != null && jObject["errors"].HasValues)
                                {
                                    // For {"errors":{"Email":["Required"]}}, the first First is
                                    // the Email property, the second is its array, and the third
                                    // is "Required", so firstErrorMsg becomes "Required".
                                    var firstErrorMsg = jObject["errors"].First?.First?.First?.ToString();
                                    if (!string.IsNullOrEmpty(firstErrorMsg))
                                    {
                                        // Writing Message and Success into the JSON lets a
                                        // TResponse with members of those names carry the first
                                        // validation message and a false success flag.
                                        jObject["Message"] = firstErrorMsg;
                                        jObject["Success"] = false;
                                        return jObject.ToObject<TResponse>();
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                // Deserialize even when StatusCode == 400 so the caller can read the payload
                return JsonConvert.DeserializeObject<TResponse>(body);
            }
            catch (TaskCanceledException tce)
            {
                // Timeouts are rethrown unchanged, so the caller sees a TaskCanceledException
                // rather than an ApiException.
                AppLogger.Log("ApiService", "API POST timeout: " + url);
                LogHttpFailure("PostAsync", url, response, tce);
                throw;
            }
            catch (HttpRequestException hre)
            {
                AppLogger.Log("ApiService", "API POST network error: " + url + " -> " + hre.Message);
                LogHttpFailure("PostAsync", url, response, hre);
                // Network failures reach the caller as ApiException, with the original
                // HttpRequestException kept as the inner exception.
                throw new ApiException(url, hre.Message, innerException: hre);
            }
            catch (Exception ex)
            {
                LogHttpFailure("PostAsync", url, response, ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other GET helpers, this returns the HttpResponseMessage even for a non-2xx
        /// status so the caller can inspect it; null comes back only when no response was obtained.
        /// The response is not disposed here.
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsync(string url)
        {
            HttpResponseMessage response = null;
            try
            {
                var sw = Stopwatch.StartNew();
                AppLogger.Log("ApiService", "API GET response: " + url);
                response = await _downloadClient.GetAsync(url);
                sw.Stop();
                AppLogger.Log("ApiService", "API GET response " + url + " -> " + ((int)response.StatusCode).ToString() + " DurationMs=" + sw.ElapsedMilliseconds.ToString());
                if (!response.IsSuccessStatusCode)
                {
                    // EnsureSuccessStatusCode serves only to produce an HttpRequestException for
                    // the log; it is caught at once, and the failed response is still returned.
                    try { response.EnsureSuccessStatusCode(); }
                    catch (HttpRequestException hre)
                    {
                        LogHttpFailure("GetAsync", url, response, hre);
                    }
                }
                return response;
            }
            catch (HttpRequestException hre)
            {
                AppLogger.Log("ApiService", "API GET response network error: " + url + " -> " + hre.Message);
                LogHttpFailure("GetAsync", url, response, hre);
                return null;
            }
            catch (TaskCanceledException tce)
            {
                AppLogger.Log("ApiService", "API GET response timeout: " + url);
                LogHttpFailure("GetAsync", url, response, tce);
                return null;
            }
            catch (Exception ex)
            {
                LogHttpFailure("GetAsync", url, response, ex);
                return null;
            }
        }

        /// <summary>
        /// A 400 response is logged as a warning with fixed text, and any exception is dropped.
        /// Everything else is logged as an error with ex. When ex is null, as for a plain non-2xx
        /// status, AppLogger writes an entry whose message is empty, and only this context carries
        /// the status.
        /// </summary>
        private static void LogHttpFailure(string operation, string url, HttpResponseMessage response, Exception ex = null)
        {
            var context = BuildHttpFailureContext(operation, url, response);
            if (response != null && response.StatusCode == HttpStatusCode.BadRequest)
            {
                AppLogger.LogWarning(context, "Expected validation failure");
                return;
            }

            AppLogger.LogError(context, ex);
        }

        private static string BuildHttpFailureContext(string operation, string url, HttpResponseMessage response)
        {
            var statusCode = response != null ? ((int)response.StatusCode).ToString() : "<none>";
            var endpoint = SanitizeEndpointForLog(url);
            return "ApiService." + operation + "(Operation=" + operation + ", Endpoint=" + endpoint + ", StatusCode=" + statusCode + ")";
        }

        private static string SanitizeEndpointForLog(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return "<null>";
            }

            var value = url;

            var queryIndex = value.IndexOf('?');
            if (queryIndex >= 0)
            {
                value = value.Substring(0, queryIndex);
            }

            // This runs on the already-cut value, so for "a#b?c" the query cut gives "a#b" and the
            // fragment cut then gives "a".
            var fragmentIndex = value.IndexOf('#');
            if (fragmentIndex >= 0)
            {
                value = value.Substring(0, fragmentIndex);
            }

            return value;
        }
    }
}
