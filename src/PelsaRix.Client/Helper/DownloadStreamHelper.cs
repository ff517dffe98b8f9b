using PelsaRix.Client.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace PelsaRix.Client.Helper
{
    /// <summary>
    /// Tracks download progress with time-based updates and downloaded/total tracking
    /// </summary>
    public static class DownloadStreamHelper
    {
        /// <summary>
        /// Copies in 8 KB chunks. Progress is reported at most every 100 ms, plus once after the
        /// last chunk. Cancellation works by disposing the source stream.
        /// </summary>
        public static async Task CopyToWithProgressAsync(
            Stream source,
            Stream destination,
            long? totalBytes,
            DownloadStage stage,
            DownloadContext context)
        {
            byte[] buffer = new byte[8192];
            int bytesRead;
            long totalRead = 0;
            // timer measures the speed window, and throttleTimer paces the 100 ms reports.
            var timer = Stopwatch.StartNew();
            var throttleTimer = Stopwatch.StartNew();
            long lastProgressUpdate = 0;
            // Bytes read when the speed window last started.
            long windowStartBytes = 0;

            // Register cancellation to properly cancel the stream operation
            var cancellationRegistration = context.CancellationToken.Register(() =>
            {
                // Dispose the source stream when cancellation is requested
                // This will cause any pending read operations to throw ObjectDisposedException
                // which we'll catch and convert to OperationCanceledException
                source.Dispose();
            });

            try
            {
                // A read returning 0 marks the end of the source.
                while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await destination.WriteAsync(buffer, 0, bytesRead);
                    totalRead += bytesRead;

                    // Update global progress and downloaded size - throttle to 100ms to prevent UI lag
                    if (throttleTimer.ElapsedMilliseconds >= 100)
                    {
                        context.OnProgressChanged(totalRead, totalBytes, stage);
                        // The reported size is cumulative across files: bytes from earlier files
                        // plus this stream's bytes.
                        context.OnDownloadedSizeChanged(context.TotalStartingBytes + totalRead);

                        // Calculate ETA based on individual file download speed
                        double? etaSeconds = null;

                        if (timer.Elapsed.TotalSeconds > 0.5) // Wait 0.5s before calculating
                        {
                            // Reset timer every 3 seconds for fresh ETA calculation
                            if (timer.Elapsed.TotalSeconds >= 3.0)
                            {
                                timer.Restart();
                                windowStartBytes = totalRead;
                            }

                            double speed = (totalRead - windowStartBytes) / timer.Elapsed.TotalSeconds;
                            if (speed > 0 && totalBytes.HasValue)
                            {
                                // Example: total 10,000,000, read 4,000,000, speed 2,000,000 B/s
                                // gives 6,000,000 / 2,000,000 = 3 s.
                                long currentFileRemainingBytes = totalBytes.Value - totalRead;
                                double fileEtaSeconds = currentFileRemainingBytes / speed;
                                // Zero or negative remaining bytes give no ETA.
                                etaSeconds = fileEtaSeconds > 0 ? fileEtaSeconds : null;
                            }
                        }

                        // A null ETA is sent during the first 0.5 s and when the total size is
                        // unknown.
                        context.OnEstimatedTimeUpdated(etaSeconds);
                        throttleTimer.Restart();
                    }
                }

                // Final progress update
                context.OnProgressChanged(totalRead, totalBytes, stage);
                context.OnDownloadedSizeChanged(context.TotalStartingBytes + totalRead);
            }
            catch (ObjectDisposedException) when (context.CancellationToken.IsCancellationRequested)
            {
                // Stream was disposed due to cancellation - convert to OperationCanceledException
                throw new OperationCanceledException(context.CancellationToken);
            }
            finally
            {
                // Clean up cancellation registration
                cancellationRegistration.Dispose();
            }
        }

        /// <summary>
        /// Checks if a file is a valid ZIP by reading its magic bytes.
        /// </summary>
        public static bool IsZipFile(string filePath)
        {
            if (!File.Exists(filePath))
                return false;

            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    // A file under 4 bytes cannot hold the signature.
                    if (stream.Length < 4)
                        return false;

                    var signature = new byte[4];
                    stream.Read(signature, 0, 4);

                    // "PK" then 0x03 marks a local file header. 0x05 marks an
                    // end-of-central-directory record, which is how an empty archive starts.
                    return signature[0] == 0x50 && signature[1] == 0x4B &&
                           (signature[2] == 0x03 || signature[2] == 0x05);
                }
            }
            catch
            {
                // Any I/O error counts as not a ZIP.
                return false;
            }
        }

        /// <summary>
        /// Extracts a single ZIP entry to disk, streaming content with progress tracking.
        /// </summary>
        public static async Task ExtractZipEntryAsync(
            ZipArchiveEntry entry,
            string extractFilePath,
            DownloadContext context)
        {
            // FileMode.Create truncates an existing file, and FileShare.None keeps other handles
            // off it while writing.
            using (var extractStream = new FileStream(
                extractFilePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                using (var entryStream = entry.Open())
                {
                    // Length is the uncompressed size, so progress counts extracted bytes.
                    var entryUncompressedSize = entry.Length;
                    await CopyToWithProgressAsync(
                        entryStream,
                        extractStream,
                        entryUncompressedSize,
                        DownloadStage.Extracting,
                        context);
                }

                // Verify extraction completed
                extractStream.Flush(true);
                // An empty output is a failed extraction unless the entry itself is empty. The
                // flush to disk above runs before this check.
                if (extractStream.Length == 0 && entry.Length != 0)
                {
                    throw new InvalidDataException("The extracted file is empty.");
                }
            }
        }
    }
}
