namespace PelsaRix.Shared.Models
{
    /// <summary>
    /// The sign-in request body. PhoneNumber carries the identifier the user typed, a phone
    /// number or an e-mail address.
    /// </summary>
    public class User
    {
        public string PhoneNumber { get; set; }
        public string Password { get; set; }
        public string HardwareHash { get; set; }
        public HardwareInformation HardwareInformation { get; set; }
        public string AppVersion { get; set; }
    }
}
