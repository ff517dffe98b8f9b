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
    }
}
