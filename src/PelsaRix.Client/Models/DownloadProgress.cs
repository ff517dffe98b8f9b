/*
 * An immutable snapshot of download progress: stage, byte counts, speed and estimated time left,
 * all set once in the constructor.
 */
using System;

namespace PelsaRix.Client.Models
{

    public class DownloadProgress
    {
        public DownloadStage Stage { get; }

        public double? Percentage
        {
            get
            {
                // A total of zero or less means the size is unknown, so there is no percentage.
                if (TotalBytes <= 0)
                {
                    return null;
                }

                // Casting to double first avoids integer division, so 1 of 3 bytes gives 33.33.
                // The result is capped, so 600 of 400 bytes gives 100 rather than 150.
                var value = ((double)BytesProcessed / TotalBytes) * 100d;

                if (value > 100)
                {
                    value = 100;
                }

                return value;
            }
        }

        public long BytesProcessed { get; }

        public long TotalBytes { get; }

        public long BytesPerSecond { get; }

        public TimeSpan? EstimatedTimeRemaining { get; }

        public DownloadProgress(
            DownloadStage stage,
            long bytesProcessed,
            long totalBytes,
            long bytesPerSecond,
            TimeSpan? estimatedTimeRemaining)
        {
            Stage = stage;
            BytesProcessed = bytesProcessed;
            TotalBytes = totalBytes;
            BytesPerSecond = bytesPerSecond;
            EstimatedTimeRemaining = estimatedTimeRemaining;
        }
    }
}
