using System;
using System.Diagnostics;
using System.Threading;

namespace PelsaRix.Client.Models
{
    /// <summary>
    /// Progress may be null; the token defaults to CancellationToken.None, which never cancels.
    /// </summary>
    public class DownloadContext
    {
        /// <summary>
        /// Bytes counted before the current stream (earlier files of the same download); the
        /// downloaded size is this plus the stream's own bytes.
        /// </summary>
        public long TotalStartingBytes { get; set; }

        /// <summary>
        /// The last downloaded size reported, counting TotalStartingBytes.
        /// </summary>
        public long DownloadedBytes { get; private set; }

        private readonly Stopwatch _speedClock = new Stopwatch();
        private DownloadStage _stage;
        private long _bytesProcessed;
        private long _totalBytes;
        private TimeSpan? _timeRemaining;

        /// <summary>
        /// A new stage, or a stream starting again from fewer bytes, restarts the speed clock and
        /// drops the old time left.
        /// </summary>
        public void OnProgressChanged(long bytesProcessed, long? totalBytes, DownloadStage stage)
        {
            if (!_speedClock.IsRunning || stage != _stage || bytesProcessed < _bytesProcessed)
            {
                _speedClock.Restart();
                _timeRemaining = null;
            }

            _stage = stage;
            _bytesProcessed = bytesProcessed;
            _totalBytes = totalBytes ?? 0;
            ReportProgress();
        }

        public void OnDownloadedSizeChanged(long downloadedBytes)
        {
            DownloadedBytes = downloadedBytes;
            ReportProgress();
        }

        /// <summary>
        /// Null means no estimate yet (or an unknown total).
        /// </summary>
        public void OnEstimatedTimeUpdated(double? etaSeconds)
        {
            _timeRemaining = etaSeconds.HasValue ? TimeSpan.FromSeconds(etaSeconds.Value) : (TimeSpan?)null;
            ReportProgress();
        }

        /// <summary>
        /// Speed is the stream's bytes over the time since its stage began; a finished stream has
        /// no time left.
        /// </summary>
        private void ReportProgress()
        {
            var seconds = _speedClock.Elapsed.TotalSeconds;
            var bytesPerSecond = seconds > 0 ? (long)(_bytesProcessed / seconds) : 0;
            var timeRemaining = _totalBytes > 0 && _bytesProcessed >= _totalBytes ? TimeSpan.Zero : _timeRemaining;
            Progress?.Report(new DownloadProgress(_stage, _bytesProcessed, _totalBytes, bytesPerSecond, timeRemaining));
        }

        public IProgress<DownloadProgress>? Progress { get; set; }

        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
    }
}
