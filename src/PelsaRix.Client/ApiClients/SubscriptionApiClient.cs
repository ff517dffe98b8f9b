/*
 * Fetches the current subscription from the home API. The constructor reads the access token from
 * TokenStore and hands it to one ApiService instance; GetCurrentSubscriptionAsync requests the
 * fixed subscriptions endpoint through it and deserializes the JSON body with Newtonsoft.Json.
 */
#region using

using System;
using PelsaRix.Client.Helper;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Domain.Subscriptions.DTO;
using Newtonsoft.Json;

#endregion

namespace PelsaRix.Client.ApiClients
{
    /// <summary>
    /// Client-side API client for subscription operations.
    /// </summary>
    public class SubscriptionApiClient : ISubscriptionApiClient
    {
        private readonly ApiService _apiService;

        public SubscriptionApiClient()
        {
            // Read once, here, so the token used is whatever TokenStore returned when this client
            // was constructed.
            var token = PelsaRix.Client.Services.TokenStore.GetAccessToken();
            _apiService = new ApiService(token);
        }

        public async System.Threading.Tasks.Task<CurrentSubscriptionDto> GetCurrentSubscriptionAsync(
            System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                var url = ConstantsComon.HomeApiUrl + "/api/subscriptions/current";
                var json = await _apiService.GetStringOrThrowAsync(url, cancellationToken);
                return JsonConvert.DeserializeObject<CurrentSubscriptionDto>(json);
            }
            catch (Exception ex)
            {
                // Any exception from the request or the deserialization is logged under this
                // method's name and rethrown with a bare throw, so the original stack trace is
                // kept.
                AppLogger.LogError("SubscriptionApiClient.GetCurrentSubscriptionAsync", ex);
                throw;
            }
        }
    }
}
