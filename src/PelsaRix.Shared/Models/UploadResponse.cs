namespace PelsaRix.Shared.Models
{
    /// <summary>
    /// The answer to a ticket upload; Status is "success" when the ticket was created.
    /// </summary>
    public class UploadResponse
    {
        public string Status { get; set; }
    }
}
