/*
 * Runs a paged search over ORI firmware files and downloads a chosen file to disk. Typing in Query
 * schedules a debounced search, and the search command runs one at once. Both copy the editable
 * filters into the _active* fields, and paging reuses those fields, so edits that were never
 * submitted don't leak into later pages. IsSearching gates the commands; a debounced search that
 * fires during a request is deferred and replayed when that request ends. Search and download
 * share one overlay, whose text and progress are computed from IsSearching,
 * IsDownloadOverlayVisible and the latest DownloadProgress. Back cancels the page token, which
 * every result handler checks before touching the UI. After construction, session expiry only ever
 * moves from false to true.
 */
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Models;
using PelsaRix.Client.Services;
using PelsaRix.Client.Services.Search;
using PelsaRix.Client.Shared.Exceptions;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.ViewModels.Support;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PelsaRix.Client.ViewModels.Tools
{
    /// <summary>
    /// ViewModel for the VAG Flash Repository (ORI Files).
    /// Handles searching and downloading original firmware files from the API.
    /// </summary>
    public class VagFlashRepositoryViewModel : INotifyPropertyChanged
    {
        private const int DefaultPageSize = 50;
        /// <summary>
        /// PageSize is sent as Math.Min(50, 200) = 50, so this value only matters as a cap if
        /// DefaultPageSize is raised above it.
        /// </summary>
        private const int MaxResultsPerRequest = 200;
        /// <summary>
        /// Quiet period after the last Query edit before a debounced search fires; each new edit
        /// restarts it.
        /// </summary>
        private const int SearchDebounceDelayMs = 450;

        private readonly IOriFilesApiClient _apiClient;
        private string? _query;
        private string? _partNumber;
        private string? _softwareNumber;
        private string? _brand;
        private int? _categoryId;
        private bool _isSearching;
        private int _resultCount;
        private int _totalCount;
        private bool _hasNext;
        private bool _hasPrevious;
        /// <summary>
        /// The _active* fields hold the filters of the last submitted search; ChangePageAsync
        /// passes captureCurrentFilters false so these, not the text boxes, drive each page
        /// request.
        /// </summary>
        private string? _activeQuery;
        private string? _activePartNumber;
        private string? _activeSoftwareNumber;
        private string? _activeBrand;
        private int? _activeCategoryId;
        /// <summary>
        /// Token of the one pending debounce run; ScheduleDebouncedSearch replaces it and the run
        /// clears it when done, so null means nothing is pending.
        /// </summary>
        private CancellationTokenSource? _debounceSearchCts;
        /// <summary>
        /// Set when a debounce fires while a request is in flight; the finally of
        /// ExecuteSearchAsync consumes it and replays the search with no delay.
        /// </summary>
        private bool _runDebouncedSearchAfterCurrentRequest;
        private int _currentPage = 1;
        private int _totalPages = 1;
        /// <summary>
        /// Page-lifetime token, cancelled only by ExecuteBack and never recreated, so once Back
        /// runs, every pending search or download result is discarded.
        /// </summary>
        private readonly CancellationTokenSource _pageCts = new();
        /// <summary>
        /// Non-null exactly while a download runs; it acts as the download busy flag and drives
        /// CancelDownloadCommand's CanExecute.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        private DownloadProgress? _currentDownloadProgress;
        private bool _isDownloadOverlayVisible;
        private bool _isSessionExpired;

        public VagFlashRepositoryViewModel()
        {
            _apiClient = new OriFilesApiClient();
            Results = new ObservableCollection<OriSearchResultItem>();
            // Seeds the local flag from the global handler so a view opened after expiry starts
            // with its commands disabled.
            IsSessionExpired = SessionExpiredHandler.IsSessionExpired;

            SearchCommand = new RelayCommand(async () => await ExecuteManualSearchAsync(), CanExecuteSearch);
            // ChangePageAsync rejects out-of-range pages, e.g. CurrentPage 1 gives 0, which is
            // ignored.
            PreviousPageCommand = new RelayCommand(async () => await ChangePageAsync(CurrentPage - 1), CanGoPrevious);
            NextPageCommand = new RelayCommand(async () => await ChangePageAsync(CurrentPage + 1), CanGoNext);
            DownloadCommand = new RelayCommand<OriSearchResultItem>(ExecuteDownload, CanExecuteDownload);
            // Enabled only while a download token exists and has not yet been cancelled, so a
            // second click does nothing.
            CancelDownloadCommand = new RelayCommand(() => _downloadCts?.Cancel(), () => _downloadCts != null && !_downloadCts.IsCancellationRequested);
            ClearFiltersCommand = new RelayCommand(ExecuteClearFilters, () => !IsSessionExpired);
            BackCommand = new RelayCommand(ExecuteBack);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string? PartNumber
        {
            get => _partNumber;
            set
            {
                if (_partNumber != value)
                {
                    _partNumber = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Only Query triggers a debounced search; the other filters take effect on the next search
        /// that captures them.
        /// </summary>
        public string? Query
        {
            get => _query;
            set
            {
                if (_query != value)
                {
                    _query = value;
                    OnPropertyChanged();
                    ScheduleDebouncedSearch();
                }
            }
        }

        public string? SoftwareNumber
        {
            get => _softwareNumber;
            set
            {
                if (_softwareNumber != value)
                {
                    _softwareNumber = value;
                    OnPropertyChanged();
                }
            }
        }

        public string? Brand
        {
            get => _brand;
            set
            {
                if (_brand != value)
                {
                    _brand = value;
                    OnPropertyChanged();
                }
            }
        }

        public int? CategoryId
        {
            get => _categoryId;
            set
            {
                if (_categoryId != value)
                {
                    _categoryId = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsSearching
        {
            get => _isSearching;
            private set
            {
                if (_isSearching != value)
                {
                    _isSearching = value;
                    OnPropertyChanged();
                    // HasNext, HasPrevious and the overlay read IsSearching in their getters, so
                    // bindings and commands must be told they changed too.
                    OnPropertyChanged(nameof(HasNext));
                    // Same reason for the overlay properties, which the next lines raise as well.
                    OnPropertyChanged(nameof(HasPrevious));
                    OnPropertyChanged(nameof(OverlayIsVisible));
                    OnPropertyChanged(nameof(OverlayIsIndeterminate));
                    OnPropertyChanged(nameof(OverlayMessage));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsSessionExpired
        {
            get => _isSessionExpired;
            private set
            {
                if (_isSessionExpired != value)
                {
                    _isSessionExpired = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(HasNext));
                    OnPropertyChanged(nameof(HasPrevious));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public int ResultCount
        {
            get => _resultCount;
            private set
            {
                if (_resultCount != value)
                {
                    _resultCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public int CurrentPage
        {
            get => _currentPage;
            private set
            {
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PageInfo));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Values below 1 are stored as 1, e.g. an API TotalPages of 0 shows "Page 1 of 1" and
        /// keeps ChangePageAsync's upper bound valid.
        /// </summary>
        public int TotalPages
        {
            get => _totalPages;
            private set
            {
                var normalized = value < 1 ? 1 : value;
                if (_totalPages != normalized)
                {
                    _totalPages = normalized;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PageInfo));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public int TotalCount
        {
            get => _totalCount;
            private set
            {
                if (_totalCount != value)
                {
                    _totalCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool HasNext
        {
            // Combines the server flag with the busy and session state; that is why the
            // IsSearching and IsSessionExpired setters raise HasNext and HasPrevious.
            get => _hasNext && !IsSearching && !IsSessionExpired;
            private set
            {
                if (_hasNext != value)
                {
                    _hasNext = value;
                    OnPropertyChanged();
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool HasPrevious
        {
            get => _hasPrevious && !IsSearching && !IsSessionExpired;
            private set
            {
                if (_hasPrevious != value)
                {
                    _hasPrevious = value;
                    OnPropertyChanged();
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string PageInfo => $"Page {CurrentPage} of {TotalPages}";

        public DownloadProgress? CurrentDownloadProgress
        {
            get => _currentDownloadProgress;
            private set
            {
                // Each report posted by the Progress callback lands here and refreshes every
                // overlay property derived from it.
                if (!Equals(_currentDownloadProgress, value))
                {
                    _currentDownloadProgress = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(OverlayIsIndeterminate));
                    OnPropertyChanged(nameof(OverlayProgressValue));
                    OnPropertyChanged(nameof(OverlaySecondaryMessage));
                    OnPropertyChanged(nameof(OverlayMessage));
                }
            }
        }

        public bool IsDownloadOverlayVisible
        {
            get => _isDownloadOverlayVisible;
            private set
            {
                if (_isDownloadOverlayVisible != value)
                {
                    _isDownloadOverlayVisible = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(OverlayIsVisible));
                    OnPropertyChanged(nameof(OverlayIsIndeterminate));
                    OnPropertyChanged(nameof(OverlayMessage));
                    OnPropertyChanged(nameof(OverlayCancelCommand));
                }
            }
        }

        public bool OverlayIsVisible => IsSearching || IsDownloadOverlayVisible;

        /// <summary>
        /// A spinner is shown during a search and while a download is still Initializing; later
        /// stages switch to a percentage bar.
        /// </summary>
        public bool OverlayIsIndeterminate => IsSearching || (IsDownloadOverlayVisible && CurrentDownloadProgress?.Stage == DownloadStage.Initializing);
        public double OverlayProgressValue => CurrentDownloadProgress?.Percentage ?? 0;

        /// <summary>
        /// Null while only a search is running, so the overlay offers no cancel button for
        /// searches.
        /// </summary>
        public ICommand? OverlayCancelCommand => IsDownloadOverlayVisible ? CancelDownloadCommand : null;

        public string OverlayMessage
        {
            get
            {
                // Search text wins if a search and a download overlap.
                if (IsSearching) return "Searching...";
                if (IsDownloadOverlayVisible && CurrentDownloadProgress != null)
                {
                    return CurrentDownloadProgress.Stage switch
                    {
                        DownloadStage.Initializing => "Initializing...",
                        DownloadStage.Downloading => "Downloading...",
                        DownloadStage.Validating => "Validating file...",
                        DownloadStage.Extracting => "Extracting contents...",
                        DownloadStage.Finalizing => "Finalizing...",
                        _ => "Please wait..."
                    };
                }
                return string.Empty;
            }
        }

        public string? OverlaySecondaryMessage
        {
            get
            {
                if (IsDownloadOverlayVisible && CurrentDownloadProgress != null && CurrentDownloadProgress.Stage == DownloadStage.Downloading)
                {
                    // Bytes per second over 1,048,576, e.g. 5,242,880 B/s gives "5.00 MB/s"; a
                    // remaining time of 90 s shows "01:30", and no estimate shows "--:--".
                    var mbPerSec = CurrentDownloadProgress.BytesPerSecond / (1024.0 * 1024.0);
                    var speed = $"{mbPerSec:0.00} MB/s";
                    var eta = CurrentDownloadProgress.EstimatedTimeRemaining?.ToString(@"mm\:ss") ?? "--:--";
                    return $"{speed} • ETA: {eta}";
                }
                return string.Empty;
            }
        }

        public ObservableCollection<OriSearchResultItem> Results { get; }

        public ICommand SearchCommand { get; }
        public ICommand PreviousPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand DownloadCommand { get; }
        public ICommand CancelDownloadCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand BackCommand { get; }

        /// <summary>
        /// Drops any pending or deferred debounce first, so a manual search is not followed by a
        /// duplicate one.
        /// </summary>
        private async Task ExecuteManualSearchAsync()
        {
            CancelPendingDebouncedSearch();
            _runDebouncedSearchAfterCurrentRequest = false;
            await ExecuteSearchAsync(page: 1, captureCurrentFilters: true);
        }

        private async Task ExecuteSearchAsync(int page, bool captureCurrentFilters)
        {
            // Checked before the busy guard so an expired session is latched even if a search is
            // already running.
            if (!EnsureSessionActive())
            {
                return;
            }

            // Re-entrancy guard; debounce runs set the deferred flag themselves before reaching
            // this point.
            if (IsSearching) return;

            // Format validation — boş veya tek karakterlik tokenlarla /search atılmasın
            var effectiveQuery = captureCurrentFilters
                ? SearchInputHelper.Normalize(Query)
                : _activeQuery;
            // A manual search with no usable token warns the user; debounced runs validate earlier
            // and stay silent.
            if (!HasValidQueryToken(effectiveQuery))
            {
                MessageBoxHelper.ShowWarning(
                    PelsaRix.Client.Resources.Strings.Strings.SearchQueryTooShortMessage,
                    PelsaRix.Client.Resources.Strings.Strings.InvalidSearchTitle);
                return;
            }

            if (captureCurrentFilters)
            {
                _activeQuery = effectiveQuery;
                _activePartNumber = SearchInputHelper.Normalize(PartNumber);
                _activeSoftwareNumber = SearchInputHelper.Normalize(SoftwareNumber);
                _activeBrand = SearchInputHelper.Normalize(Brand);
                // Zero or negative category ids are sent as null, meaning no category filter.
                _activeCategoryId = CategoryId.HasValue && CategoryId.Value > 0 ? CategoryId : null;
            }

            try
            {
                // Set inside the try so the finally always clears it, even when the request
                // throws.
                IsSearching = true;

                // Build request
                var request = new OriFileSearchRequest
                {
                    Query = _activeQuery,
                    PartNumber = _activePartNumber,
                    SoftwareNumber = _activeSoftwareNumber,
                    Brand = _activeBrand,
                    CategoryId = _activeCategoryId,
                    Page = page,
                    PageSize = Math.Min(DefaultPageSize, MaxResultsPerRequest),
                    OnlyVagFrfSgo = true
                };

                AppLogger.Log("VagFlashRepository", $"VagFlashRepository.Search - Request: Query='{request.Query ?? "<null>"}', CategoryId={request.CategoryId?.ToString() ?? "<null>"}");

                var searchResult = await _apiClient.SearchAsync(request, _pageCts.Token);
                // If Back ran while the request was awaited, the results are dropped and the UI is
                // left untouched.
                if (_pageCts.IsCancellationRequested)
                {
                    return;
                }
                
                AppLogger.Log("VagFlashRepository", $"VagFlashRepository.Search - API returned {searchResult?.Items?.Count ?? 0} results");

                // Update UI
                Results.Clear();
                if (searchResult?.Items != null)
                {
                    foreach (var item in searchResult.Items)
                    {
                        Results.Add(item);
                    }
                }

                ResultCount = Results.Count;
                // The server's page number is preferred over the requested one; the requested page
                // is the fallback when the result is null.
                CurrentPage = searchResult?.Page ?? page;
                TotalPages = searchResult?.TotalPages ?? 1;
                TotalCount = searchResult?.TotalCount ?? 0;
                HasPrevious = searchResult?.HasPrevious ?? false;
                HasNext = searchResult?.HasNext ?? false;

                
                AppLogger.Log("VagFlashRepository", $"VagFlashRepository.Search - ResultCount set to {ResultCount}");
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                if (_pageCts.IsCancellationRequested)
                {
                    return;
                }
                AppLogger.LogError("VagFlashRepository.Search", ex);
                
                // An unauthorized error latches the session as expired instead of showing a
                // dialog; the requery then disables every command gated on it.
                if (SupportErrorHelper.IsUnauthorizedError(ex))
                {
                    IsSessionExpired = true;
                    return;
                }

                
                // User-friendly message
                MessageBoxHelper.ShowDialog($"{Strings.SearchFailedMessage}: {SupportErrorHelper.GetUserFriendlyMessage(ex)}", Strings.SearchErrorTitle, MessageBoxImage.Error, MessageBoxButton.OK);
            }
            finally
            {
                // Cleared before the replay check so the replayed run does not see IsSearching and
                // defer itself again.
                IsSearching = false;

                if (_runDebouncedSearchAfterCurrentRequest && !_pageCts.IsCancellationRequested)
                {
                    _runDebouncedSearchAfterCurrentRequest = false;
                    // Immediate because the user already waited out the quiet period while the
                    // request ran.
                    ScheduleDebouncedSearch(immediate: true);
                }
            }
        }

        /// <summary>
        /// Both guards repeat the CanExecute checks, since the command can be invoked after state
        /// has changed.
        /// </summary>
        private async Task ChangePageAsync(int page)
        {
            if (IsSearching) return;
            if (page < 1 || page > TotalPages) return;
            await ExecuteSearchAsync(page, captureCurrentFilters: false);
        }

        /// <summary>
        /// Each call cancels the previous run and starts a fresh one, so rapid typing produces a
        /// single search after the last keystroke.
        /// </summary>
        private void ScheduleDebouncedSearch(bool immediate = false)
        {
            CancelPendingDebouncedSearch();

            var debounceCts = new CancellationTokenSource();
            _debounceSearchCts = debounceCts;

            // Fire-and-forget; RunDebouncedSearchAsync catches and logs its own exceptions.
            _ = RunDebouncedSearchAsync(debounceCts, immediate ? 0 : SearchDebounceDelayMs);
        }

        /// <summary>
        /// Owns the token source it is given and disposes it in its finally, whether it ran, was
        /// cancelled or failed.
        /// </summary>
        private async Task RunDebouncedSearchAsync(CancellationTokenSource debounceCts, int delayMs)
        {
            try
            {
                if (delayMs > 0)
                {
                    // A cancel during the wait throws OperationCanceledException, which the catch
                    // below swallows.
                    await Task.Delay(delayMs, debounceCts.Token);
                }

                // Covers the zero-delay path, where no Task.Delay observes the token.
                if (debounceCts.Token.IsCancellationRequested)
                {
                    return;
                }

                // Format validation — geri silme akışında boş token'la search tetiklenmesin
                if (!HasValidQueryToken(SearchInputHelper.Normalize(Query)))
                {
                    return;
                }

                // Defer instead of dropping, so the latest text is searched once the current
                // request finishes.
                if (IsSearching)
                {
                    _runDebouncedSearchAfterCurrentRequest = true;
                    return;
                }

                AppLogger.Log("VagFlashRepository", "VagFlashRepository.Search - Debounce triggered request");
                await ExecuteSearchAsync(page: 1, captureCurrentFilters: true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("VagFlashRepository.SearchDebounce", ex);
            }
            finally
            {
                // Clears the field only if it still points at this run, since a newer schedule may
                // already have replaced it.
                if (ReferenceEquals(_debounceSearchCts, debounceCts))
                {
                    _debounceSearchCts = null;
                }

                debounceCts.Dispose();
            }
        }

        /// <summary>
        /// Nulls the field before cancelling, so the cancelled run's finally sees a different
        /// reference and leaves a newer token alone; disposal is left to that run.
        /// </summary>
        private void CancelPendingDebouncedSearch()
        {
            var pendingCts = _debounceSearchCts;
            if (pendingCts == null)
            {
                return;
            }

            _debounceSearchCts = null;
            pendingCts.Cancel();
        }

        /// <summary>
        /// Returns true when the normalized query contains at least one token
        /// of two or more characters.
        /// </summary>
        private static bool HasValidQueryToken(string? normalizedQuery)
        {
            if (string.IsNullOrWhiteSpace(normalizedQuery)) return false;
            // Underscores also split tokens, e.g. "a_b" gives "a" and "b" and fails, while "a 04E"
            // passes on "04E".
            return normalizedQuery
                .Split(new[] { '_', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim())
                .Any(token => token.Length >= 2);
        }

        /// <summary>
        /// The three CanExecute checks refresh the session latch because WPF requeries them often,
        /// so an expiry flagged elsewhere disables the commands without an event here.
        /// </summary>
        private bool CanExecuteSearch()
        {
            RefreshSessionExpiredState();
            return !IsSearching && !IsSessionExpired;
        }

        private bool CanGoPrevious()
        {
            RefreshSessionExpiredState();
            return HasPrevious;
        }

        private bool CanGoNext()
        {
            RefreshSessionExpiredState();
            return HasNext;
        }

        /// <summary>
        /// async void, so every exception must be caught inside; the checks run in order session,
        /// null item, then an already-running download.
        /// </summary>
        private async void ExecuteDownload(OriSearchResultItem? item)
        {
            if (!EnsureSessionActive())
            {
                return;
            }
            if (item == null) return;
            if (_downloadCts != null) return; // Already downloading

            try
            {
                // Locked items are rejected before the save dialog, so the user never picks a path
                // for a file they can't download.
                if (item.IsLocked)
                {
                    AppLogger.Log($"VagFlashRepository.Download: Early UX lock triggered for {item.AccessLevel}");
                    MessageBoxHelper.ShowInfo($"This file requires a {item.AccessLevel} plan.", "Upgrade Required");
                    return;
                }

                // Default extension - API sends without dot sometimes
                var defaultExt = NormalizeExtension(item.FileExtension);
                var defaultFileName = BuildSafeDefaultFileName(item, defaultExt);

                var dialog = new SaveFileDialog
                {
                    FileName = defaultFileName,
                    Filter = $"{defaultExt.TrimStart('.').ToUpperInvariant()} files (*{defaultExt})|*{defaultExt}|All Files (*.*)|*.*",
                    DefaultExt = defaultExt,
                    Title = Strings.SaveOriFileDialogTitle
                };

                // Cancelling the dialog skips the download; the finally still runs and only resets
                // state that is already idle.
                if (dialog.ShowDialog() == true)
                {
                    // Created before any await so the _downloadCts guard above rejects further
                    // downloads straight away.
                    _downloadCts = new CancellationTokenSource();
                    CommandManager.InvalidateRequerySuggested();

                    // Progress<T> captures the current synchronization context, so reports from
                    // the client are posted back to the UI thread before setting the property.
                    var progress = new Progress<DownloadProgress>(p => CurrentDownloadProgress = p);
                    var context = new DownloadContext
                    {
                        CancellationToken = _downloadCts.Token,
                        Progress = progress
                    };

                    // A starting report is set before the overlay opens, so it shows
                    // "Initializing..." with a spinner and not an empty message.
                    CurrentDownloadProgress = new DownloadProgress(DownloadStage.Initializing, 0, 0, 0, null);
                    IsDownloadOverlayVisible = true;

                    await _apiClient.DownloadAsync(item.FileId, dialog.FileName, context);
                    
                    // After Back, completion is not announced.
                    if (_pageCts.IsCancellationRequested)
                    {
                        return;
                    }
                    
                    MessageBoxHelper.ShowInfo(
                        string.Format(Strings.FileDownloadedSuccessfullyTemplate, dialog.FileName),
                        Strings.DownloadCompleteTitle);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation handled by UI state, no error dialog needed
                AppLogger.Log("VagFlashRepository.Download: Cancelled by user.");
            }
            catch (SubscriptionRequiredException subEx)
            {
                // Plan errors from the server get the same message as the IsLocked check, unless
                // the view has already been left.
                if (_pageCts.IsCancellationRequested)
                {
                    return;
                }
                AppLogger.Log($"VagFlashRepository.Download: SubscriptionRequired for {subEx.RequiredAccessLevel}");
                MessageBoxHelper.ShowInfo($"This file requires a {subEx.RequiredAccessLevel} plan.", "Upgrade Required");
            }
            catch (Exception ex)
            {
                if (_pageCts.IsCancellationRequested)
                {
                    return;
                }
                AppLogger.LogError("VagFlashRepository.Download", ex);
                
                if (SupportErrorHelper.IsUnauthorizedError(ex))
                {
                    IsSessionExpired = true;
                    return;
                }

                
                MessageBoxHelper.ShowDialog($"{Strings.DownloadFailed}: {SupportErrorHelper.GetUserFriendlyMessage(ex)}", Strings.DownloadErrorTitle, MessageBoxImage.Error, MessageBoxButton.OK);
            }
            finally
            {
                // Runs for success, cancel and failure alike, so the overlay always closes and a
                // new download becomes possible.
                IsDownloadOverlayVisible = false;
                CurrentDownloadProgress = null;
                _downloadCts?.Dispose();
                _downloadCts = null;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// A second download while one runs is rejected inside ExecuteDownload, not here.
        /// </summary>
        private bool CanExecuteDownload(OriSearchResultItem? item)
        {
            RefreshSessionExpiredState();
            return item != null && !IsSearching && !IsSessionExpired;
        }

        /// <summary>
        /// Keeps only .frf and .sgo, lower-cased; anything else becomes .bin, e.g. "FRF" gives
        /// ".frf", " sgo " gives ".sgo", "zip" or null gives ".bin".
        /// </summary>
        private static string NormalizeExtension(string? extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return ".bin";
            }

            var normalized = extension.Trim();
            if (!normalized.StartsWith("."))
            {
                normalized = $".{normalized}";
            }

            return normalized.Equals(".frf", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals(".sgo", StringComparison.OrdinalIgnoreCase)
                ? normalized.ToLowerInvariant()
                : ".bin";
        }

        /// <summary>
        /// The server's file name is used as it stands, without appending the extension; the
        /// fallback uses the id, e.g. FileId 42 with ".frf" gives "ori_file_42.frf".
        /// </summary>
        private static string BuildSafeDefaultFileName(OriSearchResultItem? item, string extension)
        {
            var rawName = item?.OriginalFileName;
            if (string.IsNullOrWhiteSpace(rawName))
            {
                rawName = $"ori_file_{item?.FileId ?? 0}{extension}";
            }
            else
            {
                rawName = rawName.Trim();
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            // Each character Windows forbids in a file name becomes an underscore, e.g.
            // "a/b:c.frf" gives "a_b_c.frf".
            var sanitized = new string(rawName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
            return string.IsNullOrWhiteSpace(sanitized)
                ? $"ori_file_{item?.FileId ?? 0}{extension}"
                : sanitized;
        }

        private void ExecuteClearFilters()
        {
            CancelPendingDebouncedSearch();
            _runDebouncedSearchAfterCurrentRequest = false;

            // Setting Query schedules a new debounced search through its setter; that run finds an
            // empty query and returns without searching.
            Query = null;
            PartNumber = null;
            SoftwareNumber = null;
            Brand = null;
            CategoryId = null;
            // The active filters are cleared too, so no later page request can reuse the old
            // search.
            _activeQuery = null;
            _activePartNumber = null;
            _activeSoftwareNumber = null;
            _activeBrand = null;
            _activeCategoryId = null;
            Results.Clear();
            ResultCount = 0;
            CurrentPage = 1;
            TotalPages = 1;
            TotalCount = 0;
            HasPrevious = false;
            HasNext = false;
        }

        private void ExecuteBack()
        {
            // The page token is cancelled first, so searches and downloads still in flight skip
            // their UI updates and dialogs.
            _pageCts.Cancel();
            _downloadCts?.Cancel();
            CancelPendingDebouncedSearch();
            _runDebouncedSearchAfterCurrentRequest = false;

            RefreshSessionExpiredState();
            // An expired session sends the user to sign-in instead of the services menu.
            var destination = IsSessionExpired ? ViewKeys.SignIn : ViewKeys.EcuServicesMenu;
            NavigationService.Instance.NavigateTo(destination);
        }

        /// <summary>
        /// One-way latch: it only copies an expiry from the global handler and never clears the
        /// local flag.
        /// </summary>
        public void RefreshSessionExpiredState()
        {
            if (!IsSessionExpired &&
                SessionExpiredHandler.IsSessionExpired)
            {
                IsSessionExpired = true;
            }
        }

        private bool EnsureSessionActive()
        {
            RefreshSessionExpiredState();
            return !IsSessionExpired;
        }
    }
}
