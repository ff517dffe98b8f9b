/*
 * Declares one cancellable call that fetches the current subscription, whose nullable result
 * callers must check.
 */
using PelsaRix.Shared.Domain.Subscriptions.DTO;
using PelsaRix.Shared.Domain.Subscriptions;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix.Client.ApiClients
{
    public interface ISubscriptionApiClient
    {
        Task<CurrentSubscriptionDto?> GetCurrentSubscriptionAsync(CancellationToken cancellationToken = default);
    }
}
