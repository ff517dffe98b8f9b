using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.Models.Auth;
using PelsaRix.Client.Services;
using PelsaRix.Client.Services.Versioning;
using PelsaRix.Client.Shared.Exceptions;
using PelsaRix.Client.State;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Domain.Subscriptions;
using Xunit;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;

namespace PelsaRix.Client.Tests
{
    /// <summary>
    /// The account jobs against the stand-in: sign-up with verification, the version gate, token
    /// refresh and session expiry, and the subscription state.
    /// </summary>
    [Collection("StandIn")]
    public class AccountTests
    {
        private static int _emailCounter;
        private readonly StandInServer _server;

        public AccountTests(StandInServer server)
        {
            _server = server;
        }

        private async Task<string> ReadCodeAsync(string identifier)
        {
            var json = await _server.Http.GetStringAsync(_server.Url + "/stub/verification-code?identifier=" + Uri.EscapeDataString(identifier));
            return (string)JObject.Parse(json)["code"];
        }

        [Fact]
        public async Task SignUpSendsACodeThatVerifiesTheAccountAndResendWaitsForTheCooldown()
        {
            var auth = new AuthApiClient();
            var n = System.Threading.Interlocked.Increment(ref _emailCounter);
            var email = $"signup{n}@example.com";

            var registered = await auth.RegisterAsync(new CustomerRegistrationRequest
            {
                Name = "Jane",
                PhoneNumber = "+3362" + n.ToString("D7"),
                Email = email,
                Password = "Secret123!",
                WorkshopName = "Bench"
            });
            Assert.True(registered.Success);
            Assert.True(registered.RequiresVerification);
            Assert.StartsWith("s*", registered.MaskedEmail);
            Assert.EndsWith("@example.com", registered.MaskedEmail);

            // A resend right after registration falls inside the cooldown (429 with the wait).
            var resend = await auth.ResendVerificationAsync(new ResendVerificationRequest { Identifier = email });
            Assert.False(resend.Success);
            Assert.InRange(resend.SecondsRemaining ?? 0, 1, 120);

            var code = await ReadCodeAsync(email);
            var wrongCode = code == "000000" ? "111111" : "000000";

            // A wrong code is refused with a message and leaves the account unverified.
            var refused = await auth.VerifyEmailAsync(new VerifyEmailRequest { Identifier = email, Code = wrongCode });
            Assert.False(refused.Success);
            Assert.False(string.IsNullOrWhiteSpace(refused.Message));

            var verified = await auth.VerifyEmailAsync(new VerifyEmailRequest { Identifier = email, Code = code });
            Assert.True(verified.Success);
        }

        [Fact]
        public async Task ARegistrationTheServerRejectsReturnsItsFirstFieldErrorAsTheMessage()
        {
            var auth = new AuthApiClient();

            var response = await auth.RegisterAsync(new CustomerRegistrationRequest
            {
                Name = "Jane",
                PhoneNumber = "+33630000001",
                Password = "abc"
            });

            Assert.False(response.Success);
            Assert.Equal("Password must be at least 6 characters long.", response.Message);
        }

        [Theory]
        [InlineData("1.0.0", "1.0.0", true, false, null)]
        [InlineData("1.0.0", "1.2.0", true, true, null)]
        [InlineData("2.0.0", "2.0.0", false, false, "client_below_min_version")]
        public async Task TheVersionGateComparesTheClientWithTheServersMinimumAndLatest(
            string minClientVersion, string latestAppVersion, bool compatible, bool updateAvailable, string failureCode)
        {
            await _server.PostJsonAsync("/stub/settings", new { MinClientVersion = minClientVersion, LatestAppVersion = latestAppVersion });
            try
            {
                var result = await ApiVersionGateService.CheckCompatibilityAsync(ConstantsComon.AppVersion);

                Assert.Equal(compatible, result.IsCompatible);
                Assert.Equal(updateAvailable, result.IsUpdateAvailable);
                Assert.Equal(failureCode, result.FailureCode);
                Assert.Equal(minClientVersion, result.MinClientVersion);
                if (updateAvailable)
                {
                    Assert.Equal(latestAppVersion, result.LatestAppVersion);
                    Assert.False(string.IsNullOrWhiteSpace(result.UpdatePageUrl));
                }
            }
            finally
            {
                await _server.PostJsonAsync("/stub/settings", new { MinClientVersion = "1.0.0", LatestAppVersion = "1.0.0" });
            }
        }

        [Fact]
        public async Task A401RefreshesTheTokensOnceAndRetries()
        {
            await _server.SignInNewUserAsync();
            var refreshToken = TokenStore.GetRefreshToken();
            // An access token the server doesn't know, as after its expiry.
            TokenStore.SaveTokens("expired-access-token", refreshToken, DateTime.UtcNow, TokenStore.GetRefreshTokenExpiresAtUtc());

            var json = await new ApiService(TokenStore.GetAccessToken()).GetStringOrThrowAsync(ConstantsComon.HomeApiUrl + "/api/subscriptions/current");

            Assert.Contains("effectivePlanTier", json, StringComparison.OrdinalIgnoreCase);
            Assert.NotEqual("expired-access-token", TokenStore.GetAccessToken());
            Assert.NotEqual(refreshToken, TokenStore.GetRefreshToken());
            Assert.False(SessionExpiredHandler.IsSessionExpired);
        }

        [Fact]
        public async Task ARefusedOrExpiredRefreshTokenEndsTheSessionAndMarksASignedInOneExpired()
        {
            try
            {
                // Refused by the server.
                TokenStore.SaveTokens("expired-access-token", "unknown-refresh-token", DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
                SessionState.IsActivated = true;

                var ex = await Assert.ThrowsAsync<ApiException>(() =>
                    new ApiService(TokenStore.GetAccessToken()).GetStringOrThrowAsync(ConstantsComon.HomeApiUrl + "/api/subscriptions/current"));

                Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
                Assert.Equal(string.Empty, TokenStore.GetAccessToken());
                Assert.Equal(string.Empty, TokenStore.GetRefreshToken());
                Assert.False(SessionState.IsActivated);
                Assert.True(SessionExpiredHandler.IsSessionExpired);

                // Expired on this side, before sign-in (a silent restore): ended without asking
                // the server, and no signed-in session to mark expired.
                SessionExpiredHandler.Reset();
                await _server.SignInNewUserAsync();
                TokenStore.SaveTokens(TokenStore.GetAccessToken(), TokenStore.GetRefreshToken(), DateTime.UtcNow, DateTime.UtcNow.AddSeconds(-1));

                Assert.False(await RefreshCoordinator.TryRefreshAsync());
                Assert.Equal(string.Empty, TokenStore.GetRefreshToken());
                Assert.False(SessionExpiredHandler.IsSessionExpired);
            }
            finally
            {
                SessionExpiredHandler.Reset();
            }
        }

        [Fact]
        public async Task TheSubscriptionStateComesFromTheServerIntoTheSession()
        {
            var phone = await _server.SignInNewUserAsync();
            await _server.PostJsonAsync("/stub/users/plan", new { Identifier = phone, Plan = "Pro" });

            var service = new SubscriptionStateService(new SubscriptionApiClient());
            await service.LoadSubscriptionStateAsync();

            Assert.Equal(PlanTier.Pro, SessionState.CurrentSubscription?.EffectivePlanTier);
            Assert.NotNull(SessionState.ToolInfos);
        }
    }
}
