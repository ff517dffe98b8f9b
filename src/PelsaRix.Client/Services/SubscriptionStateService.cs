/*
 * Fetches the current subscription and the tool list from the server and stores them in the static
 * SessionState, whose setters raise StateChanged. Loading simply delegates to the refresh. A
 * refresh is skipped when one is already running or when no access token is stored. Each result is
 * written only if the token still matches the one read at the start, so data fetched for a session
 * that ended meanwhile is dropped.
 */
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Client.State;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Domain.Subscriptions.DTO;
using PelsaRix.Shared.Domain.Tools.DTO;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;

namespace PelsaRix.Client.Services
{
    /// <summary>
    /// Manages subscription plan state and its refreshes.
    /// </summary>
    public class SubscriptionStateService : ISubscriptionStateService
    {
        private readonly ISubscriptionApiClient _apiClient;
        /// <summary>
        /// Set for the duration of a refresh, so a second call made meanwhile returns at once
        /// instead of waiting for the first.
        /// </summary>
        private bool _isRefreshing;

        public SubscriptionStateService(ISubscriptionApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }


        /// <inheritdoc/>
        public async Task LoadSubscriptionStateAsync()
        {
            await RefreshSubscriptionStateAsync();
        }


        /// <inheritdoc/>
        public async Task RefreshSubscriptionStateAsync()
        {
            if (_isRefreshing)
                return;

            // Captured so that each write below can be compared with the token that is current
            // when its response arrives.
            var tokenAtStart = TokenStore.GetAccessToken();
            if (string.IsNullOrEmpty(tokenAtStart))
                return;

            _isRefreshing = true;
            try
            {
                // ── Subscription ──────────────────────────────────────────────────
                try
                {
                    var subscription = await _apiClient.GetCurrentSubscriptionAsync();

                    // Ensure the session is still the same before updating
                    if (TokenStore.GetAccessToken() == tokenAtStart)
                        SessionState.CurrentSubscription = subscription;
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("RefreshSubscriptionStateAsync (Subscription)", ex);
                }

                // ── Connection Tools ──────────────────────────────────────────────────
                try
                {
                    var api = new ApiService("");
                    var urlTool = ConstantsComon.HomeApiUrl + "/api/tools";
                    var responseToolJson = await api.GetStringOrThrowAsync(urlTool);

                    // A deserialization error is caught below as well, which leaves ToolInfos as
                    // it was.
                    if (TokenStore.GetAccessToken() == tokenAtStart)
                        SessionState.ToolInfos = JsonConvert.DeserializeObject<System.Collections.Generic.List<ToolInfoDto>>(responseToolJson);
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("RefreshSubscriptionStateAsync (Tools)", ex);
                }
            }
            finally
            {
                // Reset in finally so that an unexpected exception cannot leave every later
                // refresh skipped.
                _isRefreshing = false;
            }
        }
    }
}
