/*
 * Declares the anonymous account calls: registering a customer, verifying an email and resending
 * that verification.
 */
using System.Threading.Tasks;
using PelsaRix.Client.Models.Auth;

namespace PelsaRix.Client.ApiClients
{
    /// <summary>
    /// API client for anonymous authentication endpoints.
    /// </summary>
    public interface IAuthApiClient
    {
        Task<RegistrationResponse> RegisterAsync(CustomerRegistrationRequest request);
        Task<VerificationResponse> VerifyEmailAsync(VerifyEmailRequest request);
        /// <summary>
        /// Returns the same response type as email verification.
        /// </summary>
        Task<VerificationResponse> ResendVerificationAsync(ResendVerificationRequest request);
    }
}
