using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.Exceptions;
using PelsaRix.Shared.Constants;
using Xunit;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;

namespace PelsaRix.Client.Tests
{
    [Collection("StandIn")]
    public class ApiServiceTests
    {
        private readonly StandInServer _server;

        public ApiServiceTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public async Task ANonSuccessStatusThrowsApiExceptionWithThatStatus()
        {
            TokenStore.ClearTokens();
            var api = new ApiService(TokenStore.GetAccessToken());

            var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetStringOrThrowAsync(ConstantsComon.HomeApiUrl + "/api/subscriptions/current"));

            Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        }
    }
}
