using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using PelsaRix.Client.Services;
using PelsaRix.Shared.Models;
using Xunit;

namespace PelsaRix.Client.Tests
{
    /// <summary>
    /// Starts the API stand-in in-process on a free loopback port and points the client's
    /// PELSARIX_API_URL setting at it. Tests that talk to the API join the "StandIn" collection,
    /// so they share it and run one at a time.
    /// </summary>
    public sealed class StandInServer : IAsyncLifetime
    {
        private static int _userCounter;
        private WebApplication _app;

        public string Url { get; private set; }
        public HttpClient Http { get; } = new HttpClient();

        public async Task InitializeAsync()
        {
            _app = PelsaRix.StubApi.Program.CreateApp(new[] { "--urls", "http://127.0.0.1:0" });
            await _app.StartAsync();
            Url = _app.Urls.First().TrimEnd('/');
            Environment.SetEnvironmentVariable("PELSARIX_API_URL", Url);
        }

        public async Task DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        /// <summary>
        /// Posts JSON to a stand-in endpoint (those under /stub/ are for tests only).
        /// </summary>
        public async Task<string> PostJsonAsync(string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await Http.PostAsync(Url + path, content))
            {
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{path}: {(int)response.StatusCode} {text}");
                return text;
            }
        }

        /// <summary>
        /// Registers a new user (phone only, usable at once), signs in as the client does and keeps
        /// the tokens in TokenStore. Returns the phone number, the user's identifier.
        /// </summary>
        public async Task<string> SignInNewUserAsync()
        {
            var phone = "+3361" + Interlocked.Increment(ref _userCounter).ToString("D7");
            await PostJsonAsync("/api/auth/register", new { Name = "Test", PhoneNumber = phone, Password = "Secret123!", WorkshopName = "Bench" });
            var json = await PostJsonAsync("/api/auth/login", new User { PhoneNumber = phone, Password = "Secret123!", AppVersion = PelsaRix.Shared.Constants.ConstantsComon.AppVersion });
            var auth = JsonConvert.DeserializeObject<AuthResponse>(json);
            TokenStore.SaveTokens(auth.Token, auth.RefreshToken, auth.AccessTokenExpiresAtUtc, auth.RefreshTokenExpiresAtUtc);
            return phone;
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInServer>
    {
    }
}
