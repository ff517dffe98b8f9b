namespace PelsaRix.Client.Models.Auth
{
    /// <summary>
    /// Request model for registering an ECU Customer.
    /// </summary>
    public class CustomerRegistrationRequest
    {
        /// <summary>
        /// Full name of the customer.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Phone number including country code (Required).
        /// </summary>
        public string? PhoneNumber { get; set; }

        /// <summary>
        /// Email address (Optional).
        /// </summary>
        public string? Email { get; set; }

        /// <summary>
        /// Chosen password for the account.
        /// </summary>
        public string? Password { get; set; }

        /// <summary>
        /// Workshop name.
        /// </summary>
        public string? WorkshopName { get; set; }
    }

    /// <summary>
    /// Response received after a successful registration/verification.
    /// </summary>
    public class RegistrationResponse
    {
        /// <summary>
        /// Success alone does not mean the account is ready; check RequiresVerification as well.
        /// </summary>
        public bool Success { get; set; }
        public bool RequiresVerification { get; set; }
        /// <summary>
        /// Masked form of the email, for display; it is not the full address.
        /// </summary>
        public string? MaskedEmail { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Request for verifying an email or phone via OTP.
    /// </summary>
    public class VerifyEmailRequest
    {
        /// <summary>
        /// Identifier names the email or phone being verified; Code is the one-time code entered.
        /// </summary>
        public string? Identifier { get; set; }
        public string? Code { get; set; }
    }

    /// <summary>
    /// Request for resending a verification code.
    /// </summary>
    public class ResendVerificationRequest
    {
        /// <summary>
        /// Uses the same identifier form as VerifyEmailRequest.
        /// </summary>
        public string? Identifier { get; set; }
    }

    /// <summary>
    /// Generic response for verification-related actions (Resend and Verify failures).
    /// </summary>
    public class VerificationResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? MaskedEmail { get; set; }
        /// <summary>
        /// Optional wait in seconds; null when the response carries none.
        /// </summary>
        public int? SecondsRemaining { get; set; }
    }

    /// <summary>
    /// Represents a specific "Email Not Verified" response from Login or Register.
    /// </summary>
    public class EmailNotVerifiedResponse
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
        public string? MaskedEmail { get; set; }
    }
}
