/*
 * Drives the ticket list page. A page of ticket summaries and the client's credit balance are
 * fetched from the web API, with the access token read from TokenStore on each request. The
 * tickets are deserialized, sorted by descending Id and placed in an observable collection that
 * the view binds to. One static shared instance keeps the data across navigations; Invalidate
 * drops it and detaches it from the sync coordinator, while MarkCacheDirty and sync ticket events
 * clear the loaded flag and, if the page is visible, reload silently on the dispatcher. The
 * _isBusy flag stops Load, NextPage and PreviousPage from overlapping, and every command except
 * Back stops once the session has expired.
 */
using PelsaRix.Client.Helper;
using static PelsaRix.Client.Models.Constants;
using PelsaRix.Client.Services;
using PelsaRix.Client.Services.Sync;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Client.Shared.ViewModels;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.DTO;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;

namespace PelsaRix.Client.ViewModels.Support
{
    /// <summary>
    /// ViewModel for the ticket list page.
    /// Loads tickets from the Web API and displays them.
    /// </summary>
    public class TicketListViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Sent with every list request; TotalPages is taken from the server's response, not
        /// computed from this value.
        /// </summary>
        private const int PageSize = 50;

        /// <summary>
        /// Load skips fetching while this is true and the list is not empty; it is cleared by
        /// MarkCacheDirty and by sync ticket events.
        /// </summary>
        private bool _hasLoadedOnce;
        /// <summary>
        /// Set only by Load, NextPage and PreviousPage; SilentReloadListAsync checks it but never
        /// sets it.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Decides whether dirty-cache and sync events reload at once or leave the refresh to the
        /// next Load.
        /// </summary>
        private bool _isPageVisible;
        private static TicketListViewModel _shared;

        /// <summary>
        /// The shared singleton instance — preserves data across page navigations.
        /// </summary>
        public static TicketListViewModel Shared
        {
            get
            {
                if (_shared == null)
                {
                    // Construction subscribes to the sync coordinator, so the instance created
                    // here receives its events until Invalidate detaches it.
                    _shared = new TicketListViewModel();
                }
                return _shared;
            }
        }

        /// <summary>
        /// Invalidates the shared singleton. The next page visit will create a fresh instance.
        /// </summary>
        public static void Invalidate()
        {
            if (_shared != null)
            {
                // Detaching before dropping the reference means the coordinator no longer holds or
                // reloads the old instance once a new one replaces it.
                _shared.UnsubscribeFromSync();
                _shared = null;
            }
        }

        /// <summary>
        /// Marks the cached data as stale and silently reloads the current page if visible.
        /// </summary>
        public static void MarkCacheDirty()
        {
            if (_shared != null)
            {
                // Even with the page hidden, clearing the flag makes the next Load fetch again
                // instead of reusing the cached tickets.
                _shared._hasLoadedOnce = false;
                
                // If the page is currently visible, refresh it silently in the background
                if (_shared._isPageVisible)
                {
                    // InvokeAsync runs the reload on the UI thread, which owns the bound
                    // collection; the null-conditional operators make this a no-op when there is
                    // no running application or dispatcher.
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(async () =>
                    {
                        await _shared.SilentReloadListAsync();
                    });
                }
            }
        }

        /// <summary>
        /// Explicitly set page visibility status.
        /// </summary>
        public void SetPageVisible(bool isVisible)
        {
            _isPageVisible = isVisible;
        }

        private bool _isLoading;
        /// <summary>
        /// Placeholder shown until a balance is loaded or pushed by sync.
        /// </summary>
        private string _balanceDisplay = "—";
        private int _currentPage  = 1;
        private int _totalPages   = 1;

        #region Constructor

        public TicketListViewModel()
        {
            Tickets = new ObservableCollection<TicketViewModel>();
            // TicketCountDisplay and HasNoTickets are computed from Count, so they are announced
            // again on every Clear and Add.
            Tickets.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(TicketCountDisplay));
                OnPropertyChanged(nameof(HasNoTickets));
            };

            // Copies the global flag once; expiry that happens later is picked up by
            // RefreshSessionExpiredState.
            IsSessionExpired = SessionExpiredHandler.IsSessionExpired;

            // The predicates read _isBusy and IsSessionExpired; the IsSessionExpired setter asks
            // WPF to requery command states when it changes.
            LoadCommand = new RelayCommand(Load, () => !_isBusy && !IsSessionExpired);
            BackCommand = new RelayCommand(Back);
            OpenDetailCommand = new RelayCommand<TicketViewModel>(OpenDetail, _ => !IsSessionExpired);
            OpenBalanceCommand = new RelayCommand(OpenBalance, () => !IsSessionExpired);
            CreateTicketCommand = new RelayCommand(CreateTicket, () => !IsSessionExpired);
            // The paging predicates check only the session; the page bounds are checked inside the
            // handlers.
            NextPageCommand = new RelayCommand(NextPage, () => !IsSessionExpired);
            PreviousPageCommand = new RelayCommand(PreviousPage, () => !IsSessionExpired);
            _currentPage = 1;

            // Subscribe to background synchronization
            TicketSyncCoordinator.Instance.TicketChanged += OnSyncTicketChanged;
            TicketSyncCoordinator.Instance.BalanceChanged += OnSyncBalanceChanged;
        }

        private void UnsubscribeFromSync()
        {
            TicketSyncCoordinator.Instance.TicketChanged -= OnSyncTicketChanged;
            TicketSyncCoordinator.Instance.BalanceChanged -= OnSyncBalanceChanged;
        }

        private void OnSyncTicketChanged(object sender, TicketChangedEventArgs e)
        {
            // Invalidate cache so the next load grabs fresh items
            _hasLoadedOnce = false;
            
            // Silent background reload while the page is visible
            if (_isPageVisible)
            {
                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(async () =>
                {
                    await SilentReloadListAsync();
                });
            }
        }

        private void OnSyncBalanceChanged(object sender, decimal newBalance)
        {
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                // Two decimals in the current culture, e.g. 1250.5 becomes "1250.50", the same
                // format as LoadBalanceAsync.
                BalanceDisplay = newBalance.ToString("F2");
            });
        }

        #endregion

        #region Public Properties

        /// <summary>All tickets for the current user.</summary>
        public ObservableCollection<TicketViewModel> Tickets { get; }

        /// <summary>"X Tickets" display string.</summary>
        public string TicketCountDisplay
        {
            get
            {
                int count = Tickets.Count;
                // Singular only for exactly one; 0 gives "0 Tickets".
                return count == 1 ? "1 Ticket" : $"{count} Tickets";
            }
        }

        /// <summary>True while loading ticket data from the API.</summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                // HasNoTickets depends on IsLoading, so the empty-state text stays hidden while a
                // load runs.
                OnPropertyChanged(nameof(HasNoTickets));
            }
        }

        /// <summary>True when loading is done and Tickets collection is empty.</summary>
        public bool HasNoTickets => !IsLoading && Tickets.Count == 0;

        /// <summary>Client balance display text (e.g., "1250.50").</summary>
        public string BalanceDisplay
        {
            get => _balanceDisplay;
            set { _balanceDisplay = value; OnPropertyChanged(nameof(BalanceDisplay)); }
        }

        /// <summary>Current page number (1-based).</summary>
        public int CurrentPage
        {
            get => _currentPage;
            // IsNextEnabled and IsPreviousEnabled are computed, so they are announced again
            // whenever either page value changes.
            set { _currentPage = value; OnPropertyChanged(nameof(CurrentPage)); OnPropertyChanged(nameof(IsNextEnabled)); OnPropertyChanged(nameof(IsPreviousEnabled)); }
        }

        /// <summary>Total number of pages.</summary>
        public int TotalPages
        {
            get => _totalPages;
            set { _totalPages = value; OnPropertyChanged(nameof(TotalPages)); OnPropertyChanged(nameof(IsNextEnabled)); OnPropertyChanged(nameof(IsPreviousEnabled)); }
        }

        /// <summary>True if there is a next page.</summary>
        public bool IsNextEnabled => CurrentPage < TotalPages;

        /// <summary>True if there is a previous page.</summary>
        public bool IsPreviousEnabled => CurrentPage > 1;

        private bool _isOffline;

        /// <summary>True when the ticket list cannot be downloaded because the server is unreachable.</summary>
        public bool IsOffline
        {
            get => _isOffline;
            set { _isOffline = value; OnPropertyChanged(nameof(IsOffline)); }
        }

        private bool _isSessionExpired;

        /// <summary>True when the API session is expired or unauthorized (401).</summary>
        public bool IsSessionExpired
        {
            get => _isSessionExpired;
            private set
            {
                // Notifies and requeries only on a real change; nothing in this class sets it back
                // to false, so only a fresh instance re-reads the global flag.
                if (_isSessionExpired == value) return;
                _isSessionExpired = value;
                OnPropertyChanged(nameof(IsSessionExpired));
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
        #endregion

        #region Commands

        public ICommand LoadCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand OpenDetailCommand { get; }
        public ICommand OpenBalanceCommand { get; }
        public ICommand CreateTicketCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand PreviousPageCommand { get; }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Runs as a fire-and-forget command handler, so every exception is caught and logged here
        /// rather than propagated.
        /// </summary>
        private async void Load()
        {
            if (!EnsureSessionActive())
            {
                return;
            }

            if (_isBusy)
            {
                return;
            }

            _isBusy = true;
            try
            {
                // If we have already loaded data in a previous visit, do not reload (skip re-fetch).
                if (_hasLoadedOnce && Tickets.Count > 0)
                {
                    // E.g. after a visit that loaded 12 tickets, coming back reuses them; after a
                    // visit that loaded 0, the fetch runs again because an empty list is never
                    // treated as cached.
                    AppLogger.Log("TicketList: skipping reload, using cached data.");
                    return;
                }

                // Both loaders catch their own exceptions, so the balance is fetched and
                // _hasLoadedOnce is set even when the list request failed.
                await LoadTicketSummariesAsync();
                await LoadBalanceAsync();
                _hasLoadedOnce = true;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketList.Load", ex);
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// Fetches paginated ticket summaries for the current page.
        /// </summary>
        private async Task LoadTicketSummariesAsync()
        {
            try
            {
                IsLoading = true;
                AppLogger.Log($"TicketList: loading page {CurrentPage}.");
                // Reset before each attempt, so it stays true only if this attempt fails with a
                // network error.
                IsOffline = false;

                // The token is read on each call, so a token replaced in TokenStore takes effect at
                // once.
                var api = new ApiService(TokenStore.GetAccessToken());

                // E.g. page 3 appends "?page=3&pageSize=50" to the ticket API address.
                string url = $"{ConstantsComon.Api.TicketApi}?page={CurrentPage}&pageSize={PageSize}";
                string json;
                // A timeout surfaces as TaskCanceledException, caught below before Tickets is
                // touched, so the old list stays on screen.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    json = await api.GetStringOrThrowAsync(url, cts.Token);
                }

                var response = JsonConvert.DeserializeObject<PaginatedResponse<TicketViewModel>>(json);

                // Cleared before the null check, so a null body or missing Items leaves an empty
                // list and TotalPages unchanged.
                Tickets.Clear();
                if (response?.Items != null)
                {
                    // Sorting covers only this page; the order across pages is whatever the server
                    // returns.
                    var sorted = response.Items.OrderByDescending(t => t.Id).ToList();
                    foreach (var ticket in sorted)
                    {
                        Tickets.Add(ticket);
                    }
                    // A total of zero or less is treated as 1, so on page 1 both paging buttons
                    // stay disabled.
                    TotalPages = response.TotalPages > 0 ? response.TotalPages : 1;
                }

                OnPropertyChanged(nameof(HasNoTickets));
                AppLogger.Log($"TicketList: loaded {Tickets.Count} tickets (page {CurrentPage}/{TotalPages}).");
            }
            catch (TaskCanceledException)
            {
                AppLogger.Log("TicketList.LoadTicketSummaries: request timed out.");
            }
            catch (HttpRequestException ex) when (SupportErrorHelper.IsUnauthorizedError(ex))
            {
                // Setting IsSessionExpired disables the session-gated commands; the when filter
                // sends other HTTP errors to the general handler below.
                AppLogger.Log("TicketList.LoadTicketSummaries: 401 Unauthorized (session expired).");
                IsSessionExpired = true;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketList.LoadTicketSummaries", ex);
                // Only failures classed as network errors set IsOffline; a JSON parse error, for
                // instance, is only logged.
                if (SupportErrorHelper.IsNetworkError(ex))
                {
                    IsOffline = true;
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Silently reloads the current page of tickets in the background,
        /// without showing the loading indicator.
        /// </summary>
        public async Task SilentReloadListAsync()
        {
            // Uses the same guards as Load but never sets _isBusy, so a user load started during
            // this reload is not blocked by it.
            if (!EnsureSessionActive())
            {
                return;
            }

            if (_isBusy)
            {
                return;
            }

            try
            {
                var api = new ApiService(TokenStore.GetAccessToken());

                int requestedPage = CurrentPage;
                string url = $"{ConstantsComon.Api.TicketApi}?page={requestedPage}&pageSize={PageSize}";
                string json;
                // Shorter timeout than the visible load; any failure, including a 401, is only
                // logged, so IsSessionExpired and IsOffline are left unchanged.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    json = await api.GetStringOrThrowAsync(url, cts.Token);
                }

                var response = JsonConvert.DeserializeObject<PaginatedResponse<TicketViewModel>>(json);

                // Unlike LoadTicketSummariesAsync, a null response keeps the current tickets, and
                // so does a page changed by the user while this reload ran.
                if (response?.Items != null && requestedPage == CurrentPage)
                {
                    var sorted = response.Items.OrderByDescending(t => t.Id).ToList();
                    
                    Tickets.Clear();
                    foreach (var ticket in sorted)
                    {
                        Tickets.Add(ticket);
                    }
                    TotalPages = response.TotalPages > 0 ? response.TotalPages : 1;
                    // Marks the cache fresh again, so a later Load reuses these tickets instead of
                    // fetching.
                    _hasLoadedOnce = true;
                    
                    OnPropertyChanged(nameof(HasNoTickets));
                    OnPropertyChanged(nameof(TicketCountDisplay));
                    
                    AppLogger.Log($"TicketList: silently updated {Tickets.Count} tickets in background.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketList.SilentReloadListAsync", ex);
            }
        }

        private async Task LoadBalanceAsync()
        {
            try
            {
                var api = new ApiService(TokenStore.GetAccessToken());

                // Built from the home API base, not from the ticket API address.
                string url = $"{ConstantsComon.HomeApiUrl}/api/Credit/balance";
                string json;
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    json = await api.GetStringOrThrowAsync(url, cts.Token);
                }

                var balanceData = JsonConvert.DeserializeObject<ClientBalanceViewModel>(json);
                if (balanceData != null)
                {
                    BalanceDisplay = balanceData.Balance.ToString("F2");
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketList.LoadBalance", ex);
                // Any failure, including a timeout, replaces the previous value with "0.00".
                BalanceDisplay = "0.00"; // fallback to 0 on fetch failure
            }
        }

        private async void NextPage()
        {
            if (!EnsureSessionActive())
            {
                return;
            }

            if (_isBusy) return;
            _isBusy = true;
            try
            {
                // On the last page this does nothing, since the command predicate does not check
                // the bounds.
                if (CurrentPage < TotalPages)
                {
                    // Advanced before the fetch, so LoadTicketSummariesAsync requests the new page
                    // number.
                    CurrentPage++;
                    await LoadTicketSummariesAsync();
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketList.NextPage", ex);
            }
            finally
            {
                _isBusy = false;
            }
        }

        private async void PreviousPage()
        {
            if (!EnsureSessionActive())
            {
                return;
            }

            if (_isBusy) return;
            _isBusy = true;
            try
            {
                if (CurrentPage > 1)
                {
                    // Decremented before the fetch, so the request uses the new page number; on
                    // page 1 nothing happens.
                    CurrentPage--;
                    await LoadTicketSummariesAsync();
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketList.PreviousPage", ex);
            }
            finally
            {
                _isBusy = false;
            }
        }

        private void OpenDetail(TicketViewModel ticket)
        {
            if (!EnsureSessionActive())
            {
                return;
            }

            // A null parameter, e.g. no selected row, is ignored; only the Id is passed to the
            // detail view.
            if (ticket == null) return;
            NavigationService.Instance.NavigateTo(ViewKeys.TicketDetail, ticket.Id);
        }

        private void OpenBalance()
        {
            if (!EnsureSessionActive())
            {
                return;
            }

            NavigationService.Instance.NavigateTo(ViewKeys.MyBalance, null);
        }

        private void CreateTicket()
        {
            if (!EnsureSessionActive())
            {
                return;
            }

            NavigationService.Instance.NavigateTo(ViewKeys.CreateTicket, MenuEcu.NewTicket);
        }

        private void Back()
        {
            // Back is never blocked by expiry; it re-checks the session and sends the user to
            // sign-in instead of the services menu.
            RefreshSessionExpiredState();
            NavigationService.Instance.NavigateTo(IsSessionExpired ? ViewKeys.SignIn : ViewKeys.EcuServicesMenu, null);
        }

        public void RefreshSessionExpiredState()
        {
            // Works one way only: it copies true from the global handler and never clears the
            // local flag.
            if (!IsSessionExpired && SessionExpiredHandler.IsSessionExpired)
            {
                IsSessionExpired = true;
            }
        }

        private bool EnsureSessionActive()
        {
            // Called first by every gated command handler and by the silent reload, so a session
            // that expired elsewhere is noticed before any request or navigation.
            RefreshSessionExpiredState();
            return !IsSessionExpired;
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
