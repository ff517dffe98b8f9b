/*
 * WPF view model for searching and downloading immobilizer files through an API client, with
 * search filters, paging, a busy overlay and file downloads. Filters typed into the view are
 * normalized and copied into the "active" fields when a search starts, so later page changes reuse
 * the filters of that search rather than whatever has been typed since. Edits to Brand or Model
 * schedule a search that fires 450 ms after the last edit; if a request is already running, a flag
 * makes the search's finally block schedule it again right away. The first search resolves the
 * category id by name before any request is sent. One page-level token source, cancelled by Back,
 * makes late results and dialogs get dropped, while a separate per-download token source also
 * stops a second download from starting.
 */
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.Helper;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Services;
using PelsaRix.Client.Services.Search;
using PelsaRix.Client.Models;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Shared.Exceptions;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.ViewModels.Support;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PelsaRix.Client.ViewModels.Tools
{
    public class ImmobilizerFilesViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The page size sent is Math.Min(50, 200), which is always 50; the second constant acts
        /// only as a ceiling.
        /// </summary>
        private const int DefaultPageSize = 50;
        private const int MaxResultsPerRequest = 200;
        /// <summary>
        /// The wait after the last Brand or Model edit before a debounced search runs; newer edits
        /// restart it.
        /// </summary>
        private const int SearchDebounceDelayMs = 450;

        private readonly IOriFilesApiClient _apiClient;
        private string _query;
        private string _partNumber;
        private string _softwareNumber;
        private string _brand;
        /// <summary>
        /// Set by ResolveCategoryAsync from the category lookup, and copied into _activeCategoryId
        /// only when positive.
        /// </summary>
        private int? _categoryId;
        private bool _isSearching;
        private int _resultCount;
        private int _currentPage = 1;
        private int _totalPages = 1;
        private int _totalCount;
        private bool _hasNext;
        private bool _hasPrevious;
        /// <summary>
        /// The _active* fields hold the normalized filters of the last search that captured
        /// filters; ChangePageAsync reuses them so paging never picks up unsent edits.
        /// </summary>
        private string _activeQuery;
        private string _activePartNumber;
        private string _activeSoftwareNumber;
        private string _activeBrand;
        private string _model;
        private string _activeModel;
        private int? _activeCategoryId;
        /// <summary>
        /// Source for the one pending debounced search, or null when none is pending; it is
        /// replaced on each schedule and cleared by CancelPendingDebouncedSearch or by the task's
        /// own finally block.
        /// </summary>
        private CancellationTokenSource _debounceSearchCts;
        /// <summary>
        /// Set when a debounced search comes due while a request is still running;
        /// ExecuteSearchAsync's finally block consumes it and schedules the search again
        /// immediately.
        /// </summary>
        private bool _runDebouncedSearchAfterCurrentRequest;
        /// <summary>
        /// Never replaced in this class, so once ExecuteBack cancels it, every later result, dialog
        /// and follow-up search from this instance is skipped.
        /// </summary>
        private readonly CancellationTokenSource _pageCts = new CancellationTokenSource();
        /// <summary>
        /// Non-null exactly while a download is under way; ExecuteDownload returns early when it is
        /// set, so only one download runs at a time.
        /// </summary>
        private CancellationTokenSource _downloadCts;
        private DownloadProgress _currentDownloadProgress;
        private bool _isDownloadOverlayVisible;
        /// <summary>
        /// Becomes true only after a successful category lookup; a failure leaves it false so the
        /// next search tries again.
        /// </summary>
        private bool _isCategoryResolved;
        private bool _isSessionExpired;

        public ImmobilizerFilesViewModel()
        {
            _apiClient = new OriFilesApiClient();
            Results = new ObservableCollection<OriSearchResultItem>();
            // Starts from the global session flag; later changes are only picked up through
            // RefreshSessionExpiredState.
            IsSessionExpired = SessionExpiredHandler.IsSessionExpired;

            // Enabled only while idle, with a live session and a non-blank Brand.
            SearchCommand = new RelayCommand(
                async () => await ExecuteManualSearchAsync(),
                CanExecuteSearch);

            // The target page is computed from CurrentPage when the command runs; ChangePageAsync
            // drops values outside 1..TotalPages.
            PreviousPageCommand = new RelayCommand(
                async () => await ChangePageAsync(CurrentPage - 1),
                CanGoPrevious);

            NextPageCommand = new RelayCommand(
                async () => await ChangePageAsync(CurrentPage + 1),
                CanGoNext);

            DownloadCommand = new RelayCommand<OriSearchResultItem>(
                ExecuteDownload,
                CanExecuteDownload);

            // Enabled only while a download's token source exists and has not been cancelled yet.
            CancelDownloadCommand = new RelayCommand(
                () => _downloadCts?.Cancel(),
                () => _downloadCts != null && !_downloadCts.IsCancellationRequested);

            ClearFiltersCommand = new RelayCommand(
                ExecuteClearFilters,
                () => !IsSessionExpired);

            BackCommand = new RelayCommand(ExecuteBack, null);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string PartNumber
        {
            get => _partNumber;
            set
            {
                if (_partNumber == value)
                {
                    return;
                }

                _partNumber = value;
                OnPropertyChanged(nameof(PartNumber));
            }
        }

        public string Query
        {
            get => _query;
            set
            {
                if (_query == value)
                {
                    return;
                }

                _query = value;
                OnPropertyChanged(nameof(Query));
            }
        }

        public string SoftwareNumber
        {
            get => _softwareNumber;
            set
            {
                if (_softwareNumber == value)
                {
                    return;
                }

                _softwareNumber = value;
                OnPropertyChanged(nameof(SoftwareNumber));
            }
        }

        /// <summary>
        /// Unlike Query, PartNumber and SoftwareNumber, a change here schedules a debounced search.
        /// </summary>
        public string Brand
        {
            get => _brand;
            set
            {
                if (_brand == value) return;
                _brand = value;
                OnPropertyChanged(nameof(Brand));
                ScheduleDebouncedSearch();
            }
        }

        public string Model
        {
            get => _model;
            set
            {
                if (_model == value) return;
                _model = value;
                OnPropertyChanged(nameof(Model));
                ScheduleDebouncedSearch();
            }
        }

        public int? CategoryId
        {
            get => _categoryId;
            set
            {
                if (_categoryId == value)
                {
                    return;
                }

                _categoryId = value;
                OnPropertyChanged(nameof(CategoryId));
            }
        }

        /// <summary>
        /// The HasNext, HasPrevious and overlay getters all read IsSearching, so their change
        /// notifications are raised here as well.
        /// </summary>
        public bool IsSearching
        {
            get => _isSearching;
            private set
            {
                if (_isSearching == value)
                {
                    return;
                }

                _isSearching = value;
                OnPropertyChanged(nameof(IsSearching));
                OnPropertyChanged(nameof(HasNext));
                OnPropertyChanged(nameof(HasPrevious));
                OnPropertyChanged(nameof(OverlayIsVisible));
                OnPropertyChanged(nameof(OverlayIsIndeterminate));
                OnPropertyChanged(nameof(OverlayMessage));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// The paging getters also read this flag, so their notifications are raised with it.
        /// </summary>
        public bool IsSessionExpired
        {
            get => _isSessionExpired;
            private set
            {
                if (_isSessionExpired == value)
                {
                    return;
                }

                _isSessionExpired = value;
                OnPropertyChanged(nameof(IsSessionExpired));
                OnPropertyChanged(nameof(HasNext));
                OnPropertyChanged(nameof(HasPrevious));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public int ResultCount
        {
            get => _resultCount;
            private set
            {
                if (_resultCount == value)
                {
                    return;
                }

                _resultCount = value;
                OnPropertyChanged(nameof(ResultCount));
            }
        }

        public int CurrentPage
        {
            get => _currentPage;
            private set
            {
                if (_currentPage == value)
                {
                    return;
                }

                _currentPage = value;
                OnPropertyChanged(nameof(CurrentPage));
                OnPropertyChanged(nameof(PageInfo));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Values below 1 are clamped to 1; a server total of 0 becomes 1, so PageInfo reads "Page
        /// 1 of 1" and ChangePageAsync still has a valid upper bound.
        /// </summary>
        public int TotalPages
        {
            get => _totalPages;
            private set
            {
                var normalized = value < 1 ? 1 : value;
                if (_totalPages == normalized)
                {
                    return;
                }

                _totalPages = normalized;
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(PageInfo));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public int TotalCount
        {
            get => _totalCount;
            private set
            {
                if (_totalCount == value)
                {
                    return;
                }

                _totalCount = value;
                OnPropertyChanged(nameof(TotalCount));
            }
        }

        public bool HasNext
        {
            // Combines the server's flag with the live busy and session state, so the flag reads
            // false during a search even when a next page exists.
            get => _hasNext && !IsSearching && !IsSessionExpired;
            private set
            {
                if (_hasNext == value)
                {
                    return;
                }

                _hasNext = value;
                OnPropertyChanged(nameof(HasNext));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool HasPrevious
        {
            // Same rule as HasNext: the stored server flag is masked while searching or after the
            // session has expired.
            get => _hasPrevious && !IsSearching && !IsSessionExpired;
            private set
            {
                if (_hasPrevious == value)
                {
                    return;
                }

                _hasPrevious = value;
                OnPropertyChanged(nameof(HasPrevious));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string PageInfo => $"Page {CurrentPage} of {TotalPages}";

        public DownloadProgress CurrentDownloadProgress
        {
            get => _currentDownloadProgress;
            private set
            {
                if (Equals(_currentDownloadProgress, value)) return;
                _currentDownloadProgress = value;
                OnPropertyChanged(nameof(CurrentDownloadProgress));
                OnPropertyChanged(nameof(OverlayIsIndeterminate));
                OnPropertyChanged(nameof(OverlayProgressValue));
                OnPropertyChanged(nameof(OverlaySecondaryMessage));
                OnPropertyChanged(nameof(OverlayMessage));
            }
        }

        public bool IsDownloadOverlayVisible
        {
            get => _isDownloadOverlayVisible;
            private set
            {
                if (_isDownloadOverlayVisible == value) return;
                _isDownloadOverlayVisible = value;
                OnPropertyChanged(nameof(IsDownloadOverlayVisible));
                OnPropertyChanged(nameof(OverlayIsVisible));
                OnPropertyChanged(nameof(OverlayIsIndeterminate));
                OnPropertyChanged(nameof(OverlayMessage));
                OnPropertyChanged(nameof(OverlayCancelCommand));
            }
        }

        public bool OverlayIsVisible => IsSearching || IsDownloadOverlayVisible;
        /// <summary>
        /// A search always shows an indeterminate bar; a download shows one only in its
        /// Initializing stage, before real percentages arrive.
        /// </summary>
        public bool OverlayIsIndeterminate => IsSearching || (IsDownloadOverlayVisible && CurrentDownloadProgress?.Stage == DownloadStage.Initializing);
        public double OverlayProgressValue => CurrentDownloadProgress?.Percentage ?? 0.0;
        
        /// <summary>
        /// Null when no download is running, so the overlay shown during a search offers no cancel
        /// action.
        /// </summary>
        public ICommand OverlayCancelCommand => IsDownloadOverlayVisible ? CancelDownloadCommand : null;

        /// <summary>
        /// A running search takes precedence over any download stage in the text shown.
        /// </summary>
        public string OverlayMessage
        {
            get
            {
                if (IsSearching) return "Searching...";
                if (IsDownloadOverlayVisible && CurrentDownloadProgress != null)
                {
                    switch (CurrentDownloadProgress.Stage)
                    {
                        case DownloadStage.Initializing: return "Initializing...";
                        case DownloadStage.Downloading: return "Downloading...";
                        case DownloadStage.Validating: return "Validating file...";
                        case DownloadStage.Extracting: return "Extracting contents...";
                        case DownloadStage.Finalizing: return "Finalizing...";
                        default: return "Please wait...";
                    }
                }
                return string.Empty;
            }
        }

        public string OverlaySecondaryMessage
        {
            get
            {
                // Speed and ETA are only shown in the Downloading stage. For example, 2,621,440
                // bytes per second gives "2.50 MB/s", and an ETA of 95 seconds gives "01:35". The
                // mm:ss format drops hours, so 1:02:03 shows as "02:03", and a null ETA shows
                // "--:--".
                if (IsDownloadOverlayVisible && CurrentDownloadProgress != null && CurrentDownloadProgress.Stage == DownloadStage.Downloading)
                {
                    double speedMBps = CurrentDownloadProgress.BytesPerSecond / (1024.0 * 1024.0);
                    string speedStr = $"{speedMBps:0.00} MB/s";
                    string etaStr = CurrentDownloadProgress.EstimatedTimeRemaining?.ToString(@"mm\:ss") ?? "--:--";
                    return $"{speedStr} • ETA: {etaStr}";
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
        /// A pending debounced search or a queued follow-up is dropped, so neither runs right after
        /// the explicit search.
        /// </summary>
        private async Task ExecuteManualSearchAsync()
        {
            CancelPendingDebouncedSearch();
            _runDebouncedSearchAfterCurrentRequest = false;
            await ExecuteSearchAsync(page: 1, captureCurrentFilters: true);
        }

        /// <summary>
        /// Runs one page request. With captureCurrentFilters true it takes a new snapshot of the
        /// filters; with false it pages through the last snapshot. The category is resolved before
        /// the IsSearching guard because ResolveCategoryAsync toggles IsSearching itself.
        /// EnsureSessionActive also requires a non-blank Brand, so a blank Brand ends the call
        /// without any message.
        /// </summary>
        private async Task ExecuteSearchAsync(int page, bool captureCurrentFilters)
        {
            if (!_isCategoryResolved)
            {
                await ResolveCategoryAsync();
                if (!_isCategoryResolved)
                    return;
            }

            if (!EnsureSessionActive())
            {
                return;
            }

            if (IsSearching)
            {
                return;
            }

            var searchQuery = captureCurrentFilters
                ? SearchInputHelper.Normalize(Query)
                : _activeQuery;

            if (captureCurrentFilters)
            {
                _activeQuery = searchQuery;
                _activePartNumber = SearchInputHelper.Normalize(PartNumber);
                _activeSoftwareNumber = SearchInputHelper.Normalize(SoftwareNumber);
                _activeBrand = SearchInputHelper.Normalize(Brand);
                _activeModel = SearchInputHelper.Normalize(Model);
                // Only a positive id is sent; null, 0 or a negative id leaves the category filter
                // out.
                _activeCategoryId = CategoryId.HasValue && CategoryId.Value > 0
                    ? CategoryId
                    : null;
            }

            try
            {
                IsSearching = true;

                var request = new OriFileSearchRequest
                {
                    Query = _activeQuery,
                    PartNumber = _activePartNumber,
                    SoftwareNumber = _activeSoftwareNumber,
                    Brand = _activeBrand,
                    CarModels = _activeModel,
                    CategoryId = _activeCategoryId,
                    Page = page,
                    PageSize = Math.Min(DefaultPageSize, MaxResultsPerRequest),
                    OnlyVagFrfSgo = false
                };

                AppLogger.Log("ImmobilizerFiles", "ImmobilizerFiles.Search - Request: Query='" + (request.Query ?? "<null>") +
                    "', CategoryId=" + (request.CategoryId.HasValue ? request.CategoryId.Value.ToString() : "<null>"));

                // Leaving the page while the request is in flight discards its result instead of
                // filling a list nobody sees.
                var result = await _apiClient.SearchAsync(request, _pageCts.Token);
                if (_pageCts.IsCancellationRequested)
                    return;

                AppLogger.Log("ImmobilizerFiles", $"ImmobilizerFiles.Search - API returned {result?.Items?.Count ?? 0} results");

                // The existing collection is refilled rather than replaced because Results is
                // get-only and bound by the view.
                Results.Clear();

                if (result?.Items != null)
                {
                    foreach (var item in result.Items)
                    {
                        Results.Add(item);
                    }
                }

                ResultCount = Results.Count;
                // Values from the server take priority; a null result counts as an empty page at
                // the requested number, with one page and a total of 0.
                CurrentPage = result?.Page ?? page;
                TotalPages = result?.TotalPages ?? 1;
                TotalCount = result?.TotalCount ?? 0;
                HasPrevious = result?.HasPrevious ?? false;
                HasNext = result?.HasNext ?? false;

                AppLogger.Log("ImmobilizerFiles", $"ImmobilizerFiles.Search - ResultCount set to {ResultCount}");
            }
            catch (OperationCanceledException)
            {
                // Search canceled — silent exit.
            }
            catch (Exception ex)
            {
                if (_pageCts.IsCancellationRequested)
                    return;

                AppLogger.LogError("ImmobilizerFiles.Search", ex);

                // An unauthorized error marks the session as expired without a dialog; the paging
                // getters then read false and the commands are requeried.
                if (SupportErrorHelper.IsUnauthorizedError(ex))
                {
                    IsSessionExpired = true;
                    return;
                }

                MessageBoxHelper.ShowDialog(
                    Strings.SearchFailedMessage + ": " + SupportErrorHelper.GetUserFriendlyMessage(ex),
                    Strings.SearchErrorTitle,
                    MessageBoxImage.Error,
                    MessageBoxButton.OK);
            }
            finally
            {
                // IsSearching must be false before the follow-up is scheduled. With a zero delay,
                // RunDebouncedSearchAsync reaches its IsSearching check at once, and if that were
                // still true it would only set the flag again and never search.
                IsSearching = false;
                if (_runDebouncedSearchAfterCurrentRequest && !_pageCts.IsCancellationRequested)
                {
                    _runDebouncedSearchAfterCurrentRequest = false;
                    ScheduleDebouncedSearch(immediate: true);
                }
            }
        }

        private async Task ChangePageAsync(int page)
        {
            // For example, with TotalPages 3, a request for page 4 or page 0 is ignored; requests
            // during a search are ignored as well.
            if (IsSearching || page < 1 || page > TotalPages)
            {
                return;
            }

            await ExecuteSearchAsync(page, captureCurrentFilters: false);
        }

        /// <summary>
        /// The previous pending search is cancelled first, so only the latest edit leads to a
        /// request. The task is not awaited because RunDebouncedSearchAsync catches its own
        /// exceptions.
        /// </summary>
        private void ScheduleDebouncedSearch(bool immediate = false)
        {
            CancelPendingDebouncedSearch();

            var debounceCts = new CancellationTokenSource();
            _debounceSearchCts = debounceCts;
            _ = RunDebouncedSearchAsync(debounceCts, immediate ? 0 : SearchDebounceDelayMs);
        }

        /// <summary>
        /// Task.Delay throws OperationCanceledException when the token is cancelled during the
        /// wait, and the catch below treats that as silent.
        /// </summary>
        private async Task RunDebouncedSearchAsync(CancellationTokenSource debounceCts, int delayMs)
        {
            try
            {
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs, debounceCts.Token);
                }

                // Also covers a cancellation that arrives when there is no delay or just after the
                // delay ends.
                if (debounceCts.Token.IsCancellationRequested)
                {
                    return;
                }

                // Brand or Model edits only trigger a search when Query already holds a usable
                // token, as defined by HasValidQueryToken.
                var normalizedQuery = SearchInputHelper.Normalize(Query);
                if (!HasValidQueryToken(normalizedQuery))
                {
                    return;
                }

                if (IsSearching)
                {
                    _runDebouncedSearchAfterCurrentRequest = true;
                    return;
                }

                AppLogger.Log("ImmobilizerFiles", "ImmobilizerFiles.Search - Debounce triggered request");
                await ExecuteSearchAsync(page: 1, captureCurrentFilters: true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppLogger.LogError("ImmobilizerFiles.SearchDebounce", ex);
            }
            finally
            {
                // Clears the field only if it still points to this source; a newer schedule may
                // have replaced it, and that one must stay cancellable.
                if (ReferenceEquals(_debounceSearchCts, debounceCts))
                {
                    _debounceSearchCts = null;
                }

                // Each run disposes its own source; CancelPendingDebouncedSearch only cancels and
                // never disposes.
                debounceCts.Dispose();
            }
        }

        private void CancelPendingDebouncedSearch()
        {
            // The field is cleared before Cancel, so the cancelled task's finally block finds a
            // different reference and leaves the field alone.
            var existing = _debounceSearchCts;
            if (existing == null)
            {
                return;
            }

            _debounceSearchCts = null;
            existing.Cancel();
        }

        /// <summary>
        /// Requires at least one token of two or more characters after splitting on underscores and
        /// whitespace. For example, "a_b" splits into "a" and "b" and fails, while "a bc" passes
        /// because of "bc".
        /// </summary>
        private static bool HasValidQueryToken(string normalizedQuery)
        {
            if (string.IsNullOrWhiteSpace(normalizedQuery))
            {
                return false;
            }

            return normalizedQuery
                .Split(new[] { '_', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim())
                .Any(token => token.Length >= 2);
        }

        private bool CanExecuteSearch()
        {
            // Can-execute checks are polled by WPF, so this is also where a session expiry
            // recorded elsewhere gets picked up.
            RefreshSessionExpiredState();
            return !IsSearching &&
                   !IsSessionExpired &&
                   !string.IsNullOrWhiteSpace(Brand);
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
        /// The method is async void, so every exception has to be handled inside it. It returns
        /// early when the session has expired, Brand is blank, the item is null or another download
        /// is running.
        /// </summary>
        private async void ExecuteDownload(OriSearchResultItem item)
        {
            if (!EnsureSessionActive()) return;
            if (item == null) return;
            if (_downloadCts != null) return;

            try
            {
                // Locked files are reported without starting a download.
                if (item.IsLocked)
                {
                    AppLogger.Log($"ImmobilizerFiles.Download: Early UX lock triggered for {item.AccessLevel}");
                    MessageBoxHelper.ShowInfo(
                        $"This file requires a {item.AccessLevel} plan.",
                        "Upgrade Required");
                    return;
                }

                // Only .frf and .sgo keep their own extension; anything else is saved with .bin.
                var extension = NormalizeExtension(item.FileExtension);
                var fileName = BuildSafeDefaultFileName(item, extension);
                // For example, an extension of ".frf" gives the filter "FRF files
                // (*.frf)|*.frf|All Files (*.*)|*.*".
                var dialog = new SaveFileDialog
                {
                    FileName = fileName,
                    Filter = $"{extension.TrimStart('.').ToUpperInvariant()} files (*{extension})|*{extension}|All Files (*.*)|*.*",
                    DefaultExt = extension,
                    Title = Strings.SaveOriFileDialogTitle
                };

                // If the dialog is dismissed, nothing is downloaded and the finally block only
                // resets an overlay that was never shown.
                if (dialog.ShowDialog() == true)
                {
                    // The token source is created before the request, and the requery enables
                    // Cancel while blocking a second download.
                    _downloadCts = new CancellationTokenSource();
                    CommandManager.InvalidateRequerySuggested();

                    // Progress<T> posts each report to the synchronization context captured when
                    // it is created, so when it is built on the UI thread the bound properties are
                    // updated there.
                    var progress = new Progress<DownloadProgress>(p => 
                    {
                        CurrentDownloadProgress = p;
                    });

                    var context = new DownloadContext
                    {
                        CancellationToken = _downloadCts.Token,
                        Progress = progress
                    };

                    // A starting value is set before the first report arrives, so the overlay
                    // opens in its indeterminate "Initializing..." state.
                    CurrentDownloadProgress = new DownloadProgress(DownloadStage.Initializing, 0, 0, 0, null);
                    IsDownloadOverlayVisible = true;
                    await _apiClient.DownloadAsync(item.FileId, dialog.FileName, context);
                    
                    // After leaving the page, the success message is not shown even though the
                    // file was written.
                    if (_pageCts.IsCancellationRequested)
                        return;

                    MessageBoxHelper.ShowInfo(
                        string.Format(Strings.FileDownloadedSuccessfullyTemplate, dialog.FileName),
                        Strings.DownloadCompleteTitle);
                }
            }
            catch (OperationCanceledException)
            {
                // Download canceled by the user.
                AppLogger.Log("ImmobilizerFiles.Download: Cancelled by user.");
            }
            catch (SubscriptionRequiredException ex)
            {
                if (_pageCts.IsCancellationRequested)
                    return;

                AppLogger.Log($"ImmobilizerFiles.Download: SubscriptionRequired for {ex.RequiredAccessLevel}");
                MessageBoxHelper.ShowInfo(
                    $"This file requires a {ex.RequiredAccessLevel} plan.",
                    "Upgrade Required");
            }
            catch (Exception ex)
            {
                if (_pageCts.IsCancellationRequested) return;

                AppLogger.LogError("ImmobilizerFiles.Download", ex);

                if (SupportErrorHelper.IsUnauthorizedError(ex))
                {
                    IsSessionExpired = true;
                    return;
                }

                MessageBoxHelper.ShowDialog(
                    Strings.DownloadFailed + ": " + SupportErrorHelper.GetUserFriendlyMessage(ex),
                    Strings.DownloadErrorTitle,
                    MessageBoxImage.Error,
                    MessageBoxButton.OK);
            }
            finally
            {
                // Runs on every outcome: the overlay and progress are reset and the token source
                // is released, so Cancel is disabled and a new download can start.
                IsDownloadOverlayVisible = false;
                CurrentDownloadProgress = null;
                _downloadCts?.Dispose();
                _downloadCts = null;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private bool CanExecuteDownload(OriSearchResultItem item)
        {
            RefreshSessionExpiredState();
            return item != null && !IsSearching && !IsSessionExpired;
        }

        /// <summary>
        /// For example, " FRF" becomes ".frf", "sgo" becomes ".sgo", and "zip", null or blank
        /// become ".bin".
        /// </summary>
        private static string NormalizeExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return ".bin";
            }

            var normalized = extension.Trim();
            if (!normalized.StartsWith("."))
            {
                normalized = "." + normalized;
            }

            if (string.Equals(normalized, ".frf", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, ".sgo", StringComparison.OrdinalIgnoreCase))
            {
                return normalized.ToLowerInvariant();
            }

            return ".bin";
        }

        /// <summary>
        /// Uses the server's file name, trimmed, with every character that is invalid in a file
        /// name replaced by '_'. For example, "a/b:c.frf" becomes "a_b_c.frf". Without a name, an
        /// item with FileId 42 and extension ".sgo" gets "ori_file_42.sgo". A name that is provided
        /// keeps its own extension.
        /// </summary>
        private static string BuildSafeDefaultFileName(OriSearchResultItem item, string extension)
        {
            var fileName = item?.OriginalFileName;

            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = $"ori_file_{item?.FileId ?? 0}{extension}";
            }
            else
            {
                fileName = fileName.Trim();
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var safeName = new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
            if (string.IsNullOrWhiteSpace(safeName))
            {
                return $"ori_file_{item?.FileId ?? 0}{extension}";
            }

            return safeName;
        }

        /// <summary>
        /// Clears both the typed filters and their active snapshot along with the paging state.
        /// CategoryId and _activeCategoryId are kept.
        /// </summary>
        private void ExecuteClearFilters()
        {
            CancelPendingDebouncedSearch();
            _runDebouncedSearchAfterCurrentRequest = false;

            Query = null;
            PartNumber = null;
            SoftwareNumber = null;
            // Setting Brand and Model to null schedules a debounced search through their setters,
            // but with Query now null it stops at the token check.
            Brand = null;
            Model = null;

            _activeQuery = null;
            _activePartNumber = null;
            _activeSoftwareNumber = null;
            _activeBrand = null;
            _activeModel = null;

            Results.Clear();
            ResultCount = 0;
            CurrentPage = 1;
            TotalPages = 1;
            TotalCount = 0;
            HasPrevious = false;
            HasNext = false;
        }

        /// <summary>
        /// _pageCts is cancelled for good here, so any request still running drops its results and
        /// dialogs after navigation.
        /// </summary>
        private void ExecuteBack()
        {
            _pageCts.Cancel();
            _downloadCts?.Cancel();
            CancelPendingDebouncedSearch();
            _runDebouncedSearchAfterCurrentRequest = false;
            RefreshSessionExpiredState();

            // With an expired session the user is sent to sign-in instead of the services menu.
            NavigationService.Instance.NavigateTo(IsSessionExpired ? ViewKeys.SignIn : ViewKeys.EcuServicesMenu);
        }

        /// <summary>
        /// Only moves from active to expired; once set, the flag is never cleared on this instance.
        /// </summary>
        public void RefreshSessionExpiredState()
        {
            if (!IsSessionExpired && SessionExpiredHandler.IsSessionExpired)
            {
                IsSessionExpired = true;
            }
        }

        private bool EnsureSessionActive()
        {
            RefreshSessionExpiredState();
            // A blank Brand counts as inactive as well, which is why both searches and downloads
            // require a brand.
            return !IsSessionExpired && !string.IsNullOrWhiteSpace(Brand);
        }

        /// <summary>
        /// Looks the category up by exact name and stores its id. IsSearching is set during the
        /// lookup so the overlay shows and other searches are blocked. When the lookup fails or the
        /// name is not found, a dialog is shown and the flag stays false, so the next search
        /// repeats the lookup.
        /// </summary>
        private async Task ResolveCategoryAsync()
        {
            if (_isCategoryResolved) return;

            try
            {
                IsSearching = true;
                var categories = await _apiClient.GetCategoriesAsync();
                var target = categories.FirstOrDefault(c => c.Name == "IMMOBILIZER_FILES");
                if (target == null)
                {
                    MessageBoxHelper.ShowDialog("Immobilizer category not found in the database. Please contact support.", "Configuration Error", MessageBoxImage.None, MessageBoxButton.OK);
                    CategoryId = null;
                }
                else
                {
                    CategoryId = target.Id;
                    _isCategoryResolved = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("ImmobilizerFiles.Init", ex);
                MessageBoxHelper.ShowDialog("Failed to load configuration. Please check your connection.", "Network Error", MessageBoxImage.None, MessageBoxButton.OK);
                CategoryId = null;
            }
            finally
            {
                // SearchCommand is told to re-evaluate explicitly, because IsSearching has
                // returned to false and the category state may have changed.
                IsSearching = false;
                (SearchCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }
}
