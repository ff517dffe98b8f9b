/*
 * Loads a client's credit balance and then one page of credit transactions from the home API, and
 * exposes both, plus paging and offline or session-expired state, for data binding. The load
 * command fetches the balance first and then the current page of transactions, reusing one
 * ApiService for both requests. The next and previous commands move _currentPage and fetch only
 * the transactions. All three share the _isBusy flag, so only one load runs at a time. The
 * transaction loader rethrows its failures, so each caller decides how to recover. Back goes to
 * sign-in after a 401 and to the ticket list otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Services;
using PelsaRix.Shared.DTO;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Client.Shared.ViewModels;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;
using PelsaRix.Shared.Constants;
using Newtonsoft.Json;

namespace PelsaRix.Client.ViewModels.Support
{
    /// <summary>
    /// ViewModel for the client-facing "My Balance" page.
    /// Two independent operations: load balance, and load transactions.
    /// </summary>
    public class MyBalanceViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Used both as the pageSize query value and in the paging math. With 45 transactions there
        /// are 3 pages, and page 3 holds 5 items.
        /// </summary>
        private const int PageSize = 20;

        /// <summary>
        /// One-based page number. Load does not reset it, so a reload fetches the page currently
        /// shown rather than page 1.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Comes from the server's TotalCount and has no notifying setter. LoadTransactionsAsync
        /// therefore raises the dependent paging properties itself after setting it.
        /// </summary>
        private int _totalCount;
        private string _balanceDisplay = "€";
        /// <summary>
        /// Kept apart from the display string so BalanceColor can compare numbers. It stays 0 until
        /// a balance loads, so the balance shows red before the first load.
        /// </summary>
        private decimal _balanceValue;
        private string _currencyLabel = "";
        /// <summary>
        /// Plain field that raises no notification. Every command checks it first, so a click
        /// during a load is ignored rather than queued.
        /// </summary>
        private bool _isBusy;
        private bool _isLoading;
        private List<CreditTransactionViewModel> _transactions;
        private bool _isOffline;
        private bool _isSessionExpired;

        public MyBalanceViewModel()
        {
            // Copies the global flag once at construction. After that, only a 401 during Load sets
            // it.
            IsSessionExpired = SessionExpiredHandler.IsSessionExpired;
            LoadCommand = new RelayCommand(Load);
            NextPageCommand = new RelayCommand(NextPage);
            PreviousPageCommand = new RelayCommand(PreviousPage);
            BackCommand = new RelayCommand(Back);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand LoadCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand PreviousPageCommand { get; }
        public ICommand BackCommand { get; }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                // HasNoTransactions reads IsLoading, so the empty-state text stays hidden while a
                // request is running.
                OnPropertyChanged(nameof(HasNoTransactions));
            }
        }

        public string BalanceDisplay
        {
            get => _balanceDisplay;
            set
            {
                _balanceDisplay = value;
                OnPropertyChanged(nameof(BalanceDisplay));
                OnPropertyChanged(nameof(BalanceColor));
            }
        }

        public System.Windows.Media.Brush BalanceColor
        {
            get
            {
                // Offline is checked first, so grey wins over the balance colour. Otherwise 4.99
                // is red and 5.00 is green.
                if (_isOffline)
                    return new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(136, 136, 136)); // grey
                if (_balanceValue < 5m)
                    return new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(244, 67, 54));   // red
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(76, 175, 80));       // green
            }
        }

        public string CurrencyLabel
        {
            get => _currencyLabel;
            set { _currencyLabel = value; OnPropertyChanged(nameof(CurrencyLabel)); }
        }

        public List<CreditTransactionViewModel> Transactions
        {
            get => _transactions;
            set
            {
                _transactions = value;
                OnPropertyChanged(nameof(Transactions));
                OnPropertyChanged(nameof(HasNoTransactions));
            }
        }

        /// <summary>
        /// Both a null and an empty list count as no transactions, but only once loading has
        /// finished.
        /// </summary>
        public bool HasNoTransactions =>
            !IsLoading && (Transactions == null || Transactions.Count == 0);

        public string TotalCountText =>
            _totalCount > 0 ? _totalCount + " total" : "";

        public bool HasMultiplePages => _totalCount > PageSize;
        public bool CanGoPrevious => _currentPage > 1;
        /// <summary>
        /// On page 2 of 45 items, 2*20=40 &lt; 45 gives true. On page 3, 60 &lt; 45 gives false.
        /// </summary>
        public bool CanGoNext => _currentPage * PageSize < _totalCount;
        public string PageInfo
        {
            get
            {
                // The Max keeps the text at "Page 1 / 1" when the total is 0. A total of 45 gives
                // Ceiling(2.25) = 3.
                int totalPages = Math.Max(1, (int)Math.Ceiling(_totalCount / (double)PageSize));
                return "Page " + _currentPage + " / " + totalPages;
            }
        }

        public bool IsOffline
        {
            get => _isOffline;
            set
            {
                // Raises every property computed from _isOffline, because those properties have no
                // setters of their own.
                _isOffline = value;
                OnPropertyChanged(nameof(IsOffline));
                OnPropertyChanged(nameof(IsOnline));
                OnPropertyChanged(nameof(EmptyStateText));
                OnPropertyChanged(nameof(BalanceColor));
            }
        }

        public bool IsOnline => !_isOffline;

        public string EmptyStateText =>
            _isOffline ? "No data available" : "No transactions yet";

        public bool IsSessionExpired
        {
            get => _isSessionExpired;
            private set
            {
                // Skips the change notification when the value is unchanged.
                if (_isSessionExpired == value) return;
                _isSessionExpired = value;
                OnPropertyChanged(nameof(IsSessionExpired));
            }
        }

        // ═════════════════════════════ Init ═════════════════════════════

        private async void Load()
        {
            if (_isBusy) return;
            await LoadDataAsync();
        }

        private async System.Threading.Tasks.Task LoadDataAsync()
        {
            try
            {
                _isBusy = true;
                IsLoading = true;
                AppLogger.Log("MyBalance: loading balance and transactions.");
                // Cleared before each attempt, so a successful retry removes the grey offline
                // state.
                IsOffline = false;

                // Built with the token current at click time and shared by the balance and
                // transaction requests.
                var apiService = new ApiService(TokenStore.GetAccessToken());

                // Phase 1 — Balance (30s timeout)
                var balanceUrl = ConstantsComon.HomeApiUrl + "/api/Credit/balance";
                string balanceJson;
                // Each request gets its own 30-second limit. Disposing the source after the await
                // stops its timer.
                using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    balanceJson = await apiService.GetStringOrThrowAsync(balanceUrl, timeoutCts.Token);
                }
                var balance = JsonConvert.DeserializeObject<ClientBalanceViewModel>(balanceJson);
                // A null result leaves the previous balance in place, and the transactions still
                // load.
                if (balance != null)
                {
                    _balanceValue = balance.Balance;
                    // _balanceValue is set before BalanceDisplay, so the BalanceColor notification
                    // raised by this setter reads the new value.
                    BalanceDisplay = balance.Balance.ToString("F2");
                    CurrencyLabel = balance.Currency ?? "Credit";
                }

                // Phase 2 — Transactions
                await LoadTransactionsAsync(apiService);

                AppLogger.Log(string.Format("MyBalance: loaded successfully. Balance={0}, Transactions={1} total, Page={2}.",
                    BalanceDisplay, _totalCount, _currentPage));
            }
            catch (Exception ex) when (SupportErrorHelper.IsUnauthorizedError(ex))
            {
                // The 401 filter comes first, so an expired session is neither logged as an error
                // nor shown as offline.
                AppLogger.Log("MyBalance.LoadData: 401 Unauthorized (session expired).");
                IsSessionExpired = true;
                Transactions = new List<CreditTransactionViewModel>();
            }
            catch (TaskCanceledException)
            {
                // A timeout empties the list but does not set offline, so the empty state reads
                // "No transactions yet".
                AppLogger.Log("MyBalance.LoadData: request timed out.");
                Transactions = new List<CreditTransactionViewModel>();
            }
            catch (Exception ex)
            {
                AppLogger.LogError("MyBalance.LoadData", ex);
                // Only network errors switch to the offline text and grey balance. Other failures
                // keep IsOffline false, as set at the start.
                if (SupportErrorHelper.IsNetworkError(ex))
                    IsOffline = true;
                // Every failure path replaces the list with an empty one, so a partial or earlier
                // page is never shown after an error.
                Transactions = new List<CreditTransactionViewModel>();
            }
            finally
            {
                // Runs on success and on every failure, so the loading state and the busy guard
                // are always released.
                IsLoading = false;
                _isBusy = false;
            }
        }

        private async System.Threading.Tasks.Task LoadTransactionsAsync(ApiService apiService)
        {
            try
            {
                var url = ConstantsComon.HomeApiUrl
                    + "/api/Credit/transactions?page=" + _currentPage + "&pageSize=" + PageSize;
                string json;
                using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    json = await apiService.GetStringOrThrowAsync(url, timeoutCts.Token);
                }
                var paginated = JsonConvert.DeserializeObject<PaginatedResponse<CreditTransactionViewModel>>(json);
                if (paginated != null)
                {
                    // Missing items become an empty list, and the total is taken from the server
                    // as given.
                    Transactions = paginated.Items ?? new List<CreditTransactionViewModel>();
                    _totalCount = paginated.TotalCount;
                }
                else
                {
                    Transactions = new List<CreditTransactionViewModel>();
                    _totalCount = 0;
                }
                // Raised only after a successful fetch. A failed request leaves these properties
                // showing the page that was displayed before.
                OnPropertyChanged(nameof(TotalCountText));
                OnPropertyChanged(nameof(HasMultiplePages));
                OnPropertyChanged(nameof(CanGoPrevious));
                OnPropertyChanged(nameof(CanGoNext));
                OnPropertyChanged(nameof(PageInfo));
            }
            catch (Exception ex)
            {
                AppLogger.LogError("MyBalance.LoadTransactions", ex);
                // The caller handles the failure: loading empties the list and marks the session
                // or offline state, paging undoes its page change, so page, list and total agree.
                throw;
            }
        }

        /// <summary>
        /// Navigates to the next page of transactions.
        /// </summary>
        private async void NextPage()
        {
            if (_isBusy) return;
            // The same test as CanGoNext. It also stops paging past the end when _totalCount is
            // still 0.
            if (_currentPage * PageSize >= _totalCount) return;

            try
            {
                // Incremented before the fetch so the URL asks for the new page.
                _currentPage++;
                AppLogger.Log(string.Format("MyBalance: navigating to page {0}.", _currentPage));
                _isBusy = true;
                IsLoading = true;
                var apiService = new ApiService(TokenStore.GetAccessToken());
                await LoadTransactionsAsync(apiService);
                AppLogger.Log(string.Format("MyBalance: page {0} loaded.", _currentPage));
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                AppLogger.Log($"MyBalance.NextPage: network error -> {ex.Message}");
                // The fetch failed before any paging property was raised, so stepping back keeps
                // _currentPage in line with the list and page text still shown.
                _currentPage--;
            }
            catch (TaskCanceledException)
            {
                AppLogger.Log("MyBalance.NextPage: request timed out.");
                _currentPage--;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("MyBalance.NextPage", ex);
            }
            finally
            {
                IsLoading = false;
                _isBusy = false;
            }
        }

        /// <summary>
        /// Navigates to the previous page of transactions.
        /// </summary>
        private async void PreviousPage()
        {
            if (_isBusy) return;
            // There is no page 0; page numbering starts at 1.
            if (_currentPage <= 1) return;

            try
            {
                // Decremented before the fetch, mirroring NextPage.
                _currentPage--;
                AppLogger.Log(string.Format("MyBalance: navigating to page {0}.", _currentPage));
                _isBusy = true;
                IsLoading = true;
                var apiService = new ApiService(TokenStore.GetAccessToken());
                await LoadTransactionsAsync(apiService);
                AppLogger.Log(string.Format("MyBalance: page {0} loaded.", _currentPage));
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                AppLogger.Log($"MyBalance.PreviousPage: network error -> {ex.Message}");
                // Restores the page number the list still reflects, because the failed request
                // changed nothing on screen.
                _currentPage++;
            }
            catch (TaskCanceledException)
            {
                AppLogger.Log("MyBalance.PreviousPage: request timed out.");
                _currentPage++;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("MyBalance.PreviousPage", ex);
            }
            finally
            {
                IsLoading = false;
                _isBusy = false;
            }
        }

        private void Back()
        {
            // After a 401 the user is sent to sign-in rather than back to the ticket list.
            NavigationService.Instance.NavigateTo(IsSessionExpired ? ViewKeys.SignIn : ViewKeys.TicketList, null);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
