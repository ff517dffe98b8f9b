/*
 * Drives a paged ORI file search screen: the user fills free-text and identifier fields and picks
 * from cascading vehicle brand, ECU maker and ECU model lists, and SearchCommand or the page
 * commands run SearchAsync. SearchAsync first looks up the ECU category id from the API and keeps
 * it, then validates the input. It builds an OriFileSearchRequest from the normalized fields and
 * fills Groups with one OriFileGroupViewModel per result group. Each group receives a
 * download-command factory that sends every download through one shared cancellation source, so
 * only one download runs at a time. A single overlay shows either the search spinner or the
 * download progress, and the busy flag and session-expiry checks gate the commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Models;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using PelsaRix.Client.Services.OriFiles;
using PelsaRix.Client.Services.Search;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Domain.OriFiles.DTO;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Shared.Services;
using OriFileSearchRequest = PelsaRix.Shared.Domain.OriFiles.DTO.OriFileSearchRequest;

namespace PelsaRix.Client.ViewModels.OriFiles
{
    public class OriSearchViewModel : SupportBaseViewModel
    {
        /// <summary>
        /// Runs the paged search; the API client below is used for the category lookup and is
        /// handed to each result group.
        /// </summary>
        private readonly OriFilesClientService _service;
        private readonly IOriFilesApiClient _apiClient;
        /// <summary>
        /// Supplies the brand, model, ECU maker and ECU model lists for the cascading pickers.
        /// </summary>
        private readonly VehicleDataService _vehicleDataService;

        public OriSearchViewModel()
        {
            _service = new OriFilesClientService();
            _apiClient = new OriFilesApiClient();
            // Falls back to a service built with null when the locator returns null, so the
            // pickers still have a service object to query.
            _vehicleDataService = ServiceLocator.Get<VehicleDataService>() ?? new VehicleDataService(null);

            Groups = new ObservableCollection<OriFileGroupViewModel>();
            VehicleBrands = new ObservableCollection<string>();
            EcuBrands = new ObservableCollection<string>();
            EcuModels = new ObservableCollection<string>();
            // Fills VehicleBrands once here; the ECU lists stay empty until a vehicle producer is
            // chosen.
            LoadBrands();

            // Page and TotalPages both start at 1, so both paging commands are disabled before the
            // first search.
            PageSize = OriFileSearchRequest.DefaultPageSize;
            Page = 1;
            TotalPages = 1;

            // Disabled while a search or category lookup holds the busy flag or while the session
            // has expired; the IsSearching setter calls InvalidateRequerySuggested so this
            // predicate is read again.
            SearchCommand = new RelayCommand(async () => await SearchAsync(true), () => !_isBusy && !IsSessionExpired);
            // Page - 1 and Page + 1 are computed when the command runs, and ChangePageAsync checks
            // the range again, so a click outside 1..TotalPages does nothing.
            PreviousPageCommand = new RelayCommand(async () => await ChangePageAsync(Page - 1), () => CanGoPrevious);
            NextPageCommand = new RelayCommand(async () => await ChangePageAsync(Page + 1), () => CanGoNext);
            BackCommand = new RelayCommand(Back, null);
            NavigateToRequestFilesCommand = new RelayCommand(NavigateToRequestFiles, null);

            // Cancel only signals the token. The source is disposed and cleared by the download's
            // own finally block, and this predicate turns false as soon as IsCancellationRequested
            // becomes true.
            CancelDownloadCommand = new RelayCommand(() => 
            {
                _downloadCts?.Cancel();
            }, () => _downloadCts != null && !_downloadCts.IsCancellationRequested);
        }

        public ObservableCollection<OriFileGroupViewModel> Groups { get; }

        public bool HasNoResults
        {
            get { return _hasNoResults; }
            private set
            {
                if (_hasNoResults == value) return;
                _hasNoResults = value;
                OnPropertyChanged(nameof(HasNoResults));
            }
        }

        public bool IsSearching
        {
            get { return _isSearching; }
            private set
            {
                // Raises a change for every derived property that reads IsSearching and requeries
                // the commands; otherwise the overlay and paging bindings would keep showing stale
                // values.
                if (_isSearching == value) return;
                _isSearching = value;
                OnPropertyChanged(nameof(IsSearching));
                OnPropertyChanged(nameof(CanGoPrevious));
                OnPropertyChanged(nameof(CanGoNext));
                OnPropertyChanged(nameof(HasNoResults));
                OnPropertyChanged(nameof(OverlayIsVisible));
                OnPropertyChanged(nameof(OverlayIsIndeterminate));
                OnPropertyChanged(nameof(OverlayMessage));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string LoadingMessage
        {
            get { return _loadingMessage; }
            private set
            {
                // Also notifies OverlayMessage, because the overlay shows this text while a search
                // runs.
                if (_loadingMessage == value) return;
                _loadingMessage = value;
                OnPropertyChanged(nameof(LoadingMessage));
                OnPropertyChanged(nameof(OverlayMessage));
            }
        }

        public string SearchPartNumber
        {
            get { return _searchPartNumber; }
            set
            {
                if (_searchPartNumber == value) return;
                _searchPartNumber = value;
                OnPropertyChanged(nameof(SearchPartNumber));
            }
        }

        public string SearchSoftwareNumber
        {
            get { return _searchSoftwareNumber; }
            set
            {
                if (_searchSoftwareNumber == value) return;
                _searchSoftwareNumber = value;
                OnPropertyChanged(nameof(SearchSoftwareNumber));
            }
        }

        public ObservableCollection<string> VehicleBrands { get; }
        public ObservableCollection<string> EcuBrands { get; }
        public ObservableCollection<string> EcuModels { get; }

        public string SearchEcuBuild
        {
            get { return _searchEcuBuild; }
            set
            {
                if (_searchEcuBuild == value) return;
                _searchEcuBuild = value;
                OnPropertyChanged(nameof(SearchEcuBuild));
            }
        }

        public string SearchVehicleProducer
        {
            get { return _searchVehicleProducer; }
            set
            {
                if (_searchVehicleProducer == value) return;
                _searchVehicleProducer = value;
                OnPropertyChanged(nameof(SearchVehicleProducer));
                // Changing the vehicle brand rebuilds both ECU lists. The chosen ECU producer text
                // is kept, and the model list is rebuilt for it under the new brand; the list ends
                // up empty if that maker has no models there.
                UpdateEcuBrands();
                UpdateEcuModels();
            }
        }

        public string SearchEcuProducer
        {
            get { return _searchEcuProducer; }
            set
            {
                if (_searchEcuProducer == value) return;
                _searchEcuProducer = value;
                OnPropertyChanged(nameof(SearchEcuProducer));
                // Only the model list depends on the ECU producer, so the maker list is left as it
                // is.
                UpdateEcuModels();
            }
        }

        public string SearchQuery
        {
            get { return _searchQuery; }
            set
            {
                if (_searchQuery == value) return;
                _searchQuery = value;
                OnPropertyChanged(nameof(SearchQuery));
            }
        }

        public string SearchSwUpgrade
        {
            get { return _searchSwUpgrade; }
            set
            {
                if (_searchSwUpgrade == value) return;
                _searchSwUpgrade = value;
                OnPropertyChanged(nameof(SearchSwUpgrade));
            }
        }

        public string SearchEcuProdNr
        {
            get { return _searchEcuProdNr; }
            set
            {
                if (_searchEcuProdNr == value) return;
                _searchEcuProdNr = value;
                OnPropertyChanged(nameof(SearchEcuProdNr));
            }
        }

        public string SearchEcuProducerSoftware
        {
            get { return _searchEcuProducerSoftware; }
            set
            {
                if (_searchEcuProducerSoftware == value) return;
                _searchEcuProducerSoftware = value;
                OnPropertyChanged(nameof(SearchEcuProducerSoftware));
            }
        }

        public int Page
        {
            get { return _page; }
            private set
            {
                if (_page == value) return;
                _page = value;
                OnPropertyChanged(nameof(Page));
                OnPropertyChanged(nameof(CanGoPrevious));
                OnPropertyChanged(nameof(CanGoNext));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public int PageSize { get; }

        public int TotalPages
        {
            get { return _totalPages; }
            private set
            {
                if (_totalPages == value) return;
                // Clamps to at least 1, so a result that reports 0 pages stores 1 and the pager
                // shows page 1 of 1. The equality check above compares the unclamped value.
                _totalPages = value < 1 ? 1 : value;
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(CanGoPrevious));
                OnPropertyChanged(nameof(CanGoNext));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public int TotalCount
        {
            get { return _totalCount; }
            private set
            {
                if (_totalCount == value) return;
                _totalCount = value;
                OnPropertyChanged(nameof(TotalCount));
            }
        }

        /// <summary>
        /// Both properties read the busy flag and are raised again when IsSearching, Page or
        /// TotalPages change. Example: on page 3 of 3, next is disabled and previous is allowed.
        /// </summary>
        public bool CanGoPrevious { get { return !_isBusy && !_isSearching && !IsSessionExpired && Page > 1; } }
        public bool CanGoNext { get { return !_isBusy && !_isSearching && !IsSessionExpired && Page < TotalPages; } }

        public ICommand SearchCommand { get; }
        public ICommand PreviousPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand NavigateToRequestFilesCommand { get; }

        public ICommand CancelDownloadCommand { get; }

        public DownloadProgress CurrentDownloadProgress
        {
            get { return _currentDownloadProgress; }
            private set
            {
                // Equals also handles the null that is assigned when a download ends, and the
                // overlay getters that read the progress are raised again along with it.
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
            get { return _isDownloadOverlayVisible; }
            private set
            {
                if (_isDownloadOverlayVisible == value) return;
                _isDownloadOverlayVisible = value;
                OnPropertyChanged(nameof(IsDownloadOverlayVisible));
                // Also raises OverlayCancelCommand, so the overlay's cancel action exists only
                // during downloads.
                OnPropertyChanged(nameof(OverlayIsVisible));
                OnPropertyChanged(nameof(OverlayIsIndeterminate));
                OnPropertyChanged(nameof(OverlayMessage));
                OnPropertyChanged(nameof(OverlayCancelCommand));
            }
        }

        public bool OverlayIsVisible
        {
            get { return IsSearching || IsDownloadOverlayVisible; }
        }

        public bool OverlayIsIndeterminate
        {
            // Reads CurrentDownloadProgress.Stage whenever the download overlay is visible. This
            // relies on the progress being set before the overlay is shown and cleared only after
            // it is hidden.
            get { return IsSearching || (IsDownloadOverlayVisible && CurrentDownloadProgress.Stage == DownloadStage.Initializing); }
        }

        public double OverlayProgressValue
        {
            // A null progress reads as 0, so the bar is empty when no download is being reported.
            get { return CurrentDownloadProgress?.Percentage ?? 0; }
        }

        /// <summary>
        /// Null while only a search is running, which leaves the overlay without a cancel action.
        /// </summary>
        public ICommand OverlayCancelCommand => IsDownloadOverlayVisible ? CancelDownloadCommand : null;

        public string OverlayMessage
        {
            get
            {
                // A running search takes precedence over the download text.
                if (IsSearching)
                    return LoadingMessage;

                if (IsDownloadOverlayVisible)
                {
                    switch (CurrentDownloadProgress.Stage)
                    {
                        case DownloadStage.Initializing:
                            return "Initializing...";
                        case DownloadStage.Downloading:
                            return "Downloading...";
                        case DownloadStage.Validating:
                            return "Validating file...";
                        case DownloadStage.Extracting:
                            return "Extracting contents...";
                        case DownloadStage.Finalizing:
                            return "Finalizing...";
                        default:
                            return "Please wait...";
                    }
                }

                return string.Empty;
            }
        }

        public string OverlaySecondaryMessage
        {
            get
            {
                if (IsDownloadOverlayVisible && CurrentDownloadProgress.Stage == DownloadStage.Downloading)
                {
                    // Converts bytes per second to mebibytes per second; for example, 3,145,728
                    // B/s shows as 3.00 MB/s.
                    var speed = CurrentDownloadProgress.BytesPerSecond / 1024d / 1024d; // MB/s
                    // TimeSpan custom formats need the escaped colon. 95 seconds shows as 01:35,
                    // and a missing estimate shows as --:--.
                    var time = CurrentDownloadProgress.EstimatedTimeRemaining?.ToString("mm\\:ss") ?? "--:--";
                    return $"{speed:0.00} MB/s • ETA: {time}";
                }

                return string.Empty;
            }
        }

        private async Task SearchAsync(bool resetPage)
        {
            // The session is checked before the busy flag is touched.
            if (!EnsureSessionActive())
            {
                return;
            }

            // Prevents a second run while a category lookup, search or page change holds the busy
            // flag.
            if (_isBusy) return;

            _isBusy = true;
            try
            {
                // Resolve ECU Category ID first if needed
                if (!_isCategoryResolved)
                {
                    // Looks up the ECU category once per view model instance. After it succeeds,
                    // _isCategoryResolved skips this block on every later search.
                    IsSearching = true;
                    LoadingMessage = "Resolving category...";
                    var categories = await _apiClient.GetCategoriesAsync();
                    // Matches by name ignoring case and takes the first match; a null category
                    // list counts as not found.
                    var ecuCategory = categories?.FirstOrDefault(c => c.Name.Equals(ConstantsComon.CategoryNames.Ecu, StringComparison.OrdinalIgnoreCase));
                    if (ecuCategory == null)
                    {
                        MessageBoxHelper.ErrorShow("The " + ConstantsComon.CategoryNames.Ecu + " category could not be resolved from the server. Search cannot continue.");
                        // Returning here still runs the finally block, which clears IsSearching
                        // and the busy flag, so the user can retry and the lookup runs again.
                        return;
                    }
                    _ecuCategoryId = ecuCategory.Id;
                    _isCategoryResolved = true;
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ErrorShow("Failed to resolve category: " + ex.Message);
                return;
            }
            finally
            {
                // Releasing the flag here means it is clear while ValidateSearchInput runs and
                // shows any warning dialog; the search phase sets it again below.
                IsSearching = false;
                _isBusy = false;
            }

            // ValidateSearchInput shows its own warning, so returning is all that is left to do.
            if (!ValidateSearchInput()) return;

            _isBusy = true;
            try
            {
                IsSearching = true;
                LoadingMessage = Strings.OriSearchLoadingRepository;
                HasNoResults = false;

                if (resetPage)
                {
                    // A new search from SearchCommand restarts at page 1. Page changes pass false
                    // and keep the Page already set by ChangePageAsync.
                    Page = 1;
                }

                var request = BuildSearchRequest();
                var result = await _service.SearchAsync(request);

                // Groups is cleared only after the service returns, so on an exception the
                // previous results stay on screen.
                Groups.Clear();
                if (result?.Items != null)
                {
                    foreach (var group in result.Items)
                    {
                        // Each group gets the shared API client, this view model's
                        // download-command factory and its session-expiry callback, which ties
                        // every group's downloads to the single cancellation source kept here.
                        Groups.Add(new OriFileGroupViewModel(group, _apiClient, CreateDownloadCommand, TryHandleSessionExpired));
                    }
                }

                // Missing result data falls back to 0 items and 1 page, and HasNoResults then
                // becomes true because Groups is empty.
                TotalCount = result?.TotalCount ?? 0;
                TotalPages = result?.TotalPages ?? 1;
                HasNoResults = Groups.Count == 0;
            }
            catch (Exception ex) when (TryMarkSessionExpired(ex))
            {
                // The exception filter lets TryMarkSessionExpired decide; when it returns true,
                // only this log line is written and no dialog appears.
                AppLogger.Log("OriSearch.SearchAsync: 401 Unauthorized detected");
            }
            catch (Exception ex)
            {
                AppLogger.LogError("OriSearch.SearchAsync", ex);
                // No dialog appears when the helper returns an empty message. Network errors get
                // the dedicated network dialog instead of the message text.
                var userMessage = SupportErrorHelper.GetUserFriendlyMessage(ex);
                if (!string.IsNullOrEmpty(userMessage))
                {
                    if (SupportErrorHelper.IsNetworkError(ex))
                    {
                        MessageBoxHelper.ShowNetworkError();
                    }
                    else
                    {
                        MessageBoxHelper.ErrorShow(userMessage);
                    }
                }
            }
            finally
            {
                IsSearching = false;
                _isBusy = false;
            }
        }

        private async Task ChangePageAsync(int newPage)
        {
            if (!EnsureSessionActive())
            {
                return;
            }

            // Also rejects while IsSearching is true, which covers the category lookup as well as
            // the search.
            if (_isBusy || IsSearching) return;
            if (newPage < 1 || newPage > TotalPages) return;
            // Validation runs before Page is assigned, so invalid input leaves the current page
            // unchanged; SearchAsync validates again before it searches.
            if (!ValidateSearchInput()) return;

            // Page must be set before the search, because BuildSearchRequest reads Page into the
            // request.
            Page = newPage;
            await SearchAsync(false);
        }

        private void LoadBrands()
        {
            VehicleBrands.Clear();
            var brands = _vehicleDataService.GetBrands();
            foreach (var brand in brands)
            {
                VehicleBrands.Add(brand);
            }
        }

        private void UpdateEcuBrands()
        {
            EcuBrands.Clear();
            if (string.IsNullOrWhiteSpace(SearchVehicleProducer)) return;

            // Collects ECU makers across every model of the brand, removes duplicates and sorts
            // them. Example: makers A and B for one model and B and C for another give A, B, C.
            var models = _vehicleDataService.GetModelsForBrand(SearchVehicleProducer);
            var allMakers = models
                .SelectMany(m => _vehicleDataService.GetEcuMakersForModel(SearchVehicleProducer, m))
                .Distinct()
                .OrderBy(e => e)
                .ToList();

            foreach (var maker in allMakers)
            {
                EcuBrands.Add(maker);
            }
        }

        private void UpdateEcuModels()
        {
            EcuModels.Clear();
            // Both a vehicle brand and an ECU maker are needed; otherwise the list stays empty
            // after the clear above.
            if (string.IsNullOrWhiteSpace(SearchVehicleProducer) || string.IsNullOrWhiteSpace(SearchEcuProducer))
                return;

            var models = _vehicleDataService.GetModelsForBrand(SearchVehicleProducer);
            var allEcuModels = models
                .SelectMany(m => _vehicleDataService.GetEcuModelsForMaker(SearchVehicleProducer, m, SearchEcuProducer))
                .Distinct()
                .OrderBy(e => e)
                .ToList();

            foreach (var model in allEcuModels)
            {
                EcuModels.Add(model);
            }
        }

        private OriFileSearchRequest BuildSearchRequest()
        {
            // Every text field goes through SearchInputHelper.Normalize. Hidden files are always
            // excluded, and CategoryId is -1 until the ECU category has been looked up.
            return new OriFileSearchRequest
            {
                Query = SearchInputHelper.Normalize(SearchQuery),
                PartNumber = SearchInputHelper.Normalize(SearchPartNumber),
                SoftwareNumber = SearchInputHelper.Normalize(SearchSoftwareNumber),
                SwUpgrade = SearchInputHelper.Normalize(SearchSwUpgrade),
                EcuProdNr = SearchInputHelper.Normalize(SearchEcuProdNr),
                EcuProducerSoftware = SearchInputHelper.Normalize(SearchEcuProducerSoftware),
                EcuProducer = SearchInputHelper.Normalize(SearchEcuProducer),
                EcuBuild = SearchInputHelper.Normalize(SearchEcuBuild),
                VehicleProducer = SearchInputHelper.Normalize(SearchVehicleProducer),
                IncludeHidden = false,
                CategoryId = _ecuCategoryId ?? -1,
                Page = Page,
                PageSize = PageSize
            };
        }

        private bool ValidateSearchInput()
        {
            // Checks the built request instead of the raw properties, so the rules apply to the
            // normalized values that would be sent.
            var request = BuildSearchRequest();

            bool hasIdentifiers = !string.IsNullOrWhiteSpace(request.PartNumber) ||
                                 !string.IsNullOrWhiteSpace(request.SoftwareNumber) ||
                                 !string.IsNullOrWhiteSpace(request.SwUpgrade) ||
                                 !string.IsNullOrWhiteSpace(request.EcuProdNr) ||
                                 !string.IsNullOrWhiteSpace(request.EcuProducerSoftware) ||
                                 !string.IsNullOrWhiteSpace(request.Query);

            // Example: with only VehicleProducer filled, hasIdentifiers is false and this is true,
            // so the first warning shows. Adding a Query lets the search pass, and leaving every
            // field blank reaches the second warning.
            bool hasHwOrSwOnly = !hasIdentifiers &&
                                (!string.IsNullOrWhiteSpace(request.EcuBuild) ||
                                 !string.IsNullOrWhiteSpace(request.VehicleProducer) ||
                                 !string.IsNullOrWhiteSpace(request.EcuProducer));

            if (hasHwOrSwOnly)
            {
                MessageBoxHelper.ShowWarning(Strings.OriSearchRequireHwOrSwMessage, Strings.InvalidSearchTitle);
                return false;
            }

            if (hasIdentifiers || hasHwOrSwOnly)
                return true;

            MessageBoxHelper.ShowWarning(Strings.OriSearchValidationMessage, Strings.InvalidSearchTitle);
            return false;
        }

        private void Back()
        {
            // Refreshes the session state before choosing where to go, so an expired session goes
            // to sign-in instead of the menu.
            RefreshSessionExpiredState();
            NavigationService.Instance.NavigateTo(
                IsSessionExpired ? ViewKeys.SignIn : ViewKeys.EcuServicesMenu, null);
        }

        private void NavigateToRequestFiles()
        {
            // Uses the same session check as Back, with the request-files view as the target.
            RefreshSessionExpiredState();
            NavigationService.Instance.NavigateTo(
                IsSessionExpired ? ViewKeys.SignIn : ViewKeys.RequestOriFiles, null);
        }

        /// <summary>
        /// Factory handed to each OriFileGroupViewModel. The group supplies the download work and
        /// gets back a session-guarded command whose CanExecute is false while a download from any
        /// group is running.
        /// </summary>
        private ICommand CreateDownloadCommand(Func<DownloadContext, Task> executeDownload)
        {
            return CreateSessionGuardedCommand(
                async () =>
                {
                    // A second guard for when the command runs despite CanExecute; a running
                    // download keeps the source non-null.
                    if (_downloadCts != null) return;

                    _downloadCts = new CancellationTokenSource();
                    // Requeries so the cancel command becomes enabled and every group's download
                    // command is disabled.
                    CommandManager.InvalidateRequerySuggested();

                    // Progress<T> posts its callbacks to the synchronization context captured
                    // here. The progress is stored before the overlay is shown so the overlay
                    // getters find a non-null stage; the overlay appears only on the first report.
                    var progress = new Progress<DownloadProgress>(p =>
                    {
                        CurrentDownloadProgress = p;
                        IsDownloadOverlayVisible = true;
                    });

                    var context = new DownloadContext
                    {
                        CancellationToken = _downloadCts.Token,
                        Progress = progress
                    };

                    try
                    {
                        await executeDownload(context);
                    }
                    finally
                    {
                        // Runs after success, cancellation or failure. The overlay is hidden
                        // before the progress is set to null, because the overlay getters read
                        // CurrentDownloadProgress.Stage whenever it is visible.
                        IsDownloadOverlayVisible = false;
                        CurrentDownloadProgress = null;
                        _downloadCts?.Dispose();
                        _downloadCts = null;
                        CommandManager.InvalidateRequerySuggested();
                    }
                },
                () => _downloadCts == null);
        }

        /// <summary>
        /// Passed to each group as a callback, so failures inside a group go through the same
        /// session-expiry check that the search uses.
        /// </summary>
        private bool TryHandleSessionExpired(Exception ex)
        {
            return TryMarkSessionExpired(ex);
        }

        private bool _isSearching;
        /// <summary>
        /// Non-null only while a download runs. It acts as the single-download lock shared by all
        /// groups and by the cancel command.
        /// </summary>
        private CancellationTokenSource _downloadCts;
        /// <summary>
        /// Null until the category lookup succeeds; until then BuildSearchRequest sends -1.
        /// </summary>
        private int? _ecuCategoryId;
        /// <summary>
        /// Once set, it stays true for the life of the instance, so the lookup is not repeated.
        /// </summary>
        private bool _isCategoryResolved;
        private bool _hasNoResults;
        private string _searchPartNumber;
        private string _searchSoftwareNumber;
        private string _searchEcuBuild;
        private string _searchVehicleProducer;
        private string _searchEcuProducer;
        private string _searchQuery;
        private string _searchSwUpgrade;
        private string _searchEcuProdNr;
        private string _searchEcuProducerSoftware;
        private int _page;
        private int _totalPages;
        private int _totalCount;
        /// <summary>
        /// The initial text. Each search replaces it with the category or repository loading
        /// message, and it is never restored.
        /// </summary>
        private string _loadingMessage = Strings.OriSearchLoadingDefault;
        private DownloadProgress _currentDownloadProgress;
        private bool _isDownloadOverlayVisible;
    }
}
