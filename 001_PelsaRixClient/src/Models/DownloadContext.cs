using System;
using System.Threading;

namespace PelsaRix.Client.Models
{
    /// <summary>
    /// Progress may be null; the token defaults to CancellationToken.None, which never cancels.
    /// </summary>
    public class DownloadContext
    {
        public IProgress<DownloadProgress>? Progress { get; set; }

        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

        public string SourceUrl { get; set; }
        public string SuggestedFilename { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public bool IsCancelled { get; set; }
        public string DestinationFolderPath { get; set; }
        public string TempZipPath { get; set; }
        public string CreatedFolderPath { get; set; }
        public string FinalSavedFilePath { get; set; }
    }
}
