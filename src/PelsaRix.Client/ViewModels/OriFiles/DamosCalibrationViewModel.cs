/*
 * Runs a paged file search restricted to one category and hosts the downloads started from its
 * results. A search first resolves the category id once by matching category names from the API.
 * It then validates the entered fields, builds a normalized request, calls the search service and
 * rebuilds Groups with one OriFileGroupViewModel per returned group. The paging commands set Page
 * and rerun the same search without resetting it, while the vehicle and ECU maker selections
 * cascade into the EcuBrands and EcuModels pick lists. The _isBusy flag, IsSearching and the
 * download cancellation source gate the commands, and the Overlay* properties merge search and
 * download state into one overlay.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Client.Models;
using PelsaRix.Client.Services;
using PelsaRix.Client.Services.OriFiles;
using PelsaRix.Client.Services.Search;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.Services;
using OriFileSearchRequest = PelsaRix.Shared.Domain.OriFiles.DTO.OriFileSearchRequest;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Domain.OriFiles.DTO;

namespace PelsaRix.Client.ViewModels.OriFiles
{
    public class DamosCalibrationViewModel : SupportBaseViewModel
    {
        private readonly OriFilesClientService _service;
        private readonly IOriFilesApiClient _apiClient;
        private readonly VehicleDataService _vehicleDataService;
        private bool _isSearching;
        /// <summary>
        /// Non-null exactly while a download started through CreateDownloadCommand is running. It
        /// serves both as the one-download-at-a-time lock and as the target of
        /// CancelDownloadCommand.
        /// </summary>
        private CancellationTokenSource _downloadCts;
        /// <summary>
        /// Stays null until the first successful category lookup; BuildSearchRequest sends -1 in
        /// its place.
        /// </summary>
        private int? _damosCategoryId;
        /// <summary>
        /// Set only after a matching category was found, so a failed lookup is tried again on the
        /// next search.
        /// </summary>
        private bool _isCategoryResolved = false;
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
        private string _loadingMessage = Client.Resources.Strings.Strings.OriSearchLoadingDefault;
        private int _page;
        private int _totalPages;
        private int _totalCount;
        private DownloadProgress _currentDownloadProgress;
        private bool _isDownloadOverlayVisible;

        public DamosCalibrationViewModel()
        {
            _service = new OriFilesClientService();
            _apiClient = new OriFilesApiClient();
            // Uses the VehicleDataService from the ServiceLocator, or a new instance when the
            // locator returns null.
            _vehicleDataService = ServiceLocator.Get<VehicleDataService>() ?? new VehicleDataService();

            Groups = new ObservableCollection<OriFileGroupViewModel>();
            VehicleBrands = new ObservableCollection<string>();
            EcuBrands = new ObservableCollection<string>();
            EcuModels = new ObservableCollection<string>();
            // Fills the vehicle brand list once; the ECU maker and model lists are filled later
            // from the selected brand and maker.
            LoadBrands();
            PageSize = OriFileSearchRequest.DefaultPageSize;
            // Page and TotalPages both start at 1, so both paging commands stay disabled until a
            // search returns more than one page.
            Page = 1;
            TotalPages = 1;

            // Category is resolved lazily on first search (not at startup) — see SearchAsync.

            SearchCommand = new RelayCommand(async () => await SearchAsync(resetPage: true),
                () => !_isBusy && !IsSessionExpired);
            // These commands are enabled by CanGoPrevious and CanGoNext; ChangePageAsync still
            // checks the target page against 1 and TotalPages itself.
            PreviousPageCommand = new RelayCommand(async () => await ChangePageAsync(Page - 1), () => CanGoPrevious);
            NextPageCommand = new RelayCommand(async () => await ChangePageAsync(Page + 1), () => CanGoNext);
            BackCommand = new RelayCommand(Back);
            NavigateToRequestFilesCommand = new RelayCommand(NavigateToRequestFiles);
            // Enabled only while a download is in flight and not yet cancelled; it only signals
            // the token handed to the download delegate.
            CancelDownloadCommand = new RelayCommand(() => _downloadCts?.Cancel(),
                () => _downloadCts != null && !_downloadCts.IsCancellationRequested);
        }

        public ObservableCollection<OriFileGroupViewModel> Groups { get; }

        public bool HasNoResults
        {
            get => _hasNoResults;
            private set
            {
                if (_hasNoResults == value) return;
                _hasNoResults = value;
                OnPropertyChanged(nameof(HasNoResults));
            }
        }

        /// <summary>
        /// CanGoPrevious, CanGoNext and the overlay properties all read this value, so each is
        /// re-raised. The requery call asks WPF to re-check every command's CanExecute state.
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
            get => _loadingMessage;
            private set
            {
                if (_loadingMessage == value) return;
                _loadingMessage = value;
                OnPropertyChanged(nameof(LoadingMessage));
                OnPropertyChanged(nameof(OverlayMessage));
            }
        }

        public string SearchPartNumber
        {
            get => _searchPartNumber;
            set
            {
                if (_searchPartNumber == value)
                {
                    return;
                }

                _searchPartNumber = value;
                OnPropertyChanged(nameof(SearchPartNumber));
            }
        }

        public string SearchSoftwareNumber
        {
            get => _searchSoftwareNumber;
            set
            {
                if (_searchSoftwareNumber == value)
                {
                    return;
                }

                _searchSoftwareNumber = value;
                OnPropertyChanged(nameof(SearchSoftwareNumber));
            }
        }

        public ObservableCollection<string> VehicleBrands { get; }

        public ObservableCollection<string> EcuBrands { get; }

        public ObservableCollection<string> EcuModels { get; }

        public string SearchEcuBuild
        {
            get => _searchEcuBuild;
            set
            {
                if (_searchEcuBuild == value) return;
                _searchEcuBuild = value;
                OnPropertyChanged(nameof(SearchEcuBuild));
            }
        }

        /// <summary>
        /// Changing the vehicle brand rebuilds both ECU lists. SearchEcuProducer keeps its value,
        /// so the model list is rebuilt for the new brand using the previously chosen ECU maker.
        /// </summary>
        public string SearchVehicleProducer
        {
            get => _searchVehicleProducer;
            set
            {
                if (_searchVehicleProducer == value) return;
                _searchVehicleProducer = value;
                OnPropertyChanged(nameof(SearchVehicleProducer));
                UpdateEcuBrands();
                UpdateEcuModels();
            }
        }

        /// <summary>
        /// Only the ECU model list depends on the ECU maker, so only that list is rebuilt.
        /// </summary>
        public string SearchEcuProducer
        {
            get => _searchEcuProducer;
            set
            {
                if (_searchEcuProducer == value) return;
                _searchEcuProducer = value;
                OnPropertyChanged(nameof(SearchEcuProducer));
                UpdateEcuModels();
            }
        }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                if (_searchQuery == value)
                {
                    return;
                }

                _searchQuery = value;
                OnPropertyChanged(nameof(SearchQuery));
            }
        }

        public string SearchSwUpgrade
        {
            get => _searchSwUpgrade;
            set
            {
                if (_searchSwUpgrade == value)
                {
                    return;
                }

                _searchSwUpgrade = value;
                OnPropertyChanged(nameof(SearchSwUpgrade));
            }
        }

        public string SearchEcuProdNr
        {
            get => _searchEcuProdNr;
            set
            {
                if (_searchEcuProdNr == value)
                {
                    return;
                }

                _searchEcuProdNr = value;
                OnPropertyChanged(nameof(SearchEcuProdNr));
            }
        }

        public string SearchEcuProducerSoftware
        {
            get => _searchEcuProducerSoftware;
            set
            {
                if (_searchEcuProducerSoftware == value)
                {
                    return;
                }

                _searchEcuProducerSoftware = value;
                OnPropertyChanged(nameof(SearchEcuProducerSoftware));
            }
        }

        /// <summary>
        /// Re-raises CanGoPrevious and CanGoNext because both compare against Page.
        /// </summary>
        public int Page
        {
            get => _page;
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

        /// <summary>
        /// Fixed in the constructor from OriFileSearchRequest.DefaultPageSize and sent with every
        /// request.
        /// </summary>
        public int PageSize { get; }

        public int TotalPages
        {
            get => _totalPages;
            private set
            {
                if (_totalPages == value) return;
                // Values below 1 are stored as 1. For example, a result reporting 0 pages gives
                // TotalPages 1, so with Page 1 CanGoNext is false.
                _totalPages = value < 1 ? 1 : value;
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(CanGoPrevious));
                OnPropertyChanged(nameof(CanGoNext));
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

        /// <summary>
        /// Paging is blocked while a category lookup or search runs, after the session expires, and
        /// on the first page.
        /// </summary>
        public bool CanGoPrevious => !_isBusy && !_isSearching && !IsSessionExpired && Page > 1;

        /// <summary>
        /// Example: Page 2 of TotalPages 3 allows Next, while Page 3 of 3 does not.
        /// </summary>
        public bool CanGoNext => !_isBusy && !_isSearching && !IsSessionExpired && Page < TotalPages;

        public ICommand SearchCommand { get; }

        public ICommand PreviousPageCommand { get; }

        public ICommand NextPageCommand { get; }

        public ICommand BackCommand { get; }

        public ICommand NavigateToRequestFilesCommand { get; }

        public ICommand CancelDownloadCommand { get; }

        public DownloadProgress CurrentDownloadProgress
        {
            get => _currentDownloadProgress;
            private set
            {
                if (Equals(_currentDownloadProgress, value))
                {
                    return;
                }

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
                if (_isDownloadOverlayVisible == value)
                {
                    return;
                }

                _isDownloadOverlayVisible = value;
                OnPropertyChanged(nameof(IsDownloadOverlayVisible));
                OnPropertyChanged(nameof(OverlayIsVisible));
                OnPropertyChanged(nameof(OverlayIsIndeterminate));
                OnPropertyChanged(nameof(OverlayMessage));
                OnPropertyChanged(nameof(OverlayCancelCommand));
            }
        }

        /// <summary>
        /// A running search and a running download share a single overlay.
        /// </summary>
        public bool OverlayIsVisible => IsSearching || IsDownloadOverlayVisible;
        /// <summary>
        /// A search never reports progress, so its bar is always indeterminate; a download bar
        /// becomes determinate once it leaves the Initializing stage. Stage is read only while the
        /// download overlay is visible, and CreateDownloadCommand sets the progress before showing
        /// the overlay and hides the overlay before clearing it.
        /// </summary>
        public bool OverlayIsIndeterminate =>
            IsSearching || (IsDownloadOverlayVisible && CurrentDownloadProgress.Stage == DownloadStage.Initializing);

        /// <summary>
        /// Falls back to 0 when no progress has been reported.
        /// </summary>
        public double OverlayProgressValue => CurrentDownloadProgress?.Percentage ?? 0;

        /// <summary>
        /// Returns null while only a search is running, so the overlay offers cancelling only for
        /// downloads.
        /// </summary>
        public ICommand OverlayCancelCommand => IsDownloadOverlayVisible ? CancelDownloadCommand : null;

        /// <summary>
        /// When a search and a download overlap, the search message takes priority; otherwise the
        /// text follows the current download stage.
        /// </summary>
        public string OverlayMessage
        {
            get
            {
                if (IsSearching)
                {
                    return LoadingMessage;
                }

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

        /// <summary>
        /// Shown only in the Downloading stage. Speed is bytes per second divided by 1024 twice, so
        /// 2621440 B/s gives "2.50 MB/s". An ETA of 95 seconds prints as "01:35", and a missing ETA
        /// prints "--:--".
        /// </summary>
        public string OverlaySecondaryMessage
        {
            get
            {
                if (IsDownloadOverlayVisible && CurrentDownloadProgress.Stage == DownloadStage.Downloading)
                {
                    var speedMb = CurrentDownloadProgress.BytesPerSecond / 1024d / 1024d;
                    var speedStr = $"{speedMb:0.00} MB/s";
                    var etaStr = CurrentDownloadProgress.EstimatedTimeRemaining?.ToString(@"mm\:ss") ?? "--:--";

                    return $"{speedStr} • ETA: {etaStr}";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs in two guarded phases, each setting and clearing _isBusy on its own. The first
        /// phase resolves the category id on the first call only, taking the first name match
        /// compared case-insensitively. On a null list, no match or an exception it shows an error
        /// and stops, leaving the category unresolved. The second phase validates the fields and
        /// performs the search.
        /// </summary>
        private async Task SearchAsync(bool resetPage)
        {
            // Returns at once when EnsureSessionActive reports that the session is not active.
            if (!EnsureSessionActive()) return;

            // A call made while a lookup or search is already running is ignored, not queued.
            if (_isBusy)
            {
                return;
            }

            _isBusy = true;

            try
            {

                // Resolve Damos category ID lazily on first search
                if (!_isCategoryResolved)
                {
                    IsSearching = true;
                    LoadingMessage = "Resolving category...";
                    var allCategories = await _apiClient.GetCategoriesAsync();
                    var damosCategory = allCategories?.FirstOrDefault(c =>
                        c.Name.Equals(ConstantsComon.CategoryNames.DamosCalibration, StringComparison.OrdinalIgnoreCase));

                    if (damosCategory == null)
                    {
                        MessageBoxHelper.ErrorShow($"The {ConstantsComon.CategoryNames.DamosCalibration} category could not be resolved from the server. Search cannot continue.");
                        return;
                    }

                    _damosCategoryId = damosCategory.Id;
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
                // Runs on every exit from the lookup, including the early returns, so the overlay
                // and busy flag are reset before any validation dialog appears.
                IsSearching = false;
                _isBusy = false;
            }

            if (!ValidateSearchInput())
            {
                return;
            }

            _isBusy = true;

            try
            {
                IsSearching = true;
                LoadingMessage = Client.Resources.Strings.Strings.OriSearchLoadingRepository;
                HasNoResults = false;
                // A fresh search starts at page 1; paging passes false so the Page set by
                // ChangePageAsync is sent unchanged.
                if (resetPage)
                {
                    Page = 1;
                }

                var request = BuildSearchRequest();
                var result = await _service.SearchAsync(request);

                // Groups is cleared only after the service returns, so a failed search leaves the
                // previous results on screen.
                Groups.Clear();
                if (result?.Items != null)
                {
                    foreach (var group in result.Items)
                    {
                        // Each group gets this view model's download command factory and
                        // session-expiry callback, so every file download runs through
                        // CreateDownloadCommand and the shared overlay.
                        Groups.Add(new OriFileGroupViewModel(
                            group,
                            _apiClient,
                            createDownloadCommand: CreateDownloadCommand,
                            tryMarkSessionExpired: TryHandleSessionExpired));
                    }
                }

                // A null result counts as empty: TotalCount 0, TotalPages 1 and HasNoResults true.
                TotalCount = result?.TotalCount ?? 0;
                TotalPages = result?.TotalPages ?? 1;
                HasNoResults = Groups.Count == 0;
            }
            catch (Exception ex) when (TryMarkSessionExpired(ex))
            {
                // Reached only when TryMarkSessionExpired returns true for the exception; this
                // path only logs and shows no dialog.
                AppLogger.Log($"DamosCalibration.SearchAsync: 401 Unauthorized detected");
            }
            catch (Exception ex)
            {
                AppLogger.LogError("DamosCalibration.SearchAsync", ex);
                // An empty friendly message means no dialog at all. Network errors get the generic
                // network dialog instead of the message text.
                var message = SupportErrorHelper.GetUserFriendlyMessage(ex);
                if (!string.IsNullOrEmpty(message))
                {
                    if (SupportErrorHelper.IsNetworkError(ex))
                    {
                        MessageBoxHelper.ShowNetworkError();
                    }
                    else
                    {
                        MessageBoxHelper.ErrorShow(message);
                    }
                }
            }
            finally
            {
                IsSearching = false;
                _isBusy = false;
            }
        }

        /// <summary>
        /// Checks the target page before touching Page, so a rejected move leaves Page as it was.
        /// Example: on page 3 of 3, Next asks for page 4, which fails the range check and returns.
        /// </summary>
        private async Task ChangePageAsync(int newPage)
        {
            if (!EnsureSessionActive()) return;

            if (_isBusy || IsSearching)
            {
                return;
            }

            if (newPage < 1 || newPage > TotalPages)
            {
                return;
            }

            // Validating here as well keeps Page from changing when the fields would fail
            // SearchAsync's own validation.
            if (!ValidateSearchInput())
            {
                return;
            }

            // Page must be set before SearchAsync runs because BuildSearchRequest reads it.
            Page = newPage;
            await SearchAsync(resetPage: false);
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

        /// <summary>
        /// The ECU maker list is the union of makers over every model of the selected brand, with
        /// duplicates removed and the result sorted. A blank brand leaves the list empty.
        /// </summary>
        private void UpdateEcuBrands()
        {
            EcuBrands.Clear();
            if (string.IsNullOrWhiteSpace(SearchVehicleProducer))
                return;

            var models = _vehicleDataService.GetModelsForBrand(SearchVehicleProducer);
            var ecuMakers = models.SelectMany(m => _vehicleDataService.GetEcuMakersForModel(SearchVehicleProducer, m))
                .Distinct()
                .OrderBy(m => m)
                .ToList();

            foreach (var maker in ecuMakers)
            {
                EcuBrands.Add(maker);
            }
        }

        /// <summary>
        /// Needs both a brand and an ECU maker. Models are gathered across every vehicle model of
        /// the brand, deduplicated and sorted.
        /// </summary>
        private void UpdateEcuModels()
        {
            EcuModels.Clear();
            if (string.IsNullOrWhiteSpace(SearchVehicleProducer) || string.IsNullOrWhiteSpace(SearchEcuProducer))
                return;

            var models = _vehicleDataService.GetModelsForBrand(SearchVehicleProducer);
            var ecuModels = models.SelectMany(m => _vehicleDataService.GetEcuModelsForMaker(SearchVehicleProducer, m, SearchEcuProducer))
                .Distinct()
                .OrderBy(m => m)
                .ToList();

            foreach (var ecuModel in ecuModels)
            {
                EcuModels.Add(ecuModel);
            }
        }

        /// <summary>
        /// Every text field passes through SearchInputHelper.Normalize, hidden entries are
        /// excluded, and the current Page and PageSize are sent. ValidateSearchInput also calls
        /// this, so validation sees the same normalized values the server receives.
        /// </summary>
        private OriFileSearchRequest BuildSearchRequest()
        {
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
                CategoryId = _damosCategoryId ?? -1,
                Page = Page,
                PageSize = PageSize
            };
        }

        /// <summary>
        /// Accepts the input only when at least one identifier field is filled: part number,
        /// software number, SW upgrade, ECU production number, ECU producer software or the free
        /// query. Example: a vehicle brand alone gives the hardware-or-software warning, a part
        /// number with a brand passes, and empty fields give the general validation warning.
        /// </summary>
        private bool ValidateSearchInput()
        {
            var identifierEntered = false;
            var normalizedRequest = BuildSearchRequest();
            identifierEntered = !string.IsNullOrWhiteSpace(normalizedRequest.PartNumber) ||
                                !string.IsNullOrWhiteSpace(normalizedRequest.SoftwareNumber) ||
                                !string.IsNullOrWhiteSpace(normalizedRequest.SwUpgrade) ||
                                !string.IsNullOrWhiteSpace(normalizedRequest.EcuProdNr) ||
                                !string.IsNullOrWhiteSpace(normalizedRequest.EcuProducerSoftware) ||
                                !string.IsNullOrWhiteSpace(normalizedRequest.Query);

            // True only when no identifier is present but ECU build, vehicle brand or ECU maker
            // is, because context fields alone are not enough to search.
            var vehicleOrHardwareContextEntered = !identifierEntered
                                                  && (!string.IsNullOrWhiteSpace(normalizedRequest.EcuBuild)
                                                      || !string.IsNullOrWhiteSpace(normalizedRequest.VehicleProducer)
                                                      || !string.IsNullOrWhiteSpace(normalizedRequest.EcuProducer));

            if (vehicleOrHardwareContextEntered)
            {
                MessageBoxHelper.ShowWarning(Client.Resources.Strings.Strings.OriSearchRequireHwOrSwMessage, Client.Resources.Strings.Strings.InvalidSearchTitle);
                return false;
            }

            // When execution reaches here, vehicleOrHardwareContextEntered is false, so identifierEntered
            // alone decides the result.
            var hasInputField = identifierEntered || vehicleOrHardwareContextEntered;
            if (hasInputField)
            {
                return true;
            }

            MessageBoxHelper.ShowWarning(Client.Resources.Strings.Strings.OriSearchValidationMessage, Client.Resources.Strings.Strings.InvalidSearchTitle);
            return false;
        }

        /// <summary>
        /// Refreshes the session flag first, so an expired session goes to sign-in instead of the
        /// menu.
        /// </summary>
        private void Back()
        {
            RefreshSessionExpiredState();
            if (IsSessionExpired)
            {
                NavigationService.Instance.NavigateTo(ViewKeys.SignIn);
                return;
            }

            NavigationService.Instance.NavigateTo(ViewKeys.EcuServicesMenu);
        }

        /// <summary>
        /// Uses the same session check as Back before opening the request page.
        /// </summary>
        private void NavigateToRequestFiles()
        {
            RefreshSessionExpiredState();
            if (IsSessionExpired)
            {
                NavigationService.Instance.NavigateTo(ViewKeys.SignIn);
                return;
            }

            NavigationService.Instance.NavigateTo(ViewKeys.RequestOriFiles);
        }

        // Wraps a download action with the overlay, a cancellation token and
        // progress reporting. Each group/file VM calls this with its own
        // executeDownload delegate.
        private ICommand CreateDownloadCommand(Func<DownloadContext, Task> executeDownload)
        {
            // Two guards keep downloads to one at a time. The canExecute passed here is false
            // while _downloadCts exists, and the body also returns early if one is still set.
            return CreateSessionGuardedCommand(async () =>
            {
                if (_downloadCts != null)
                {
                    return;
                }

                // Progress<T> posts to the synchronization context captured at creation, so these
                // updates reach the UI thread. The progress is stored before the overlay is shown
                // so that the overlay getters, which read its Stage, do not see null.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    CurrentDownloadProgress = p;
                    IsDownloadOverlayVisible = true;
                });
                // The requery enables the cancel command and disables the other download commands
                // right away.
                _downloadCts = new CancellationTokenSource();
                CommandManager.InvalidateRequerySuggested();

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
                    // The overlay is hidden before the progress is cleared, because clearing it
                    // raises overlay properties that read CurrentDownloadProgress.Stage while the
                    // overlay is visible. This cleanup runs after success, cancellation or an
                    // exception.
                    IsDownloadOverlayVisible = false;
                    CurrentDownloadProgress = null;
                    _downloadCts?.Dispose();
                    _downloadCts = null;
                    CommandManager.InvalidateRequerySuggested();
                }
            }, canExecute: () => _downloadCts == null);
        }

        /// <summary>
        /// Handed to each group and file view model as a delegate, so they report session expiry
        /// through the same TryMarkSessionExpired check as SearchAsync.
        /// </summary>
        private bool TryHandleSessionExpired(Exception ex)
        {
            return TryMarkSessionExpired(ex);
        }
    }
}
