/*
 * Searches and downloads Ori files through an OriFilesClientService created per instance.
 * SearchAsync copies the client request into the shared DTO with hidden files excluded, then
 * flattens the grouped service result into one item per file plus paging data. DownloadAsync works
 * in three stages on temp files beside the target: save the zip, extract its single entry, then
 * move the result onto the target with CommitFileAsync, which retries on lock errors. A finally
 * block removes the temp files whether the download succeeds or fails.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Services.OriFiles;
using PelsaRix.Client.Models;
using PelsaRix.Shared.Domain.OriFiles.DTO;
using OriFileSearchRequest = PelsaRix.Client.Models.OriFileSearchRequest;

#endregion

namespace PelsaRix.Client.ApiClients
{
    /// <summary>
    /// Client-side API client for Ori Files operations.
    /// </summary>
    public class OriFilesApiClient : IOriFilesApiClient
    {
        /// <summary>
        /// Created once in the constructor; every operation of this client goes through this one
        /// service instance.
        /// </summary>
        private readonly OriFilesClientService _service;

        public OriFilesApiClient()
        {
            _service = new OriFilesClientService();
        }

        public Task<List<CategoryDto>> GetCategoriesAsync()
        {
            return _service.GetCategoriesAsync();
        }

        public async Task<OriSearchResultPage> SearchAsync(
            OriFileSearchRequest request,
            CancellationToken cancellationToken = default)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Brand is copied into CarBrand; the other filters and the paging values keep their
            // names.
            var serviceRequest = new PelsaRix.Shared.Domain.OriFiles.DTO.OriFileSearchRequest
            {
                Query = request.Query,
                PartNumber = request.PartNumber,
                SoftwareNumber = request.SoftwareNumber,
                CarBrand = request.Brand,
                CarModels = request.CarModels,
                CategoryId = request.CategoryId,
                IncludeHidden = false, // Always false for client-side
                Page = request.Page,
                PageSize = request.PageSize,
                OnlyVagFrfSgo = request.OnlyVagFrfSgo
            };

            var serviceResult = await _service.SearchAsync(serviceRequest, cancellationToken);

            // Map to client result type
            var items = new List<OriSearchResultItem>();
            // Each group's files become separate items that repeat the group's part number,
            // software number, upgrade, brand, ECU build and producer, so a group holding three
            // files yields three items with the same part number. A group with a null Files list
            // adds nothing.
            if (serviceResult?.Items != null)
            {
                foreach (var groupResult in serviceResult.Items)
                {
                    if (groupResult.Files != null)
                    {
                        foreach (var file in groupResult.Files)
                        {
                            items.Add(new OriSearchResultItem
                            {
                                FileId = file.Id,
                                PartNumber = groupResult.PartNumber,
                                OriginalFileName = file.OriginalFileName,
                                SoftwareNumber = groupResult.SoftwareNumber,
                                SwUpgrade = groupResult.SwUpgrade,
                                Brand = groupResult.Brand,
                                FileExtension = file.FileExtension,
                                EcuBuild = groupResult.EcuBuild,
                                VehicleProducer = groupResult.VehicleProducer,
                                CompatibleBrands = file.CompatibleBrands,
                                FileType = file.FileType.ToString(),
                                UploadDate = file.UploadDate,
                                AccessLevel = file.AccessLevel
                            });
                        }
                    }
                }
            }

            // Without a service result, page and page size fall back to the request's values,
            // counts become 0 and both navigation flags false, so callers get an empty page rather
            // than null.
            return new OriSearchResultPage
            {
                Items = items,
                Page = serviceResult?.Page ?? request.Page,
                PageSize = serviceResult?.PageSize ?? request.PageSize,
                TotalCount = serviceResult?.TotalCount ?? 0,
                TotalPages = serviceResult?.TotalPages ?? 0,
                HasNext = serviceResult?.HasNext ?? false,
                HasPrevious = serviceResult?.HasPrevious ?? false
            };
        }

        public Task DownloadAsync(int fileId, string savePath)
        {
            return DownloadAsync(fileId, savePath, new DownloadContext());
        }

        /// <summary>
        /// Arguments are checked in this order: null context, a file id of 0 or less, then a null,
        /// empty or whitespace save path, which also raises ArgumentNullException.
        /// </summary>
        public async Task DownloadAsync(int fileId, string savePath, DownloadContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (fileId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(fileId));
            }

            if (string.IsNullOrWhiteSpace(savePath))
            {
                throw new ArgumentNullException(nameof(savePath));
            }

            // Create directory if it doesn't exist
            var directory = Path.GetDirectoryName(savePath);
            // GetDirectoryName yields nothing for a bare file name, so no directory is created and
            // the path stays relative to the current directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The temp names sit beside the target, keeping them in the same directory for the
            // final move: for savePath out/ecu.bin they are out/ecu.bin.zip.tmp for the download
            // and out/ecu.bin.tmp for the extracted file.
            var zipTempPath = savePath + ".zip.tmp";
            var extractTempPath = savePath + ".tmp";

            try
            {
                // Clean up any leftover temp files
                if (File.Exists(zipTempPath))
                {
                    File.Delete(zipTempPath);
                }

                if (File.Exists(extractTempPath))
                {
                    File.Delete(extractTempPath);
                }

                // Stage 1: Download zip
                using (var downloadResult = await _service.GetDownloadStreamAsync(fileId, context.CancellationToken))
                {
                    long? contentLength = downloadResult.ContentLength;

                    using (var fileStream = new FileStream(
                               zipTempPath,
                               FileMode.Create,
                               FileAccess.Write,
                               FileShare.None))
                    {
                        await DownloadStreamHelper.CopyToWithProgressAsync(
                            downloadResult.ContentStream,
                            fileStream,
                            contentLength,
                            DownloadStage.Downloading,
                            context);

                        // Flush(true) pushes the data through to disk before the stream is closed
                        // and stage 2 reopens the same file for reading.
                        fileStream.Flush(true);
                    }
                }

                // Stage 2: Extract zip
                using (var fileStream = new FileStream(
                           zipTempPath,
                           FileMode.Open,
                           FileAccess.Read,
                           FileShare.Read))
                using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Read))
                {
                    // The archive must hold exactly one entry that is a file; an empty archive,
                    // several entries, or a lone directory entry (name ending in a slash or
                    // backslash) each throw InvalidDataException before anything is extracted.
                    if (archive.Entries.Count == 0)
                    {
                        throw new InvalidDataException("The downloaded archive is empty.");
                    }

                    if (archive.Entries.Count > 1)
                    {
                        throw new InvalidDataException(
                            "The downloaded archive contains multiple files. Cannot determine which file to flash.");
                    }

                    var entry = archive.Entries[0];

                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        throw new InvalidDataException(
                            "The downloaded archive contains a directory, not a file.");
                    }

                    await DownloadStreamHelper.ExtractZipEntryAsync(entry, extractTempPath, context);
                }

                // Stage 3: Commit atomic file move
                context.Progress?.Report(new DownloadProgress(
                    stage: DownloadStage.Finalizing,
                    bytesProcessed: 0,
                    totalBytes: 0,
                    bytesPerSecond: 0,
                    estimatedTimeRemaining: null));

                // savePath is only touched here, after a successful extract; a failure in any
                // earlier stage throws past this line and leaves savePath as it was.
                await CommitFileAsync(extractTempPath, savePath, context.CancellationToken);
            }
            finally
            {
                // Clean up temp files
                try
                {
                    // Each delete has its own try with an empty catch, so one failed delete does
                    // not skip the other and a cleanup error cannot replace the exception that
                    // ended the download. After a successful commit the extract temp file has
                    // already been moved away.
                    if (File.Exists(zipTempPath))
                    {
                        File.Delete(zipTempPath);
                    }
                }
                catch
                {
                }

                try
                {
                    if (File.Exists(extractTempPath))
                    {
                        File.Delete(extractTempPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Uses File.Replace with no backup file when the target exists and File.Move otherwise;
        /// cancellation is checked once before the first attempt.
        /// </summary>
        private async Task CommitFileAsync(string tempPath, string finalPath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Retry logic for AV/Explorer locks
            const int maxRetries = 3;
            const int delayMs = 250;
            // Up to three attempts with 250 ms waits between them: the filters catch IOException
            // and UnauthorizedAccessException only on attempts 0 and 1, so a third failure
            // propagates and the loop ends by returning or throwing.
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    // Try atomic move with File.Replace if target exists
                    if (File.Exists(finalPath))
                    {
                        File.Replace(tempPath, finalPath, null);
                        return;
                    }
                    else
                    {
                        File.Move(tempPath, finalPath);
                        return;
                    }
                }
                catch (IOException) when (i < maxRetries - 1)
                {
                    // The wait observes the cancellation token, so cancelling during a retry wait
                    // ends the commit with a cancellation exception instead of another attempt.
                    await Task.Delay(delayMs, cancellationToken);
                }
                catch (UnauthorizedAccessException) when (i < maxRetries - 1)
                {
                    await Task.Delay(delayMs, cancellationToken);
                }
            }
        }
    }
}
