namespace PelsaRix.Client.Shared.Services
{
    /// <summary>
    /// One progress report of an upload, as the loading overlay shows it.
    /// </summary>
    public class UploadProgress
    {
        public int PercentComplete { get; set; }
        public string FormattedSize { get; set; }
        public string Message { get; set; }
    }
}
