using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.Exceptions;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.DTO;
using PelsaRix.Shared.Enums;
using Xunit;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;

namespace PelsaRix.Client.Tests
{
    /// <summary>
    /// Support error classification (no server needed). Messages are compared with each other, not
    /// with resource texts, as another test class switches the language in parallel.
    /// </summary>
    public class SupportErrorHelperTests
    {
        private static ApiException Status(HttpStatusCode code) => new ApiException(code, "/x", "", $"{(int)code} {code}");

        private static string ResponseMessage(HttpStatusCode code, string serverText = null) =>
            SupportErrorHelper.GetResponseMessage(new HttpResponseMessage(code), serverText);

        [Fact]
        public void StatusCodesAreClassifiedWithTheGatewayCodesBeforeOtherServerErrors()
        {
            var unauthorized = new InvalidOperationException("wrapped", Status(HttpStatusCode.Unauthorized));
            Assert.True(SupportErrorHelper.IsUnauthorizedError(unauthorized));
            Assert.False(SupportErrorHelper.IsNetworkError(unauthorized));
            Assert.Equal(ResponseMessage(HttpStatusCode.Unauthorized), SupportErrorHelper.GetUserFriendlyMessage(unauthorized));

            Assert.Equal(ResponseMessage(HttpStatusCode.NotFound), SupportErrorHelper.GetUserFriendlyMessage(Status(HttpStatusCode.NotFound)));

            var unavailable = SupportErrorHelper.GetUserFriendlyMessage(Status(HttpStatusCode.ServiceUnavailable));
            var serverError = SupportErrorHelper.GetUserFriendlyMessage(Status(HttpStatusCode.InternalServerError));
            Assert.NotEqual(unavailable, serverError);
            Assert.Equal(ResponseMessage(HttpStatusCode.BadGateway), unavailable);
            Assert.Equal(ResponseMessage(HttpStatusCode.NotImplemented), serverError);
        }

        [Fact]
        public void TransportFailuresTimeoutsAndUserCancellationAreToldApart()
        {
            var lostConnection = new HttpRequestException("send failed", new SocketException((int)SocketError.ConnectionRefused));
            var transport = new ApiException("/x", "no answer", lostConnection);
            Assert.True(SupportErrorHelper.IsNetworkError(lostConnection));
            Assert.True(SupportErrorHelper.IsNetworkError(transport));
            Assert.False(SupportErrorHelper.IsNetworkError(Status(HttpStatusCode.BadRequest)));

            var timeout = new TaskCanceledException("timed out");
            Assert.True(SupportErrorHelper.IsTimeoutError(timeout));
            Assert.False(SupportErrorHelper.IsNetworkError(timeout));

            using (var cts = new CancellationTokenSource())
            {
                cts.Cancel();
                var cancelled = new OperationCanceledException(cts.Token);
                Assert.True(SupportErrorHelper.IsUserCancellation(cancelled, cts.Token));
                Assert.False(SupportErrorHelper.IsTimeoutError(cancelled, cts.Token));
                Assert.Null(SupportErrorHelper.GetUserFriendlyMessage(cancelled, cts.Token));
            }

            Assert.NotEqual(SupportErrorHelper.GetUserFriendlyMessage(timeout), SupportErrorHelper.GetUserFriendlyMessage(lostConnection));
        }

        [Fact]
        public void TheServerTextIsShownOnlyWhenTheStatusHasNoMessageOfItsOwn()
        {
            Assert.Equal("Bad subject", ResponseMessage(HttpStatusCode.BadRequest, "Bad subject"));
            Assert.Equal(ResponseMessage(HttpStatusCode.BadRequest, " "), ResponseMessage(HttpStatusCode.Conflict, null));
            Assert.NotEqual("Bad subject", ResponseMessage(HttpStatusCode.NotFound, "Bad subject"));
            Assert.NotEqual("Bad subject", ResponseMessage(HttpStatusCode.InternalServerError, "Bad subject"));
        }

        [Fact]
        public async Task ServerDetailsComeFromAJsonBodyElseTheFallback()
        {
            async Task<string> Extract(string body, string mediaType) =>
                await SupportErrorHelper.ExtractServerDetailsAsync(
                    new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent(body, Encoding.UTF8, mediaType) },
                    "Failed");

            Assert.Equal("Ticket is closed", await Extract("{\"message\":\"Ticket is closed\"}", "application/json"));
            Assert.Equal("Invalid id", await Extract("{\"title\":\"Invalid id\",\"status\":400}", "application/problem+json"));
            Assert.Equal("Failed", await Extract("Subject is required.", "text/plain"));
            Assert.Equal("Failed", await Extract("", "text/plain"));
            Assert.Equal("Failed", await Extract("[1,2]", "application/json"));
        }
    }

    /// <summary>
    /// The support jobs' API calls, made through the client's own classes the way the view models
    /// make them, against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class SupportTests
    {
        private readonly StandInServer _server;

        public SupportTests(StandInServer server)
        {
            _server = server;
        }

        private static string TicketUrl(int id, string rest = "") => $"{ConstantsComon.HomeApiUrl}/api/Support/tickets/{id}{rest}";

        private static async Task<T> GetAsync<T>(string url)
        {
            return JsonConvert.DeserializeObject<T>(await new ApiService(TokenStore.GetAccessToken()).GetStringOrThrowAsync(url));
        }

        /// <summary>Creates a ticket through SupportTicketService as the request pages do; returns its id.</summary>
        private static async Task<int> CreateTicketAsync(string message, CancellationToken pageToken = default)
        {
            using (var response = await new SupportTicketService().SendSupportTicketAsync(
                "client-1", "Request ORI file", message, ConstantsComon.Api.SupportApiUrlUploadTicket,
                new List<string> { "ORI File Request" }, pageToken: pageToken))
            {
                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
                return (int)Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync())["ticketId"];
            }
        }

        /// <summary>A reply as TicketDetailViewModel.SendReply builds it.</summary>
        private static async Task<HttpResponseMessage> SendReplyAsync(int ticketId, string text, string attachmentPath)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, TicketUrl(ticketId, "/reply"));
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(text ?? ""), "content");
            if (attachmentPath != null)
            {
                var fileContent = new StreamContent(File.OpenRead(attachmentPath));
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                form.Add(fileContent, "attachment", Path.GetFileName(attachmentPath));
            }
            request.Content = form;
            return await new ApiService(TokenStore.GetAccessToken()).SendWithRefreshAsync(request, CancellationToken.None);
        }

        [Fact]
        public async Task ANewTicketIsListedNewestFirstWithItsEcuInfoAndOperations()
        {
            await _server.SignInNewUserAsync();
            var older = await CreateTicketAsync("Brand: Audi\nModel: A4\nEcu: Bosch\nEcu: EDC17");
            var newer = await CreateTicketAsync("No details");

            var page = await GetAsync<PaginatedResponse<TicketViewModel>>($"{ConstantsComon.Api.TicketApi}?page=1&pageSize=50");
            Assert.Equal(new[] { newer, older }, page.Items.Select(t => t.Id));
            Assert.Equal(1, page.TotalPages);

            var ticket = await GetAsync<TicketViewModel>(TicketUrl(older));
            Assert.Equal("Request ORI file", ticket.Title);
            Assert.Equal(TicketStatus.Open, ticket.Status);
            Assert.True(ticket.CanReply && ticket.CanClose);
            Assert.Empty(await GetAsync<List<TicketMessageViewModel>>(TicketUrl(older, "/messages/client")));
            Assert.Equal("ORI File Request", Assert.Single(await GetAsync<List<TicketOperationViewModel>>(TicketUrl(older, "/operations"))).Name);

            var ecu = await GetAsync<TicketEcuInfoViewModel>(TicketUrl(older, "/ecu-info"));
            Assert.Equal(("Audi", "A4", "Bosch", "EDC17"), (ecu.VehicleBrand, ecu.VehicleModel, ecu.EcuBrand, ecu.EcuModel));
            // No ECU record: TicketDetailViewModel.LoadEcuInfo keeps EcuInfo unset for a blank or null body.
            var none = await new ApiService(TokenStore.GetAccessToken()).GetStringOrThrowAsync(TicketUrl(newer, "/ecu-info"));
            Assert.True(string.IsNullOrWhiteSpace(none) || none == "null");
        }

        [Fact]
        public async Task TheTicketServiceHonoursThePageTokenAndTheListPages()
        {
            await _server.SignInNewUserAsync();
            using (var cts = new CancellationTokenSource())
            {
                cts.Cancel();
                var ex = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CreateTicketAsync("Cancelled", cts.Token));
                Assert.True(SupportErrorHelper.IsUserCancellation(ex, cts.Token));
            }

            for (var i = 0; i < 3; i++)
                await CreateTicketAsync("Ticket " + i);

            var second = await GetAsync<PaginatedResponse<TicketViewModel>>($"{ConstantsComon.Api.TicketApi}?page=2&pageSize=2");
            Assert.Equal(3, second.TotalCount);
            Assert.Equal(2, second.TotalPages);
            Assert.Single(second.Items);
        }

        [Fact]
        public async Task AReplyWithAnAttachmentAppearsAndCanBeDownloaded()
        {
            await _server.SignInNewUserAsync();
            var id = await CreateTicketAsync("Please check");
            var path = Path.Combine(Path.GetTempPath(), $"pelsarix-reply-{Guid.NewGuid():N}.bin");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
            try
            {
                using (var response = await SendReplyAsync(id, "  Here is the dump  ", path))
                    Assert.True(response.IsSuccessStatusCode);

                var message = Assert.Single(await GetAsync<List<TicketMessageViewModel>>(TicketUrl(id, "/messages/client")));
                Assert.Equal("Here is the dump", message.Content);
                Assert.False(message.IsFromAdmin);
                Assert.True(message.HasAttachment);
                Assert.Equal((Path.GetFileName(path), 4L), (message.AttachmentName, message.AttachmentSize.Value));

                // As TicketDetailViewModel.DownloadFileAsync fetches it: the absolute URL with the bearer.
                using (var download = await new ApiService(TokenStore.GetAccessToken()).GetClient().GetAsync(message.AttachmentUrl, HttpCompletionOption.ResponseHeadersRead))
                    Assert.Equal(new byte[] { 1, 2, 3, 4 }, await download.Content.ReadAsByteArrayAsync());
            }
            finally
            {
                File.Delete(path);
            }

            using (var empty = await SendReplyAsync(id, " ", null))
            {
                Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
                Assert.NotEqual("Failed to send message", await SupportErrorHelper.ExtractServerDetailsAsync(empty, "Failed to send message"));
            }
        }

        [Fact]
        public async Task ASupportReplyShowsInTheSyncStatusAndAClosedTicketTakesNoReply()
        {
            await _server.SignInNewUserAsync();
            var id = await CreateTicketAsync("Please check");
            var before = (await GetAsync<TicketSyncStatusDto>($"{ConstantsComon.HomeApiUrl}/api/Support/sync-status")).Tickets.Single(t => t.TicketId == id);
            Assert.Null(before.LastAdminMessageId);

            var form = new MultipartFormDataContent { { new StringContent("Solution attached"), "content" }, { new ByteArrayContent(new byte[] { 9 }), "attachment", "solution.bin" } };
            using (var stubReply = await _server.Http.PostAsync($"{_server.Url}/stub/tickets/{id}/reply", form))
                Assert.True(stubReply.IsSuccessStatusCode);

            var after = (await GetAsync<TicketSyncStatusDto>($"{ConstantsComon.HomeApiUrl}/api/Support/sync-status")).Tickets.Single(t => t.TicketId == id);
            Assert.NotNull(after.LastAdminMessageId);
            Assert.Equal(TicketStatus.Replied, after.Status);
            Assert.True(after.UpdatedAt >= before.UpdatedAt);
            var admin = Assert.Single(await GetAsync<List<TicketMessageViewModel>>(TicketUrl(id, "/messages/client")));
            Assert.True(admin.IsFromAdmin && admin.HasAttachment);

            // As TicketDetailViewModel.CloseTicket posts it.
            var api = new ApiService(TokenStore.GetAccessToken());
            using (var close = await api.SendWithRefreshAsync(HttpMethod.Post, TicketUrl(id, "/close"), null, CancellationToken.None))
                Assert.True(close.IsSuccessStatusCode);

            var closed = await GetAsync<TicketViewModel>(TicketUrl(id));
            Assert.Equal(TicketStatus.Closed, closed.Status);
            Assert.False(closed.CanReply || closed.CanClose);
            using (var again = await api.SendWithRefreshAsync(HttpMethod.Post, TicketUrl(id, "/close"), null, CancellationToken.None))
                Assert.Equal("This ticket is already closed.", await SupportErrorHelper.ExtractServerDetailsAsync(again, "Failed to close ticket"));
        }

        [Fact]
        public async Task TheBalanceIsZeroUntilCreditIsAddedAndTransactionsArePaged()
        {
            var phone = await _server.SignInNewUserAsync();
            var balanceUrl = ConstantsComon.HomeApiUrl + "/api/Credit/balance";
            Assert.Equal(0m, (await GetAsync<ClientBalanceViewModel>(balanceUrl)).Balance);

            await _server.PostJsonAsync("/stub/users/credit", new { Identifier = phone, Amount = 20m, Description = "Top-up" });
            await _server.PostJsonAsync("/stub/users/credit", new { Identifier = phone, Amount = -7.5m, Description = "Ticket 1" });

            var balance = await GetAsync<ClientBalanceViewModel>(balanceUrl);
            Assert.Equal((12.5m, "EUR"), (balance.Balance, balance.Currency));

            var page = await GetAsync<PaginatedResponse<CreditTransactionViewModel>>(ConstantsComon.HomeApiUrl + "/api/Credit/transactions?page=1&pageSize=20");
            Assert.Equal(2, page.TotalCount);
            var newest = page.Items.First();
            Assert.Equal(("Ticket 1", -7.5m, 12.5m), (newest.Description, newest.Amount, newest.BalanceAfter));

            var sync = await GetAsync<TicketSyncStatusDto>($"{ConstantsComon.HomeApiUrl}/api/Support/sync-status");
            Assert.Equal(12.5m, sync.Balance);
        }
    }
}
