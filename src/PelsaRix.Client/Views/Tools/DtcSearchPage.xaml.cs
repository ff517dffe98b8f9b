/*
 * Searches a list of diagnostic trouble codes that is loaded once from a JSON cache file in the
 * user's application data folder. On Loaded, the file is parsed on a background thread, entries
 * without a code are dropped, and a tip row is shown. Typing restarts a 300 ms DispatcherTimer,
 * and each tick runs a case-insensitive substring match over codes and descriptions on a
 * thread-pool thread. The load and the search each capture a version number, and the search also
 * holds a CancellationTokenSource, so a superseded or abandoned run discards its result after the
 * await. Unloaded sets _isDisposed, stops the timer and cancels the running search, and every UI
 * write checks that flag first.
 */
using PelsaRix.Client.Helper;
using PelsaRix.Client.Models;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PelsaRix.Client.Views.Tools
{
    public partial class DtcSearchPage : UserControl
    {
        #region Fields

        /// <summary>
        /// Only ever replaced as a whole by the loader, never modified in place, so a search can
        /// iterate the reference it captured.
        /// </summary>
        private List<DtcCode> dtcList = new List<DtcCode>();

        /// <summary>
        /// Once true, later Loaded events skip reading the file again, and typing is accepted.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Set by Unloaded and cleared by Loaded; it is checked after every await before any
        /// control is touched.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Incremented at the start of each load; a load whose captured value no longer matches
        /// drops its result.
        /// </summary>
        private long _currentLoadVersion;

        private readonly DispatcherTimer _searchTimer;
        /// <summary>
        /// Holds the token of the running search; CancelCurrentSearch cancels it, disposes it and
        /// sets it back to null.
        /// </summary>
        private CancellationTokenSource _searchCts;
        /// <summary>
        /// Incremented at the start of each search, so only the newest search may write to the
        /// grid.
        /// </summary>
        private long _currentSearchVersion;

        private static readonly string CacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
             "Pelsarix",
            "DtcList.json");

        #endregion

        #region Constructor

        public DtcSearchPage()
        {
            InitializeComponent();
            DTCCodeCount.Text = Strings.Status_LoadingDtc;

            Loaded += DtcSearchPage_Loaded;
            Unloaded += DtcSearchPage_Unloaded;

            // Debounce timer for the search text.
            _searchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            // Because each keystroke stops and restarts the timer, the tick fires only after 300
            // ms without typing.
            _searchTimer.Tick += SearchTimer_Tick;
        }

        #endregion

        #region Unloaded

        private void DtcSearchPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // cancel the "search timer" and search operations.
            _isDisposed = true;
            _searchTimer.Stop();
            CancelCurrentSearch();
        }
        private void CancelCurrentSearch()
        {
            // The null check lets this run repeatedly; after the first call it does nothing.
            if (_searchCts != null)
            {
                // Cancelling before disposing lets a running search, which already holds the
                // token, see the request and return null.
                _searchCts.Cancel();
                _searchCts.Dispose();
                _searchCts = null;
            }
        }

        #endregion

        #region Loaded + DTC code list

        private async void DtcSearchPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Cleared again so a page that returns after Unloaded can accept load and search
            // results.
            _isDisposed = false;
            // Load the database in the background to keep the UI responsive.
            await LoadDtcCodesFromCacheAsync();
        }
        private async Task LoadDtcCodesFromCacheAsync()
        {
            // After a successful load, the list stays in memory for later visits to the page.
            if (_isDataLoaded)
            {
                return;
            }

            // Invalidate any pending result from a previous load operation.
            long currentLoadVersion = ++_currentLoadVersion;

            try
            {
                // Verify the cache file actually exists before attempting to read it.
                if (!File.Exists(CacheFilePath))
                {
                    DTCCodeCount.Text = Strings.Error_DtcDataFileNotFound;
                    return;
                }

                // The remaining steps run on a thread-pool thread, and the continuation after the
                // await returns to the UI thread, where the checks below run.
                DTCCodeCount.Text = Strings.Status_LoadingDtc;

                // Execute file I/O + JSON deserialization on a background thread to prevent UI freeze.
                List<DtcCode> loadedList = await Task.Run<List<DtcCode>>(() =>
                {
                    JObject jsonData = JObject.Parse(File.ReadAllText(CacheFilePath));
                    // The file must have a "dtc_codes" array; returning null instead of throwing
                    // lets the UI thread show a format-specific message.
                    JArray dtcArray = jsonData["dtc_codes"] as JArray;

                    if (dtcArray == null)
                    {
                        return null;
                    }

                    var parsedList = new List<DtcCode>();
                    foreach (JToken dtc in dtcArray)
                    {
                        // Both values are trimmed, so " P0120 " is stored as "P0120"; entries
                        // whose code is empty are skipped, but an empty description is kept.
                        string code = (dtc["Code"]?.ToString() ?? "").Trim();
                        string description = (dtc["Description"]?.ToString() ?? "").Trim();

                        if (!string.IsNullOrEmpty(code))
                        {
                            parsedList.Add(new DtcCode
                            {
                                Code = code,
                                Description = description
                            });
                        }
                    }
                    return parsedList;
                });


                // The user may have navigated away while we were reading the file.
                if (_isDisposed || _currentLoadVersion != currentLoadVersion)
                {
                    return;
                }

                // Handle cases where the JSON array was missing or structured incorrectly.
                if (loadedList == null)
                {
                    DTCCodeCount.Text = Strings.Error_DtcInvalidDataFormat;
                    return;
                }

                // Parsing completed successfully! Assign data to memory.
                dtcList = loadedList;
                // Setting this flag is what unlocks the TextChanged and tick handlers.
                _isDataLoaded = true;

                // Update UI to show the user that searching is now unlocked.
                DTCCodeCount.Text = dtcList.Count + " codes ready";

                // A single tip row fills the grid until the first search, and its count reflects
                // the loaded list, for example "search 2500 DTC definitions".
                var initialDisplayList = new List<DtcCode>
                    {
                        new DtcCode
                        {
                            Code = "💡 Tip",
                            Description = $"Enter a P-Code (e.g. P0120) or any keyword to search {dtcList.Count} DTC definitions."
                        }
                    };
                dataGridResults.ItemsSource = initialDisplayList;
            }
            catch (Exception ex)
            {
                // Ensure the UI is not in a disposed state before updating text components.
                if (!_isDisposed && _currentLoadVersion == currentLoadVersion)
                {
                    AppLogger.LogError("DtcSearch.LoadDtcData", ex);
                    DTCCodeCount.Text = Strings.Error_DtcReadPrefix + Strings.GenericErrorMessage;
                }
            }
        }

        #endregion


        #region Go Back

        // Return to the main dashboard.
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home);
        }

        #endregion

        #region Search Settings

        private void txtDTCCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text typed before the load finishes is ignored, and no search is queued for it.
            if (!_isDataLoaded || _isDisposed)
            { return; }

            _searchTimer.Stop();

            // A search already running is cancelled, so its results can never overwrite newer
            // input.
            CancelCurrentSearch();

            string searchText = txtDTCCode.Text.Trim();
            // Clearing the box leaves the previous results and label in place.
            if (string.IsNullOrEmpty(searchText))
            {
                return;
            }

            // For example, "P0" shows the three-character message, while "P01" starts the timer.
            if (searchText.Length < 3)
            {
                DTCCodeCount.Text = Strings.SearchMinThreeCharacters;
                return;
            }

            _searchTimer.Start();
        }

        private async void SearchTimer_Tick(object sender, EventArgs e)
        {

            // Stopped at once so that one pause in typing produces exactly one search.
            _searchTimer.Stop();

            // Stop if the user navigated away or the data is not loaded yet.
            if (_isDisposed || !_isDataLoaded)
            { return; }

            string searchText = txtDTCCode.Text.Trim();

            // Double-protect against too short search text.
            if (searchText.Length < 3)
            { return; }

            CancelCurrentSearch();
            _searchCts = new CancellationTokenSource();
            CancellationToken token = _searchCts.Token;

            // The version captured here is compared after the await to detect a newer search.
            long currentVersion = ++_currentSearchVersion;

            try
            {
                // Captures the current list reference for the background thread to read.
                var snapshotList = dtcList;

                // If the token is cancelled before the task starts, the await throws
                // OperationCanceledException; if it is cancelled mid-scan, the loop returns null
                // instead.
                List<DtcCode> matchedResults = await Task.Run(() =>
                {
                    var localResults = new List<DtcCode>();
                    foreach (DtcCode dtc in snapshotList)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return null;
                        }

                        // A null Code or Description gives a null int?, and the comparison with 0
                        // is false. Example: "p012" matches "P0120" and "P0121", as well as any
                        // description containing it.
                        if (dtc.Code?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            dtc.Description?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            localResults.Add(dtc);
                        }
                    }
                    return localResults;
                }, token);


                // If typing has occurred since we started, discard these results.
                if (_isDisposed || _currentSearchVersion != currentVersion || token.IsCancellationRequested || matchedResults == null)
                {
                    return;
                }

                // Update the count label and bind the final results to the DataGrid.
                DTCCodeCount.Text = matchedResults.Count + " DTC found";

                // An empty result is replaced by a single "no results" row, while the label still
                // reads "0 DTC found".
                if (matchedResults.Count == 0)
                {
                    matchedResults.Add(new DtcCode
                    {
                        Code = "X",
                        Description = "---X No results found for the entered text. X---"
                    });
                }

                dataGridResults.ItemsSource = matchedResults;
            }
            catch (OperationCanceledException)
            {
                // Gracefully ignore this exception because the user simply continued typing.
            }
            catch (Exception ex)
            {
                // Errors are logged and shown only while the page is still loaded.
                if (!_isDisposed)
                {
                    AppLogger.LogError("DtcSearchPage.SearchTimer_Tick", ex);
                    DTCCodeCount.Text = Strings.GenericErrorMessage;
                }
            }
        }

        #endregion
    }

}
