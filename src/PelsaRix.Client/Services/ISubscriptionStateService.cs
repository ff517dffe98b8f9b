using System.Threading.Tasks;

namespace PelsaRix.Client.Services
{
    /// <summary>
    /// Single source of truth for client-side subscription / edition state.
    /// </summary>
    public interface ISubscriptionStateService
    {
        /// <summary>
        /// Loads the current subscription state.
        /// </summary>
        Task LoadSubscriptionStateAsync();

        /// <summary>
        /// Refreshes the subscription state.
        /// </summary>
        Task RefreshSubscriptionStateAsync();
    }
}
