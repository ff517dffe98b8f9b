namespace PelsaRix.Client.Models
{
    /// <summary>
    /// Represents the discrete stages of a download operation.
    /// </summary>
    public enum DownloadStage
    {
        /// <summary>
        /// Members number from 0 in listed order; Initializing is the default.
        /// </summary>
        Initializing,
        Downloading,
        Validating,
        Extracting,
        Finalizing
    }
}
