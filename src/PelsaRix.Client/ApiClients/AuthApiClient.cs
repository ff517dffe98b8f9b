/*
 * Sends the account registration, email verification and verification-resend requests to the user
 * API. Each method posts its request object to a fixed URL constant through the static
 * ApiService.PostAsync helper and returns the typed response. The class keeps no state, so the
 * three calls are independent and can be made in any order.
 */
#region using

using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Models.Auth;
using PelsaRix.Shared.Constants;
using Newtonsoft.Json;

#endregion

namespace PelsaRix.Client.ApiClients
{
    public class AuthApiClient : IAuthApiClient
    {
        public async Task<RegistrationResponse> RegisterAsync(CustomerRegistrationRequest request)
        {
            return await ApiService.PostAsync<CustomerRegistrationRequest, RegistrationResponse>(
                ConstantsComon.Api.UserApiUrlRegister, request);
        }

        public async Task<VerificationResponse> VerifyEmailAsync(VerifyEmailRequest request)
        {
            return await ApiService.PostAsync<VerifyEmailRequest, VerificationResponse>(
                ConstantsComon.Api.UserApiUrlVerifyEmail, request);
        }

        public async Task<VerificationResponse> ResendVerificationAsync(ResendVerificationRequest request)
        {
            return await ApiService.PostAsync<ResendVerificationRequest, VerificationResponse>(
                ConstantsComon.Api.UserApiUrlResendVerification, request);
        }
    }
}
