/*
 * Reads a JSON list of ECU cloning entries from the user's application-data folder, shows the
 * first 500 in a grid, and filters them as the user types. On Loaded the file is parsed on a
 * worker thread into _allCloneItems, and _isDataLoaded then lets the search handlers run. Each
 * keystroke restarts a 300 ms DispatcherTimer; its tick cancels any running filter, takes a new
 * version number and scans a snapshot of the list off the UI thread, and the results are applied
 * only if that version is still the latest. Selecting a row shows the brand logo and the entry's
 * details. Unloaded sets _isDisposed and cancels pending work, and Loaded clears it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Models;

namespace PelsaRix.Client.Views.Tools
{
    public partial class EcuCloningInfoPage : UserControl
    {
        /// <summary>
        /// Static, so every instance reads the same file. Nothing here creates it; if it is absent
        /// the page only shows a not-found message.
        /// </summary>
        private static readonly string CacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pelsarix", "EcuCloneList.json");

        /// <summary>
        /// Set only after a successful parse. It gates both search handlers and makes later Loaded
        /// events skip reloading.
        /// </summary>
        private bool _isDataLoaded;
        private readonly DispatcherTimer _searchTimer;
        /// <summary>
        /// Used only on the UI thread. CancelCurrentSearch disposes it and sets it to null, so each
        /// tick creates a fresh source.
        /// </summary>
        private CancellationTokenSource _searchCts;
        /// <summary>
        /// Incremented once per tick. A finished filter compares its captured value with this one
        /// and drops its results if a newer tick has started.
        /// </summary>
        private long _currentSearchVersion;
        /// <summary>
        /// Not a real disposal flag: it is set on Unloaded and cleared on Loaded, so the page can
        /// be shown again.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// The loader replaces this list instead of changing it, so a search holding the old
        /// reference keeps iterating an unchanged list.
        /// </summary>
        private List<EcuCloneInfo> _allCloneItems = new List<EcuCloneInfo>();

        /// <summary>
        /// Caps the rows shown when no filter is active. With 1200 entries, the title reports 1200
        /// total and 500 shown.
        /// </summary>
        private const int InitialBatchSize = 500;

        public EcuCloningInfoPage()
        {
            InitializeComponent();
            TitleTxt.Text = Strings.Status_LoadingEcuCloningData;
            Loaded += EcuCloningInfoPage_Loaded;
            Unloaded += EcuCloningInfoPage_Unloaded;

            // Debounce: each keystroke restarts the interval, so a filter runs only after a 300 ms
            // pause in typing.
            _searchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _searchTimer.Tick += SearchTimer_Tick;
        }

        private void EcuCloningInfoPage_Unloaded(object sender, RoutedEventArgs e)
        {
            _isDisposed = true;
            _searchTimer.Stop();
            CancelCurrentSearch();
        }

        private void CancelCurrentSearch()
        {
            if (_searchCts != null)
            {
                // Cancelling before Dispose lets a running filter see the request at its next
                // per-item check.
                _searchCts.Cancel();
                _searchCts.Dispose();
                _searchCts = null;
            }
        }

        private async void EcuCloningInfoPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Reset so a page shown again after Unloaded accepts input.
            _isDisposed = false;
            await LoadDataFromCacheAsync();
        }

        private async Task LoadDataFromCacheAsync()
        {
            // Skips reloading, for example on a second Loaded after navigating back.
            if (_isDataLoaded) return;

            try
            {
                // Returns without setting _isDataLoaded, so the next Loaded tries again.
                if (!File.Exists(CacheFilePath))
                {
                    TitleTxt.Text = Strings.Error_EcuCloningDataFileNotFound;
                    return;
                }

                TitleTxt.Text = Strings.Status_ParsingEcuCloningData;

                // Reading and parsing run on a thread-pool thread; no UI control may be touched
                // inside this lambda.
                await Task.Run(() =>
                {
                    var jsonContent = File.ReadAllText(CacheFilePath);
                    var jsonRoot = JObject.Parse(jsonContent);
                    var dataArray = jsonRoot["data"] as JArray;

                    if (dataArray == null)
                    {
                        // Thrown inside Task.Run, rethrown by the await and handled by the catch
                        // below.
                        throw new Exception("Invalid JSON format - 'data' array not found.");
                    }

                    var cloneItems = new List<EcuCloneInfo>();

                    foreach (var item in dataArray)
                    {
                        // Each field is trimmed, and a missing key gives an empty string.
                        string brand = item["BRAND"]?.ToString()?.Trim() ?? "";
                        string ecuTcu = item["MODULE"]?.ToString()?.Trim() ?? "";

                        // A row is dropped only when both brand and module are empty; a row with
                        // just one of them is kept.
                        if (string.IsNullOrEmpty(brand) && string.IsNullOrEmpty(ecuTcu))
                            continue;

                        // The source key "CLONING MODE" is stored in WORKING_MODE. UNIT_TYPE is
                        // always empty, so the selection title shows a blank before " : ".
                        cloneItems.Add(new EcuCloneInfo
                        {
                            BRAND = brand,
                            ECU_TCU = ecuTcu,
                            CLONING_TYPE = item["CLONING TYPE"]?.ToString()?.Trim() ?? "",
                            WORKING_MODE = item["CLONING MODE"]?.ToString()?.Trim() ?? "",
                            IMMO = item["IMMO"]?.ToString()?.Trim() ?? "",
                            VIRGIN = item["VIRGIN"]?.ToString()?.Trim() ?? "",
                            UNIT_TYPE = ""
                        });
                    }

                    // Assigned on the worker thread. The await completes before DisplayInitialData
                    // reads the list.
                    _allCloneItems = cloneItems;
                });


                _isDataLoaded = true;
                DisplayInitialData();
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    AppLogger.LogError("EcuCloningInfoPage.LoadVehicleData", ex);
                    TitleTxt.Text = Strings.Error_ReadingEcuCloningDataPrefix + Strings.GenericErrorMessage;
                });
            }
        }

        private void DisplayInitialData()
        {
            // Shows a message and leaves the grid unchanged.
            if (_allCloneItems.Count == 0)
            {
                TitleTxt.Text = Strings.Message_NoEcuCloningDataAvailable;
                return;
            }

            var displayItems = _allCloneItems.Take(InitialBatchSize).ToList();
            ResultsDataGrid.ItemsSource = displayItems;
            // The template receives the total count first, then the shown count.
            TitleTxt.Text = string.Format(Strings.Message_EcuEntriesLoadedTemplate, _allCloneItems.Count, displayItems.Count);
            DetailsLabel.Text = Strings.Message_EcuDetailsClickHint;
        }


        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores typing before the load finishes or while the page is unloaded.
            if (!_isDataLoaded || _isDisposed) return;

            // Stops a pending tick and cancels any running filter, so older input cannot overwrite
            // what comes next.
            _searchTimer.Stop();
            CancelCurrentSearch();

            string searchText = (SearchTextBox.Text ?? "").Trim();

            // Empty text restores the first 500 rows. One or two characters clear the grid, so
            // "ab" clears it and "abc" starts the timer.
            if (string.IsNullOrEmpty(searchText))
            {
                DisplayInitialData();
            }
            else if (searchText.Length < 3)
            {
                TitleTxt.Text = Strings.SearchMinThreeCharacters;
                DetailsLabel.Text = Strings.Message_DetailsWillAppearHere;
                ResultsDataGrid.ItemsSource = null;
            }
            else
            {
                _searchTimer.Start();
            }
        }


        private async void SearchTimer_Tick(object sender, EventArgs e)
        {
            // Stopped at once so the timer fires only once per pause instead of every 300 ms.
            _searchTimer.Stop();

            if (_isDisposed || !_isDataLoaded) return;

            // Read again because the text may have changed since the timer started.
            string searchText = (SearchTextBox.Text ?? "").Trim();

            if (searchText.Length < 3) return;

            CancelCurrentSearch();

            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;
            // This value is captured so the check after the await can detect a newer tick.
            long currentVersion = ++_currentSearchVersion;

            try
            {
                // The local reference keeps the scan on the list as it was when the search
                // started.
                var snapshot = _allCloneItems;
                var results = await Task.Run(() =>
                {
                    var filteredResults = new List<EcuCloneInfo>();

                    foreach (var item in snapshot)
                    {
                        // Polled once per item; returning null makes the check after the await
                        // discard the result.
                        if (token.IsCancellationRequested)
                            return null;

                        // Case-insensitive substring match across six fields; UNIT_TYPE is not
                        // searched. For example, "abc" matches "xABCy".
                        bool matches = (item.BRAND?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                     (item.ECU_TCU?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                     (item.CLONING_TYPE?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                     (item.WORKING_MODE?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                     (item.IMMO?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                     (item.VIRGIN?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);

                        if (matches)
                            filteredResults.Add(item);
                    }
                    return filteredResults;
                }, token);

                // Results are applied only while the page is loaded, the version is the latest,
                // the search is not cancelled and the scan finished.
                if (_isDisposed || _currentSearchVersion != currentVersion || token.IsCancellationRequested || results == null) return;

                ResultsDataGrid.ItemsSource = results;
                // All matches are shown, with no 500-row cap.
                TitleTxt.Text = results.Count + " ECU entries found";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!_isDisposed)
                {
                    AppLogger.LogError("EcuCloningInfoPage.SearchTimer_Tick", ex);
                    TitleTxt.Text = Strings.GenericErrorMessage;
                }
            }
        }

        private void ResultsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ResultsDataGrid.SelectedItem is EcuCloneInfo selected)
            {
                // Update brand logo
                try
                {

                    // The relative image path is built from the brand name. A failure here is
                    // caught and leaves the logo empty.
                    CarBrandLogo.Source = new BitmapImage(
                        new Uri($"/Images/CarsBrand/{selected.BRAND}.png", UriKind.Relative));
                }
                catch
                {
                    CarBrandLogo.Source = null;
                }

                // Update info

                TitleTxt.Text = selected.BRAND + "\n"  +selected.UNIT_TYPE + " : " + selected.ECU_TCU;
                DetailsLabel.Text = "CLONING TYPE: " + selected.CLONING_TYPE +
                                    "\nIMMO OFF: " + selected.IMMO +
                                    "\nVirgin: " + selected.VIRGIN;
            }
            else
            {
                // Runs when the selection is cleared, for example after ItemsSource is replaced.
                TitleTxt.Text = "";
                DetailsLabel.Text = Strings.Message_DetailsWillAppearHere;
            }
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home);
        }
    }
}
