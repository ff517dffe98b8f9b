using System;

namespace PelsaRix.Shared.Models
{
    /// <summary>
    /// The sign-in answer: the token pair with its expiry times, or, when the client is too old,
    /// updateRequired with the update details and no token.
    /// </summary>
    public class AuthResponse
    {
        /// <summary>
        /// Set by the client after the call; the server does not send it.
        /// </summary>
        public Message success { get; set; }

        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? AccessTokenExpiresAtUtc { get; set; }
        public DateTime? RefreshTokenExpiresAtUtc { get; set; }

        public bool updateRequired { get; set; }
        public string Message { get; set; }
        public string LatestVersion { get; set; }
        public string UpdateUrl { get; set; }

        public bool EmailNotVerified { get; set; }
        public string MaskedEmail { get; set; }
    }
}
