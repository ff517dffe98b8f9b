/*
 * Answers whether the machine has a network adapter up and whether the home API server responds,
 * without blocking the caller. IsServerReachableAsync checks adapters first. It then sends up to
 * two HEAD requests through one lazily created shared HttpClient, each cut off after eight
 * seconds, with a short pause between them. Every failure path logs and returns false instead of
 * throwing.
 */
using PelsaRix.Shared.Constants;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix.Client.Helper
{
    /// <summary>
    /// Lightweight HTTP-based server reachability check.
    /// NEVER call this from the UI thread — always use async and await.
    /// </summary>
    public static class NetworkService
    {
        /// <summary>
        /// One HttpClient serves all checks and is created on first use; Lazy's default mode keeps
        /// creation single even if two checks start at once.
        /// </summary>
        private static readonly Lazy<HttpClient> _pingClientLazy = new Lazy<HttpClient>(() =>
        {
            return new HttpClient();
        });


        private static HttpClient _pingClient
        {
            get
            {
                return _pingClientLazy.Value;
            }
        }
        /// <summary>
        /// Per-attempt limit, enforced by the CancellationTokenSource in TryReachServerOnceAsync.
        /// </summary>
        private const int TimeoutSeconds = 8;
        /// <summary>
        /// Extra attempts after the first, so 1 means two requests in total; worst case is about 8
        /// s + 0.8 s + 8 s, roughly 16.8 s, before false is returned.
        /// </summary>
        private const int RetryCount = 1;
        private const int RetryDelayMs = 800;

        public static bool IsNetworkAvailable()
        {
            try
            {
                // Only reports whether some interface is up; it says nothing about reaching the
                // server.
                var result = NetworkInterface.GetIsNetworkAvailable();
                AppLogger.Log($"NetworkService.IsNetworkAvailable: {result}");
                return result;
            }
            catch
            {
                AppLogger.Log("NetworkService.IsNetworkAvailable: false (exception)");
                return false;
            }
        }

        public static async Task<bool> IsServerReachableAsync()
        {
            // With no adapter up, false is returned at once instead of waiting for request
            // timeouts.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                AppLogger.Log("NetworkService.IsServerReachableAsync: false (no adapter)");
                return false;
            }

            for (int attempt = 0; attempt <= RetryCount; attempt++)
            {
                // The delay runs only before a retry, never before the first attempt.
                if (attempt > 0)
                {
                    AppLogger.Log($"NetworkService.IsServerReachableAsync: retrying (attempt {attempt + 1})");
                    await Task.Delay(RetryDelayMs).ConfigureAwait(false);
                }

                var reachable = await TryReachServerOnceAsync().ConfigureAwait(false);
                if (reachable)
                    return true;
            }

            AppLogger.Log("NetworkService.IsServerReachableAsync: false (all attempts failed)");
            return false;
        }

        private static async Task<bool> TryReachServerOnceAsync()
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds)))
            {
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Head, ConstantsComon.HomeApiUrl))
                    {
                        // HEAD with ResponseHeadersRead means only the status and headers are
                        // awaited; no body is downloaded.
                        using var response = await _pingClient.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            cts.Token).ConfigureAwait(false);

                        // Any status below 500 counts as reachable: a 404 or 401 still proves the
                        // server answered, while 500, 503 and other server errors count as down.
                        var reachable = (int)response.StatusCode < 500;
                        AppLogger.Log($"NetworkService.TryReachServerOnceAsync: {reachable} (HTTP {(int)response.StatusCode})");
                        return reachable;
                    }
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    // Only cancellation from this attempt's own timeout lands here; any other
                    // cancellation falls to the general handler below.
                    AppLogger.Log($"NetworkService.TryReachServerOnceAsync: false (timeout after {TimeoutSeconds}s)");
                    return false;
                }
                catch (HttpRequestException ex)
                {
                    AppLogger.Log($"NetworkService.TryReachServerOnceAsync: false (HttpRequestException: {ex.Message})");
                    return false;
                }
                catch (Exception ex)
                {
                    // Catches everything else as well, so a single attempt never throws to
                    // IsServerReachableAsync.
                    AppLogger.Log($"NetworkService.TryReachServerOnceAsync: false (exception: {ex.Message})");
                    return false;
                }
            }
        }
    }
}
