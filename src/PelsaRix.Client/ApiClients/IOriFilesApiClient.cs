using PelsaRix.Shared.Domain.OriFiles.DTO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelsaRix.Client.Models;
using OriFileSearchRequest = PelsaRix.Client.Models.OriFileSearchRequest;

namespace PelsaRix.Client.ApiClients
{
    /// <summary>
    /// Only search accepts a CancellationToken; a download can be cancelled only through the
    /// DownloadContext overload.
    /// </summary>
    public interface IOriFilesApiClient
    {
        /// <summary>
        /// Categories are fetched with no way to cancel.
        /// </summary>
        Task<List<CategoryDto>> GetCategoriesAsync();

        /// <summary>
        /// Paginated + filtered search.
        /// </summary>
        Task<OriSearchResultPage> SearchAsync(
            OriFileSearchRequest request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads the ORI file and writes it to disk.
        /// </summary>
        Task DownloadAsync(int fileId, string savePath);

        /// <summary>
        /// Downloads the ORI file with progress reporting and cancellation support.
        /// </summary>
        Task DownloadAsync(int fileId, string savePath, DownloadContext context);
    }
}
