/*
 * Drives the ticket detail page of the support client: it fetches a ticket, its client-visible
 * messages, ECU info and operations from the support API, exposes them with derived flags for
 * binding, and lets the user reply with an optional file, close the ticket, or download the
 * original file or an admin attachment. LoadCommand does the first full load with error and
 * offline handling, while ReloadSilentlyAsync refreshes the same data in place after a sent reply
 * or a matching TicketSyncCoordinator event, which only arrives between OnPageLoaded and
 * OnPageUnloaded. Downloads stream to a temp file under the shared operation lock, report stages
 * on LoadingOverlay, unpack zips into a temp folder, copy the file to a path picked in a save
 * dialog and then delete the temp data. Each request builds a new ApiService from the current
 * access token, and setters raise change events for the computed properties that read them.
 */
using Markdig;
using Microsoft.Win32;
using Newtonsoft.Json;

using PelsaRix.Client.Helper;
using PelsaRix.Client.Views.Dialogs;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;
using PelsaRix.Client.Models;
using PelsaRix.Client.Services;
using PelsaRix.Client.Services.Sync;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.Views.Support;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.DTO;
using PelsaRix.Shared.Enums;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace PelsaRix.Client.ViewModels.Support
{
    /// <summary>
    /// ViewModel for viewing ticket details
    /// </summary>
    public class TicketDetailViewModel : SupportBaseViewModel
    {
        /// <summary>
        /// Identifies the ticket in every API URL and filters sync events; it is fixed for the life
        /// of the view model.
        /// </summary>
        private readonly int _ticketId;
        /// <summary>
        /// Replaced wholesale on each load or reload; the Ticket setter notifies Status,
        /// IsInProgress, CanReply and CanClose because they read it.
        /// </summary>
        private TicketViewModel _ticket;
        private List<TicketMessageViewModel> _messages;
        private TicketEcuInfoViewModel _ecuInfo;
        private List<TicketOperationViewModel> _operations;
        private bool _isLoading;
        private bool _isDownloading;
        private string _replyText;
        /// <summary>
        /// Full local path of the file to upload with the next reply; null or empty means the reply
        /// has no attachment.
        /// </summary>
        private string _attachedFilePath;
        /// <summary>
        /// Set only after a full load fails with a network error; it hides reply and close and
        /// changes the empty-list text.
        /// </summary>
        private bool _isOffline;
        /// <summary>
        /// Starts true so the close control is enabled before the first load sets it from
        /// Ticket.CanClose.
        /// </summary>
        private bool _isCloseEnabled = true;

        // 🔥 Coalesce rapid sync events
        private readonly System.Threading.SemaphoreSlim _detailReloadSemaphore = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Only stores the id and wires commands; nothing is fetched until LoadCommand runs, so the
        /// view must invoke it.
        /// </summary>
        public TicketDetailViewModel(int ticketId)
        {
            // Stored before the commands are built, because their handlers build URLs from it.
            _ticketId = ticketId;

            // Commands
            LoadCommand = CreateSessionGuardedCommand(Load);
            // Reply and close are disabled while _isBusy is set; WPF re-evaluates these predicates
            // when CommandManager requeries.
            SendReplyCommand = CreateSessionGuardedCommand(SendReply, () => !_isBusy);
            CloseTicketCommand = CreateSessionGuardedCommand(CloseTicket, () => !_isBusy);
            ClearAttachmentCommand = CreateSessionGuardedCommand(ClearAttachment);
            // Back is not session guarded, so it still works after the session expires and then
            // routes to sign-in.
            BackCommand = new RelayCommand(Back);
            // The download commands are plain RelayCommands, so the session check happens inside
            // the download methods; the returned task is not awaited, and DownloadFileAsync
            // catches its own exceptions.
            DownloadOriginalCommand = new RelayCommand(() => DownloadOriginalAsync(), () => !IsDownloading);
            // Disabled for a null message, a message without an attachment, or while any download
            // runs.
            DownloadMessageAttachmentCommand = new RelayCommand<TicketMessageViewModel>(message => DownloadMessageAttachmentAsync(message), message => !IsDownloading && message != null && message.HasAttachment);
            DownloadSolutionFileCommand = new RelayCommand(() =>
            {
                // The latest admin attachment is read again when the command runs, so it follows
                // the messages loaded at that moment rather than those at construction.
                var att = LatestAdminAttachment;
                if (att != null)
                {
                    DownloadMessageAttachmentAsync(att);
                }
            }, () => !IsDownloading && LatestAdminAttachment != null);
        }

        #region Commands

        public ICommand LoadCommand { get; }
        public ICommand SendReplyCommand { get; }
        public ICommand CloseTicketCommand { get; }
        public ICommand ClearAttachmentCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand DownloadOriginalCommand { get; }
        public ICommand DownloadMessageAttachmentCommand { get; }
        public ICommand DownloadSolutionFileCommand { get; }

        #endregion

        #region Properties

        /// <summary>
        /// Bound to the view; assigning null makes Status null and IsInProgress, CanReply and
        /// CanClose false.
        /// </summary>
        public TicketViewModel Ticket
        {
            get => _ticket;
            set
            {
                _ticket = value;
                OnPropertyChanged(nameof(Ticket));
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(IsInProgress));
                OnPropertyChanged(nameof(CanReply));
                OnPropertyChanged(nameof(CanClose));
            }
        }

        public TicketStatus? Status => Ticket?.Status;

        /// <summary>
        /// Compared with true so that a nullable IsInProgress of null counts as not in progress.
        /// </summary>
        public bool IsInProgress => Ticket != null && Ticket.IsInProgress == true;

        /// <summary>
        /// Every solution-file property below is computed from this list, so its setter notifies
        /// all of them; mutating the list in place would raise none of these events.
        /// </summary>
        public List<TicketMessageViewModel> Messages
        {
            get => _messages;
            set
            {
                _messages = value;
                OnPropertyChanged(nameof(Messages));
                OnPropertyChanged(nameof(HasMessages));
                OnPropertyChanged(nameof(HasNoMessages));
                OnPropertyChanged(nameof(LatestAdminAttachment));
                OnPropertyChanged(nameof(HasSolutionFile));
                OnPropertyChanged(nameof(SolutionFilesCount));
                OnPropertyChanged(nameof(HasMultipleSolutionFiles));
                OnPropertyChanged(nameof(SolutionFilesBadgeText));
                OnPropertyChanged(nameof(LatestAdminAttachmentSummary));
            }
        }

        public TicketEcuInfoViewModel EcuInfo
        {
            get => _ecuInfo;
            set
            {
                _ecuInfo = value;
                OnPropertyChanged(nameof(EcuInfo));
                OnPropertyChanged(nameof(HasEcuInfo));
            }
        }

        public List<TicketOperationViewModel> Operations
        {
            get => _operations;
            set
            {
                _operations = value;
                OnPropertyChanged(nameof(Operations));
                OnPropertyChanged(nameof(HasOperations));
            }
        }

        /// <summary>
        /// HasNoMessages reads IsLoading, so it is notified too; this keeps the empty text hidden
        /// during a load.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); OnPropertyChanged(nameof(HasNoMessages)); }
        }

        /// <summary>
        /// The equality check skips redundant notifications; InvalidateRequerySuggested makes WPF
        /// re-query CanExecute so the download buttons enable and disable with this flag.
        /// </summary>
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading == value) return;
                _isDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool HasMessages => Messages != null && Messages.Count > 0;
        /// <summary>
        /// True only when not loading and the list is null or empty, so the empty placeholder never
        /// flashes during a fetch.
        /// </summary>
        public bool HasNoMessages => !IsLoading && (Messages == null || Messages.Count == 0);

        /// <summary>
        /// An ECU record without a vehicle brand counts as no ECU info.
        /// </summary>
        public bool HasEcuInfo => EcuInfo != null && !string.IsNullOrEmpty(EcuInfo.VehicleBrand);
        public bool HasOperations => Operations != null && Operations.Count > 0;

        // User can reply only if enabled by logic AND not offline
        public bool CanReply => !_isOffline && Ticket != null && Ticket.CanReply;
        /// <summary>
        /// Offline wins over the server flag: when offline, close is hidden even if Ticket.CanClose
        /// is true.
        /// </summary>
        public bool CanClose => !_isOffline && Ticket != null && Ticket.CanClose;

        // Keep latest admin attachment available
        public TicketMessageViewModel LatestAdminAttachment
        {
            // Picks the client-visible admin message with an attachment that has the highest Id;
            // for matching messages with ids 3, 7 and 5 it returns 7, and with none it returns
            // null.
            get
            {
                if (Messages == null || Messages.Count == 0) return null;

                // Null entries are skipped, so a deserialized list holding nulls does not throw
                // here.
                var adminAttachments = Messages
                    .Where(m => m != null && m.IsFromAdmin && !m.IsInternal && m.HasAttachment)
                    .OrderBy(m => m.Id);

                return adminAttachments.LastOrDefault();
            }
        }

        public bool HasSolutionFile => LatestAdminAttachment != null;

        /// <summary>
        /// Uses the same filter as LatestAdminAttachment, so the count and the chosen file always
        /// agree; a null list counts as 0.
        /// </summary>
        public int SolutionFilesCount => Messages?.Count(m => m != null && m.IsFromAdmin && !m.IsInternal && m.HasAttachment) ?? 0;

        public bool HasMultipleSolutionFiles => SolutionFilesCount > 1;

        /// <summary>
        /// Not pluralized: a count of 1 gives "1 Files Available"; the view can use
        /// HasMultipleSolutionFiles to choose when to show it.
        /// </summary>
        public string SolutionFilesBadgeText => $"{SolutionFilesCount} Files Available";

        /// <summary>
        /// Joins the size and the received text with a bullet, for example "1.5 KB • Received "
        /// followed by CreatedAt; a part is dropped when its value is missing, so the result can be
        /// empty.
        /// </summary>
        public string LatestAdminAttachmentSummary
        {
            get
            {
                var latest = LatestAdminAttachment;
                if (latest == null)
                    return string.Empty;

                var parts = new List<string>();

                // A zero or missing size is left out rather than shown as "0 B".
                if (latest.AttachmentSize.HasValue && latest.AttachmentSize.Value > 0)
                    parts.Add(FormatFileSize(latest.AttachmentSize.Value));

                if (!string.IsNullOrWhiteSpace(latest.CreatedAt))
                    parts.Add("Received " + latest.CreatedAt);

                return string.Join(" • ", parts);
            }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal: 512 gives "512 B", 1536 gives "1.5 KB", and
        /// 5242880 gives "5.0 MB"; there is no unit above MB.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            const long KB = 1024;
            const long MB = 1024 * 1024;

            if (bytes < KB) return $"{bytes} B";
            if (bytes < MB) return $"{bytes / (double)KB:F1} KB";
            return $"{bytes / (double)MB:F1} MB";
        }

        public string ReplyText
        {
            get => _replyText;
            set { _replyText = value; OnPropertyChanged(nameof(ReplyText)); }
        }

        /// <summary>
        /// Setting null or empty clears the attachment; AttachedFileName and HasAttachment are
        /// derived from the same field, so both are notified.
        /// </summary>
        public string AttachedFilePath
        {
            get => _attachedFilePath;
            set
            {
                _attachedFilePath = value;
                OnPropertyChanged(nameof(AttachedFilePath));
                OnPropertyChanged(nameof(AttachedFileName));
                OnPropertyChanged(nameof(HasAttachment));
            }
        }

        /// <summary>
        /// Shows only the file name part, for example "report.bin" from a full path, and an empty
        /// string when nothing is attached.
        /// </summary>
        public string AttachedFileName => !string.IsNullOrEmpty(_attachedFilePath) ? Path.GetFileName(_attachedFilePath) : "";
        public bool HasAttachment => !string.IsNullOrEmpty(_attachedFilePath);

        public bool IsCloseEnabled
        {
            get => _isCloseEnabled;
            set { _isCloseEnabled = value; OnPropertyChanged(nameof(IsCloseEnabled)); }
        }

        /// <summary>
        /// CanReply and CanClose include this flag, so they are re-notified whenever it changes.
        /// </summary>
        public bool IsOffline
        {
            get => _isOffline;
            set
            {
                _isOffline = value;
                OnPropertyChanged(nameof(IsOffline));
                OnPropertyChanged(nameof(IsOnline));
                OnPropertyChanged(nameof(NoMessagesText));
                OnPropertyChanged(nameof(CanReply));
                OnPropertyChanged(nameof(CanClose));
            }
        }

        public bool IsOnline => !_isOffline;

        /// <summary>
        /// Distinguishes "nothing could be fetched" from "the ticket has no replies".
        /// </summary>
        public string NoMessagesText => _isOffline ? "No data available" : "No replies yet";

        #endregion

        #region Commands Implementation

        /// <summary>
        /// Checks the session itself because DownloadOriginalCommand bypasses the session guard;
        /// the IsDownloading check also blocks a second start before the first one sets the flag.
        /// </summary>
        private async Task DownloadOriginalAsync()
        {
            if (!EnsureSessionActive() || IsDownloading) return;

            var url = Ticket?.ClientFileUrl;
            if (string.IsNullOrWhiteSpace(url)) return;

            // Uses the last URL segment as the default save name; a URL ending in a slash gives an
            // empty name, and then the "Original_" prefix is used.
            var suggested = Path.GetFileName(url);
            await DownloadFileAsync(url, string.IsNullOrEmpty(suggested) ? "Original_" : suggested);
        }

        /// <summary>
        /// Ignores messages with no attachment URL; the attachment name becomes the default save
        /// name and also decides below whether the file is treated as a zip.
        /// </summary>
        private async Task DownloadMessageAttachmentAsync(TicketMessageViewModel message)
        {
            if (!EnsureSessionActive() || IsDownloading) return;
            if (message == null || string.IsNullOrWhiteSpace(message.AttachmentUrl)) return;

            var suggested = message.AttachmentName;
            await DownloadFileAsync(message.AttachmentUrl, string.IsNullOrEmpty(suggested) ? "Attachment_" : suggested);
        }

        /// <summary>
        /// Runs one download at a time under _operationLock: it streams the response to a temp
        /// file, unpacks zips into a temp folder, asks where to save, copies the downloaded file
        /// there, and always deletes the temp data and releases the lock in finally.
        /// </summary>
        private async Task DownloadFileAsync(string url, string suggestedFilename = null)
        {
            // Declared outside the try so the catch and finally can reach the cancel flag and the
            // temp paths even when a step fails partway.
            DownloadContext ctx = null;

            try
            {
                // Waits for the shared lock rather than failing, so a download queued behind
                // another operation starts when that one ends.
                await _operationLock.WaitAsync();
                IsDownloading = true;

                ctx = new DownloadContext
                {
                    SourceUrl = url,
                    SuggestedFilename = suggestedFilename
                };

                // The token only reaches the stream copy below, so pressing cancel takes effect
                // while the body is being copied.
                ctx.CancellationTokenSource = new CancellationTokenSource();

                // IsCancelled is set before Cancel so that the catch can tell a user cancel apart
                // from a failure.
                LoadingOverlay?.Show("Preparing download...", showCancel: true, () =>
                {
                    ctx.IsCancelled = true;
                    ctx.CancellationTokenSource.Cancel();
                });

                // Moves the overlay to the first stage at 20 percent; later stages set 90, 95 and
                // 100.
                UpdateUIOnDownloadStart();
                // The token is read from TokenStore on each call, so a token refreshed elsewhere is
                // picked up.
                var apiService = new ApiService(TokenStore.GetAccessToken());
                // ResponseHeadersRead makes GetAsync return once headers arrive, so the body is
                // streamed to disk instead of buffered in memory.
                var response = await apiService.GetClient().GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws here and is reported by the catch as a failed
                // download.
                response.EnsureSuccessStatusCode();

                // Falls back to -1 when the server sends no Content-Length.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                // Read data into a stream
                using var stream = await response.Content.ReadAsStreamAsync();

                // Create temp file
                ctx.DestinationFolderPath = Path.Combine(Path.GetTempPath(),
                    $"PelsaRix_Support_Original_Temp_{DateTime.Now:yyyyMMddHHmmss}");
                // The downloaded bytes always go to this .zip path, whether or not the content is
                // a zip; the save step copies from here.
                ctx.TempZipPath = ctx.DestinationFolderPath + ".zip";

                // FileShare.None keeps other processes off the file while it is written; the using
                // block closes it before ZipFile opens it.
                using (var fileStream = new FileStream(ctx.TempZipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    await stream.CopyToAsync(fileStream, 81920, ctx.CancellationTokenSource.Token);

                // -------- Extraction Phase -------------------

                Application.Current.Dispatcher.Invoke(() => UpdateUIOnExtraction());

                // The folder is created for zip and non-zip downloads alike, and finally deletes
                // it either way.
                Directory.CreateDirectory(ctx.DestinationFolderPath);
                ctx.CreatedFolderPath = ctx.DestinationFolderPath;

                // Determine if ZIP
                bool isZip = (ctx.SuggestedFilename ?? url).EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

                if (isZip)
                {
                    using (var zip = ZipFile.OpenRead(ctx.TempZipPath))
                    {
                        // The trailing separator makes the prefix test exact: without it, an entry
                        // resolving into a sibling folder whose name starts with the same text
                        // would pass.
                        string destinationRoot = Path.GetFullPath(ctx.DestinationFolderPath);
                        if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                            destinationRoot += Path.DirectorySeparatorChar;

                        foreach (var entry in zip.Entries)
                        {
                            // GetFullPath resolves ".." segments in the entry name, so the test
                            // below compares the real target location.
                            string outPath = Path.GetFullPath(Path.Combine(ctx.DestinationFolderPath, entry.FullName));
                            // Entries that resolve outside the extraction folder are logged and
                            // skipped, and the rest of the archive is still extracted.
                            if (!outPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                AppLogger.Log($"TicketDetail: skipped zip entry outside extraction folder: {entry.FullName}");
                                continue;
                            }

                            // Parent folders are created first because ExtractToFile does not
                            // create missing directories.
                            Directory.CreateDirectory(Path.GetDirectoryName(outPath));

                            // Entry names ending in "/" are folder entries, so only their
                            // directory is created; files overwrite existing ones.
                            if (!entry.FullName.EndsWith("/"))
                                entry.ExtractToFile(outPath, true);
                        }
                    }
                }

                // -------- Final Save Phase -------------------
                Application.Current.Dispatcher.Invoke(() => UpdateUIOnFinal());
                // The short delays give the overlay time to render the 95 and 100 percent stages
                // before it is hidden.
                await Task.Delay(50);

                await Application.Current.Dispatcher.InvokeAsync(() => UpdateUIOnSuccess());
                await Task.Delay(200);
                LoadingOverlay?.Hide();

                // The dialog opens after the overlay is hidden so the overlay does not cover it.
                var save = new SaveFileDialog
                {
                    Title = "Save File",
                    Filter = isZip ? "ZIP File (*.zip)|*.zip" : "All Files (*.*)|*.*",

                    FileName = ctx.SuggestedFilename ??
                               (isZip ? "TicketFile.zip" : Path.GetFileName(ctx.TempZipPath))
                };
                // ShowDialog returns a nullable bool, so only an explicit true counts as
                // confirmed; a closed dialog shows the cancelled toast.
                if (save.ShowDialog() == true)
                {
                    ctx.FinalSavedFilePath = save.FileName;

                    // Copies the downloaded temp file, not the extracted folder, and overwrites
                    // any existing file the user chose.
                    File.Copy(ctx.TempZipPath, ctx.FinalSavedFilePath, overwrite: true);
                    CommonHelper.OpenFolderAndSelectFile(ctx.FinalSavedFilePath);

                    CustomMessageBox.ShowSuccessToastThreadSafe("Success", "File saved successfully.");
                }
                else
                {
                    CustomMessageBox.ShowInfoToastThreadSafe("Cancelled", "Save operation cancelled.");
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged, including a cancel, but the error box appears only when
                // the overlay cancel was not pressed.
                AppLogger.LogError("TicketDetailViewModel.DownloadFileAsync", ex);
                // A cancel pressed on the overlay is no failure.
                if (ctx?.IsCancelled != true)
                    CustomMessageBox.ShowErrorThreadSafe($"Failed to download:\n{ex.Message}", "Download Failed");
            }
            finally
            {
                // Temp files are removed after success, failure and cancel alike. Both deletes
                // swallow errors, so a locked file cannot replace the real outcome with a cleanup
                // error.
                if (ctx != null)
                {
                    try
                    {
                        if (ctx.TempZipPath != null && File.Exists(ctx.TempZipPath))
                            File.Delete(ctx.TempZipPath);
                    }
                    catch { }

                    try
                    {
                        if (ctx.DestinationFolderPath != null && Directory.Exists(ctx.DestinationFolderPath))
                            Directory.Delete(ctx.DestinationFolderPath, true);
                    }
                    catch { }
                }
                // Hides the overlay again in case an exception skipped the earlier Hide, then
                // clears IsDownloading before releasing the lock.
                LoadingOverlay?.Hide();
                IsDownloading = false;
                _operationLock.Release();
            }
        }

        /// <summary>
        /// Called when the page is loaded
        /// </summary>
        public void OnPageLoaded()
        {
            // Unsubscribe first to prevent double subscription if navigating back
            TicketSyncCoordinator.Instance.TicketChanged -= OnSyncTicketChanged;
            // The coordinator is a singleton, so the handler keeps this view model reachable until
            // OnPageUnloaded removes it.
            TicketSyncCoordinator.Instance.TicketChanged += OnSyncTicketChanged;
        }

        /// <summary>
        /// Called when the page is unloaded
        /// </summary>
        public void OnPageUnloaded()
        {
            TicketSyncCoordinator.Instance.TicketChanged -= OnSyncTicketChanged;
        }

        /// <summary>
        /// Reacts only to events for this ticket and only to new admin replies, status changes and
        /// silent updates; other change types are ignored.
        /// </summary>
        private void OnSyncTicketChanged(object sender, TicketChangedEventArgs e)
        {
            if (e.TicketId == _ticketId)
            {
                if (e.ChangeType == TicketChangeType.NewAdminReply ||
                    e.ChangeType == TicketChangeType.StatusChanged ||
                    e.ChangeType == TicketChangeType.SilentUpdate)
                {
                    // 🔥 Marshal to UI thread — coalesce via SemaphoreSlim(1,1)
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(async () =>
                    {
                        await ReloadSilentlyAsync();
                    });
                }
            }
        }

        /// <summary>
        /// Refreshes ticket, messages, ECU info and operations without touching IsLoading, so the
        /// view does not show a spinner; it returns early when the session is inactive or another
        /// operation, download or load is running.
        /// </summary>
        public async Task ReloadSilentlyAsync()
        {
            if (!EnsureSessionActive())
                return;
            if (_isBusy || IsDownloading || IsLoading)
            {
                AppLogger.Log($"TicketDetail: skipping silent reload for ticket {_ticketId} because an operation is in progress.");
                return;
            }

            // Coalesce: SemaphoreSlim(1,1) with ZERO-wait.
            if (!await _detailReloadSemaphore.WaitAsync(0))
            {
                // Another reload is in progress — drop this one (other will refresh anyway)
                return;
            }

            try
            {
                // Uses a 20 second timeout for the ticket call, shorter than the 30 seconds used
                // by the full load.
                var apiService = new ApiService(TokenStore.GetAccessToken());
                string url = $"{ConstantsComon.HomeApiUrl}/api/Support/tickets/{_ticketId}";
                string json;
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    json = await apiService.GetStringOrThrowAsync(url, timeoutCts.Token);
                }

                // Only a parsed, non-null ticket replaces the current one, so an empty or "null"
                // body keeps the displayed ticket.
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var ticket = JsonConvert.DeserializeObject<TicketViewModel>(json);
                    if (ticket != null)
                    {
                        Ticket = ticket;
                    }
                }

                // The three helpers catch their own errors and fall back to empty lists or null,
                // so a failure there never reaches the catch below.
                await LoadMessages(apiService);
                await LoadEcuInfo(apiService);
                await LoadOperations(apiService);

                // Send and close enablement follow the server flags; unlike CanReply and CanClose,
                // they ignore the offline flag.
                IsSendEnabled = Ticket != null && Ticket.CanReply;
                IsCloseEnabled = Ticket != null && Ticket.CanClose;

                // These are raised again even though the setters above already raise most of them.
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(IsInProgress));
                OnPropertyChanged(nameof(LatestAdminAttachment));
                OnPropertyChanged(nameof(HasSolutionFile));
                OnPropertyChanged(nameof(SolutionFilesCount));
                OnPropertyChanged(nameof(HasMultipleSolutionFiles));
                OnPropertyChanged(nameof(SolutionFilesBadgeText));
                OnPropertyChanged(nameof(LatestAdminAttachmentSummary));
                OnPropertyChanged(nameof(CanReply));
                OnPropertyChanged(nameof(CanClose));
                AppLogger.Log($"TicketDetail: silently refreshed ticket {_ticketId}.");
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed background refresh leaves the current data
                // on screen without a message.
                AppLogger.LogError("TicketDetail.ReloadSilentlyAsync", ex);
            }
            finally
            {
                // Released only on paths that acquired the semaphore, since the early returns
                // happen before the wait or when it fails.
                _detailReloadSemaphore.Release();
            }
        }

        /// <summary>
        /// Async void is needed for the command delegate; the catch here keeps an escaped exception
        /// from reaching the dispatcher, and resets IsLoading as a backstop.
        /// </summary>
        private async void Load()
        {
            try { await LoadTicketDetailsAsync(); }
            catch (Exception ex) { AppLogger.LogError("TicketDetail.Load", ex); IsLoading = false; }
        }

        /// <summary>
        /// Does the visible full load: IsLoading stays set throughout, and each catch sets send and
        /// close enablement and the messages list for the outcome that occurred.
        /// </summary>
        private async Task LoadTicketDetailsAsync()
        {
            try
            {
                IsLoading = true;
                AppLogger.Log($"TicketDetail: loading ticket {_ticketId}.");

                // 🔥 Step 1: ปิด offline mode ก่อน load (ให้เห็น loading indicator)
                IsOffline = false;

                // Built once and shared by the four requests of this load.
                var apiService = new ApiService(TokenStore.GetAccessToken());

                // Load ticket info
                // 🔥 API requirement timeout 30s for momentum API calls
                string url = $"{ConstantsComon.HomeApiUrl}/api/Support/tickets/{_ticketId}";
                string json;
                // Only the ticket request here can reach the catches below, because the helper
                // loads handle their own errors.
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    json = await apiService.GetStringOrThrowAsync(url, timeoutCts.Token);
                }

                // A body of "null" makes Ticket null, which turns off reply, close and
                // IsInProgress through the Ticket setter.
                Ticket = JsonConvert.DeserializeObject<TicketViewModel>(json);

                await LoadMessages(apiService);
                await LoadEcuInfo(apiService);
                await LoadOperations(apiService);

                // If no reply, we might disable send by default, or rely on Logic
                IsSendEnabled = Ticket != null && Ticket.CanReply;
                IsCloseEnabled = Ticket != null && Ticket.CanClose;
                AppLogger.Log($"TicketDetail: loaded ticket {_ticketId} successfully.");
            }
            catch (OperationCanceledException) when (PageToken.IsCancellationRequested)
            {
                // Page navigated away — silently exit, no toast
                AppLogger.Log("TicketDetail.Load: cancelled (page navigated away).");
            }
            catch (OperationCanceledException)
            {
                // A timeout does not set offline mode; the page shows the normal empty text
                // instead of the offline text.
                AppLogger.Log("TicketDetail.Load: request timed out.");
                IsSendEnabled = false;
                IsCloseEnabled = false;
                Messages = new List<TicketMessageViewModel>();
            }
            catch (HttpRequestException hex) when (SupportErrorHelper.IsUnauthorizedError(hex))
            {
                // 🔥 401 → expire session, no network banner
                AppLogger.Log("TicketDetail.Load: 401 Unauthorized (session expired).");
                // Session expiry leaves Messages as they were, unlike the timeout and general
                // branches.
                MarkSessionExpired();
                IsSendEnabled = false;
                IsCloseEnabled = false;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketDetail.Load", ex);
                // Only network errors switch the page to offline; other failures disable actions
                // but keep the online wording.
                if (SupportErrorHelper.IsNetworkError(ex))
                {
                    IsOffline = true;
                }
                IsSendEnabled = false;
                IsCloseEnabled = false;
                Messages = new List<TicketMessageViewModel>();
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Fetches the client-visible messages with a 30 second timeout; any failure, including bad
        /// JSON, leaves an empty list so bindings never see a stale failure.
        /// </summary>
        private async Task LoadMessages(ApiService apiService)
        {
            try
            {
                string url = $"{ConstantsComon.HomeApiUrl}/api/Support/tickets/{_ticketId}/messages/client";
                string json;
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    json = await apiService.GetStringOrThrowAsync(url, timeoutCts.Token);
                }

                // A body of "null" deserializes to a null list, which the derived properties treat
                // as no messages.
                Messages = JsonConvert.DeserializeObject<List<TicketMessageViewModel>>(json);
            }
            catch
            {
                Messages = new List<TicketMessageViewModel>();
            }
        }

        /// <summary>
        /// Leaves EcuInfo unchanged when the body is empty or the literal "null", and clears it
        /// only when the request or parse throws.
        /// </summary>
        private async Task LoadEcuInfo(ApiService apiService)
        {
            try
            {
                string url = $"{ConstantsComon.HomeApiUrl}/api/Support/tickets/{_ticketId}/ecu-info";
                string json;
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    json = await apiService.GetStringOrThrowAsync(url, timeoutCts.Token);
                }

                if (!string.IsNullOrWhiteSpace(json) && json != "null")
                {
                    EcuInfo = JsonConvert.DeserializeObject<TicketEcuInfoViewModel>(json);
                }
            }
            catch
            {
                EcuInfo = null;
            }
        }

        /// <summary>
        /// Same pattern as LoadMessages: any failure leaves an empty operations list.
        /// </summary>
        private async Task LoadOperations(ApiService apiService)
        {
            try
            {
                string url = $"{ConstantsComon.HomeApiUrl}/api/Support/tickets/{_ticketId}/operations";
                string json;
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    json = await apiService.GetStringOrThrowAsync(url, timeoutCts.Token);
                }

                Operations = JsonConvert.DeserializeObject<List<TicketOperationViewModel>>(json);
            }
            catch
            {
                Operations = new List<TicketOperationViewModel>();
            }
        }

        /// <summary>
        /// Async void so it can be a command delegate; every exception is caught here, and
        /// IsLoading is cleared in finally on every path, including validation failure.
        /// </summary>
        private async void SendReply()
        {

            try
            {
                // Validate: allow empty if we have an attachment (resolution file sent to customer)
                if (string.IsNullOrWhiteSpace(ReplyText) && string.IsNullOrEmpty(AttachedFilePath))
                {
                    CustomMessageBox.ShowWarningThreadSafe("Please enter a reply or attach a file.", "Validation");
                    return;
                }

                // The text is trimmed before sending, so surrounding whitespace is not sent to the
                // server.
                var description = (ReplyText ?? "").Trim();
                IsLoading = true;

                var apiService = new ApiService(TokenStore.GetAccessToken());
                string url = $"{ConstantsComon.HomeApiUrl}/api/Support/tickets/{_ticketId}/reply";

                // Handle File Upload; disposing the request closes the form and the file stream.
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                // The text part is always sent under the "content" field, as an empty string for
                // attachment-only replies.
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent(description ?? ""), "content");

                if (!string.IsNullOrEmpty(AttachedFilePath))
                {
                    // Opened only when the reply is sent; a missing or locked file throws here and
                    // falls to the general error message.
                    var fileStream = File.OpenRead(AttachedFilePath);
                    var fileContent = new StreamContent(fileStream);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    form.Add(fileContent, "attachment", Path.GetFileName(AttachedFilePath));
                }

                request.Content = form;

                // 🔥 This is an important action (submission): user explicitly sent the
                // reply, so a successful response must be trusted even if the body
                // cannot be parsed. Timeout raised to 60s for large/compressed
                // attachments uploaded over varying connections.
                HttpResponseMessage response;
                // The 60 second limit covers the whole send, including the upload of the
                // attachment.
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    response = await apiService.SendWithRefreshAsync(request, timeoutCts.Token);
                }

                // The reply text and attachment are cleared only on success, so after a failure
                // the user can retry without re-entering them.
                if (response.IsSuccessStatusCode)
                {
                    ReplyText = "";
                    AttachedFilePath = null;

                    AppLogger.Log($"SupportMsg: Ticket reply successful for ticket {_ticketId}.");
                    CustomMessageBox.ShowSuccessToastThreadSafe("Reply Sent", "Your reply has been delivered successfully.");

                    // Silently reload data immediately; the send's loading state ends first, as
                    // the reload skips while the page is loading.
                    IsLoading = false;
                    await ReloadSilentlyAsync();
                }
                else
                {
                    // 🔥 SAFE: falls back to "Failed to send message" when body is
                    // empty/non-JSON.
                    var serverDetailsStr = await SupportErrorHelper.ExtractServerDetailsAsync(response, "Failed to send message");
                    CustomMessageBox.ShowErrorThreadSafe(serverDetailsStr, "Error");
                }
            }
            catch (OperationCanceledException)
            {
                // The timeout token is the only one passed to the send, so a cancellation here is
                // reported as a timeout.
                AppLogger.Log("SupportMsg: SendReply cancelled (timed out).");
                CustomMessageBox.ShowErrorThreadSafe("Message send timed out. Please check your connection and try again.", "Timeout");
            }
            catch (HttpRequestException hex) when (TryMarkSessionExpired(hex))
            {
                // TryMarkSessionExpired runs inside the filter; when it returns false the
                // exception goes on to the general catch below.
                AppLogger.Log("SupportMsg: SendReply 401 Unauthorized (session expired).");
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketDetail.SendReply", ex);
                CustomMessageBox.ShowErrorThreadSafe("An unexpected error occurred while sending your message.", "Error");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Called when user removes attachment
        /// </summary>
        public void ClearAttachment()
        {
            AttachedFilePath = null;
        }

        /// <summary>
        /// Async void for the command; asks for confirmation first, and returns before IsLoading is
        /// set when the user declines.
        /// </summary>
        private async void CloseTicket()
        {

            try
            {
                var result = CustomMessageBox.ShowConfirmationThreadSafe("Are you sure you want to close this ticket?", "Confirm Close");
                if (!result)
                    return;

                IsLoading = true;
                var apiService = new ApiService(TokenStore.GetAccessToken());
                string url = $"{ConstantsComon.HomeApiUrl}/api/Support/tickets/{_ticketId}/close";

                {
                    // 🔥 This is an important action (user-initiated, confirmed):
                    // trust a successful response even if the body is unparseable.
                    // Timeout raised to 60s.
                    HttpResponseMessage response;
                    using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                    {
                        // The close request is posted with no body.
                        response = await apiService.SendWithRefreshAsync(HttpMethod.Post, url, null, timeoutCts.Token);
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        AppLogger.Log($"SupportMsg: Ticket close successful for ticket {_ticketId}.");

                        // Notify dashboards
                        TicketSyncCoordinator.Instance.PostTicketClosed(_ticketId, Ticket?.ProductName);
                        CustomMessageBox.ShowSuccessToastThreadSafe("Ticket Closed", "Ticket has been closed successfully.");
                        NavigationService.Instance.NavigateTo(ViewKeys.TicketList, null);
                    }
                    else
                    {
                        // 🔥 SAFE: falls back to "Failed to close ticket" when body is
                        // empty/non-JSON.
                        var serverDetailsStr = await SupportErrorHelper.ExtractServerDetailsAsync(response, "Failed to close ticket");
                        CustomMessageBox.ShowErrorThreadSafe(serverDetailsStr, "Error");
                    }
                }
            }
            catch (HttpRequestException hex) when (TryMarkSessionExpired(hex))
            {
                AppLogger.Log("SupportMsg: CloseTicket 401 Unauthorized (session expired).");
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketDetail.CloseTicket", ex);
                // Unlike SendReply, the exception message is included in the error shown to the
                // user.
                CustomMessageBox.ShowErrorThreadSafe($"Error closing ticket: {ex.Message}", "Error");
            }
            finally { IsLoading = false; }
        }

        private void Back()
        {
            // After session expiry, back leads to sign-in rather than the ticket list.
            NavigationService.Instance.NavigateTo(IsSessionExpired ? ViewKeys.SignIn : ViewKeys.TicketList, null);
        }

        /// <summary>
        /// Reloads only the ticket and its messages, with 30 second timeouts; a 401 marks the
        /// session expired when TryMarkSessionExpired accepts it, and other errors are only logged.
        /// </summary>
        private async Task ReloadTicketData(ApiService apiService)
        {
            try
            {
                // Get ticket detail (use /api/Support/tickets/{id})
                string url = $"{ConstantsComon.HomeApiUrl}/api/Support/tickets/{_ticketId}";
                string json;
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    json = await apiService.GetStringOrThrowAsync(url, timeoutCts.Token);
                }

                // As in the full load, a "null" body sets Ticket to null.
                Ticket = JsonConvert.DeserializeObject<TicketViewModel>(json);

                await LoadMessages(apiService);
            }
            catch (HttpRequestException hex) when (TryMarkSessionExpired(hex))
            {
                AppLogger.Log("TicketDetail.ReloadTicketData: 401 Unauthorized (session expired).");
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketDetail.ReloadTicketData", ex);
            }
        }

        private void UpdateUIOnDownloadStart()
        {
            if (LoadingOverlay != null)
            {
                LoadingOverlay.Message = "Downloading...";
                LoadingOverlay.SecondaryMessage = string.Empty;
                LoadingOverlay.ProgressValue = 20;
            }
        }

        /// <summary>
        /// Maps a download stage to overlay text; any stage not listed keeps "Please wait...".
        /// </summary>
        private void UpdateProgressUI(DownloadProgress progress)
        {
            string statusMessage = "Please wait...";

            switch (progress.Stage)
            {
                case DownloadStage.Initializing:
                    statusMessage = "Initializing..."; break;
                case DownloadStage.Downloading:
                    statusMessage = "Downloading..."; break;
                case DownloadStage.Validating:
                    statusMessage = "Validating file..."; break;
                case DownloadStage.Extracting:
                    statusMessage = "Extracting contents..."; break;
                case DownloadStage.Finalizing:
                    statusMessage = "Finalizing..."; break;
            }

            string secondary = string.Empty;
            if (progress.Stage == DownloadStage.Downloading)
            {
                // Converts bytes per second to MB/s with two decimals, for example 2097152 gives
                // "2.00 MB/s".
                string speed = (progress.BytesPerSecond / 1024.0 / 1024.0).ToString("0.00") + " MB/s";
                // A missing estimate shows "--:--"; the mm:ss format drops hours, so an estimate
                // above an hour shows only the minutes and seconds part.
                string eta = progress.EstimatedTimeRemaining?.ToString(@"mm\:ss") ?? "--:--";
                secondary = $"{speed} • ETA: {eta}";
            }

            // Runs on the overlay's dispatcher so the caller may be on any thread; the inner null
            // check covers the overlay being cleared before the delegate runs.
            LoadingOverlay?.Dispatcher.Invoke(() =>
            {
                if (LoadingOverlay != null)
                {
                    // A missing percentage shows as 0.
                    LoadingOverlay.ProgressValue = progress.Percentage ?? 0;
                    LoadingOverlay.Message = statusMessage;
                    LoadingOverlay.SecondaryMessage = secondary;
                }
            });
        }
        /// <summary>
        /// Sets the final stage of the sequence 20, 90, 95, 100 that DownloadFileAsync walks
        /// through.
        /// </summary>
        private void UpdateUIOnSuccess()
        {
            if (LoadingOverlay != null)
            {
                LoadingOverlay.Message = "Download complete!";
                LoadingOverlay.SecondaryMessage = string.Empty;
                LoadingOverlay.ProgressValue = 100;
            }
        }

        private void UpdateUIOnExtraction()
        {
            if (LoadingOverlay != null)
            {
                LoadingOverlay.Message = "Processing file...";
                LoadingOverlay.SecondaryMessage = string.Empty;
                LoadingOverlay.ProgressValue = 90;
            }
        }

        private void UpdateUIOnFinal()
        {
            if (LoadingOverlay != null)
            {
                LoadingOverlay.Message = "Preparing save dialog...";
                LoadingOverlay.SecondaryMessage = string.Empty;
                LoadingOverlay.ProgressValue = 95;
            }
        }

        /// <summary>
        /// Only percent and message reach the overlay; the byte counts are accepted but not used in
        /// the body.
        /// </summary>
        private void ReportProgress(int percent, string message, long bytesSent, long totalBytes)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                LoadingOverlay?.UpdateProgress(percent, message);
            });
        }
        #endregion
    }
}
