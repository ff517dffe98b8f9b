using PelsaRix.Client.Shared.Services;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix.Client.Services
{
    /// <summary>
    /// Service responsible for sending support tickets.
    /// </summary>
    public class SupportTicketService
    {
        /// <summary>
        /// Sends a support ticket with optional operations.
        /// </summary>
        public async Task<HttpResponseMessage> SendSupportTicketAsync(
            string clientId,
            string subject,
            string message,
            string apiUrl,
            List<string> operations = null,
            CancellationToken pageToken = default)
        {
            // Create backend API Service with JWT Token
            var api = new ApiService(TokenStore.GetAccessToken());

            // Add a 120-second timeout so the UI never freezes indefinitely
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(pageToken))
            {
                // The linked source cancels when the caller's token does or after 120 seconds,
                // whichever comes first.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(120));

                // The response is returned undisposed, so the caller owns it and must dispose it.
                return await api.PostMultipartWithRefreshAsync(apiUrl, form =>
                {
                    form.Add(new StringContent(clientId), "ClientId");
                    form.Add(new StringContent(subject), "Subject");
                    form.Add(new StringContent(message), "Message");
                    // Each operation is added as its own repeated "Operations" part. A null or
                    // empty list sends no such field.
                    if (operations != null)
                    {
                        foreach (var op in operations)
                            form.Add(new StringContent(op), "Operations");
                    }
                }, timeoutCts.Token);
            }
        }
    }
}
