using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.DTO;
using PelsaRix.Shared.Models;
using Xunit;

namespace PelsaRix.Client.Tests
{
    /// <summary>
    /// Service requests against the stand-in: the upload with progress that the request pages
    /// use and the file rules checked before any upload. (The ticket without a file, through
    /// SupportTicketService, is in SupportTests.)
    /// </summary>
    [Collection("StandIn")]
    public class ServiceRequestTests : IDisposable
    {
        private readonly StandInServer _server;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "pelsarix-requests-" + Guid.NewGuid().ToString("N"));

        public ServiceRequestTests(StandInServer server)
        {
            _server = server;
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task AnUploadWithAFileCreatesTheTicketWithThatFileAndProgressReachesHundred()
        {
            await _server.SignInNewUserAsync();
            var content = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
            var path = WriteFile("stock.bin", content);
            var percents = new List<int>();

            // Joined as RequestEcuOriFilesViewModel joins it: the bearer token on the client.
            var client = new ProgressHttpClient(new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(120),
                DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", TokenStore.GetAccessToken()) }
            });
            using (var response = await client.PostWithFileProgressAndRefreshAsync(
                ConstantsComon.HomeApiUrl + "/api/Support/upload-ticket",
                form => AddTicketFields(form, "Request ORI file", "ORI File Request"),
                path,
                fileFieldName: "File",
                progressCallback: (percent, message, bytesSent, totalBytes) => { lock (percents) percents.Add(percent); }))
            {
                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
                Assert.Equal("success", JsonConvert.DeserializeObject<UploadResponse>(await response.Content.ReadAsStringAsync()).Status);
            }

            Assert.Equal(100, percents.Last());
            Assert.Equal(percents.OrderBy(p => p), percents);

            var ticket = (await GetTicketsAsync()).Single();
            Assert.Equal("ORI File Request", ticket.ProductName);
            Assert.EndsWith("stock.bin", ticket.ClientFileUrl);
            using (var download = await new ApiService(TokenStore.GetAccessToken()).GetWithRefreshAsync(ticket.ClientFileUrl, HttpCompletionOption.ResponseContentRead, CancellationToken.None))
            {
                Assert.Equal(content, await download.Content.ReadAsByteArrayAsync());
            }
        }

        [Fact]
        public async Task AnUploadRefusedWithAStaleTokenRefreshesTheSessionAndSendsAllFilesAgain()
        {
            await _server.SignInNewUserAsync();
            var eeprom = WriteFile("eeprom.bin", new byte[3000]);
            var flash = WriteFile("flash.bin", new byte[9000]);
            var progress = new List<long>();

            // The page's token is no longer valid, so the first send gets 401 and the form is built
            // again after the refresh; the progress runs over both files together.
            var client = new ProgressHttpClient(new HttpClient());
            using (var response = await client.PostMultipartWithProgressAsync(
                path: "/api/Support/upload-ticket",
                bearerToken: "stale-token",
                fileField: "File",
                filePaths: new[] { eeprom, flash },
                formFields: form => AddTicketFields(form, "MD1 IMMO OFF", "MD1 IMMO OFF"),
                onProgress: (percent, message, bytesSent, totalBytes) => { lock (progress) progress.Add(bytesSent); }))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }

            Assert.Equal(12000, progress.Last());
            var ticket = (await GetTicketsAsync()).Single();
            Assert.Equal("MD1 IMMO OFF", ticket.ProductName);
            Assert.EndsWith("eeprom.bin", ticket.ClientFileUrl);
        }

        [Theory]
        [InlineData("map.bin", null)]
        [InlineData("MAP.ORI", null)]
        [InlineData("readout", null)]
        [InlineData("tool.exe", "not allowed for security reasons")]
        [InlineData("macro.xlsm", "not allowed for security reasons")]
        [InlineData("notes.docx", "is not supported")]
        [InlineData("stage1..bin", "invalid characters")]
        [InlineData("map<1>.bin", "invalid characters")]
        public void FileValidationAllowsListedTypesAndRefusesDangerousTypesAndUnsafeNames(string name, string expectedError)
        {
            var result = new FileValidationService().ValidateFile(WriteFile(name, new byte[] { 1, 2, 3 }));

            Assert.Equal(expectedError == null, result.IsValid);
            if (expectedError != null)
                Assert.Contains(expectedError, result.ErrorMessage);
        }

        [Fact]
        public void FileValidationRefusesMissingEmptyAndOversizedFilesAndAcceptsExactlyTwentyMegabytes()
        {
            var validation = new FileValidationService();
            var limit = 20L * 1024 * 1024;

            Assert.Equal("No file selected.", validation.ValidateFile(" ").ErrorMessage);
            Assert.Equal("File not found.", validation.ValidateFile(Path.Combine(_folder, "gone.bin")).ErrorMessage);
            Assert.StartsWith("File is empty", validation.ValidateFile(WriteFile("empty.bin", new byte[0])).ErrorMessage);
            Assert.True(validation.ValidateFile(WriteSizedFile("limit.bin", limit)).IsValid);
            Assert.StartsWith("File is too large", validation.ValidateFile(WriteSizedFile("over.bin", limit + 1)).ErrorMessage);
        }

        private static void AddTicketFields(MultipartFormDataContent form, string subject, string operation)
        {
            form.Add(new StringContent("client"), "ClientId");
            form.Add(new StringContent(subject), "Subject");
            form.Add(new StringContent("Ecu: MD1CS001"), "Message");
            form.Add(new StringContent(operation), "Operations");
        }

        private static async Task<List<TicketViewModel>> GetTicketsAsync()
        {
            var json = await new ApiService(TokenStore.GetAccessToken()).GetStringOrThrowAsync(ConstantsComon.Api.TicketApi);
            return JsonConvert.DeserializeObject<PaginatedResponse<TicketViewModel>>(json).Items;
        }

        private string WriteFile(string name, byte[] content)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A file of that length without writing its bytes.
        /// </summary>
        private string WriteSizedFile(string name, long length)
        {
            var path = Path.Combine(_folder, name);
            using (var stream = new FileStream(path, FileMode.Create))
            {
                stream.SetLength(length);
            }
            return path;
        }
    }
}
