using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelsaRix.Client.Helper;
using PelsaRix.Client.State;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Models;

namespace PelsaRix.Client.Services
{
    /// <summary>
    /// Renews the session's tokens with the stored refresh token, one refresh at a time: callers
    /// that arrive while a refresh runs wait for it and share its outcome. A refresh token the
    /// server refuses ends the session (tokens cleared, session marked expired); a network failure
    /// leaves it as it is.
    /// </summary>
    public static class RefreshCoordinator
    {
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Raised once when a signed-in session ends because its refresh was refused; the app
        /// shows the session-expired message (MessageBoxHelper.ShowSessionExpired).
        /// </summary>
        public static event Action SessionExpired;

        public static async Task<bool> TryRefreshAsync()
        {
            var refreshToken = TokenStore.GetRefreshToken();
            if (string.IsNullOrWhiteSpace(refreshToken))
                return false;

            await _gate.WaitAsync();
            try
            {
                // Another caller renewed the tokens while this one waited.
                var current = TokenStore.GetRefreshToken();
                if (!string.Equals(current, refreshToken, StringComparison.Ordinal))
                    return !string.IsNullOrWhiteSpace(current);

                var expiresAt = TokenStore.GetRefreshTokenExpiresAtUtc();
                if (expiresAt.HasValue && expiresAt.Value <= DateTime.UtcNow)
                {
                    EndSession(refreshToken);
                    return false;
                }

                var body = JsonConvert.SerializeObject(new { RefreshToken = refreshToken });
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var response = await _httpClient.PostAsync(ConstantsComon.Api.UserApiUrlRefresh, content))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        AppLogger.Log("RefreshCoordinator", "Refresh token refused; the session has ended");
                        EndSession(refreshToken);
                        return false;
                    }
                    if (!response.IsSuccessStatusCode)
                        return false;

                    var auth = JsonConvert.DeserializeObject<AuthResponse>(await response.Content.ReadAsStringAsync());
                    if (auth == null || string.IsNullOrEmpty(auth.Token))
                        return false;

                    return TokenStore.SaveTokensIfRefreshTokenMatches(
                        refreshToken,
                        auth.Token,
                        auth.RefreshToken,
                        auth.AccessTokenExpiresAtUtc,
                        auth.RefreshTokenExpiresAtUtc);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                AppLogger.LogError("RefreshCoordinator.TryRefreshAsync", ex);
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Clears the tokens; a signed-in session is also marked expired (SessionExpiredHandler), so
        /// its pages show the expiry and lead back to sign-in. A silent restore that fails before
        /// sign-in marks nothing. A session renewed meanwhile is left alone.
        /// </summary>
        private static void EndSession(string refreshToken)
        {
            var wasSignedIn = SessionState.IsActivated;
            if (TokenStore.ClearTokensIfRefreshTokenMatches(refreshToken) && wasSignedIn && SessionExpiredHandler.ShowIfNeeded())
                SessionExpired?.Invoke();
        }
    }
}
