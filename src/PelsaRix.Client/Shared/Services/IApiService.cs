/*
 * Contract for posting data to a URL, with optional integer progress reporting and cancellation,
 * returning an ApiResponse.
 */
using PelsaRix.Client.Shared.Models;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix.Client.Shared.Services
{
    public interface IApiService
    {
        Task<ApiResponse> PostAsync(string url, object data, IProgress<int> progress = null, CancellationToken cancellationToken = default(CancellationToken));
        
       
    }
}
