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

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private DownloadStage _stage;
        private long _bytesProcessed;
        private long _totalBytes;
        private long _bytesPerSecond;
        private TimeSpan? _timeRemaining;
        private bool _stageStarted;
        private long _stageFirstBytes;
        private TimeSpan _stageFirstReportAt;

        /// <summary>
        /// The first report of a stage (or of a stream starting again from fewer bytes) is the
        /// baseline of the speed, which is then the average since it: 0 until a second report.
        /// </summary>
        public void OnProgressChanged(long bytesProcessed, long? totalBytes, DownloadStage stage)
        {
            var now = _clock.Elapsed;
            if (!_stageStarted || stage != _stage || bytesProcessed < _bytesProcessed)
            {
                _stageStarted = true;
                _stageFirstBytes = bytesProcessed;
                _stageFirstReportAt = now;
                _timeRemaining = null;
            }

            var seconds = (now - _stageFirstReportAt).TotalSeconds;
            _bytesPerSecond = seconds > 0 ? (long)((bytesProcessed - _stageFirstBytes) / seconds) : 0;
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
        /// A stream read to its total has no time left.
        /// </summary>
        private void ReportProgress()
        {
            var timeRemaining = _totalBytes > 0 && _bytesProcessed >= _totalBytes ? TimeSpan.Zero : _timeRemaining;
            Progress?.Report(new DownloadProgress(_stage, _bytesProcessed, _totalBytes, _bytesPerSecond, timeRemaining));
        }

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
