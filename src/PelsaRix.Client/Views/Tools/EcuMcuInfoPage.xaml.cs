/*
 * Loads ECU/MCU entries from a JSON file in the user's application-data folder and groups rows
 * that share manufacturer, ECU manufacturer, MCU, ECU and methods. Each group keeps the models and
 * engines of its rows. The grid shows up to 500 groups, and typing filters the groups after a 300
 * ms debounce on a worker thread. Stale results are detected by comparing the last requested
 * search text instead of a counter. Selecting a group lists its engines and models. Unloaded and
 * Loaded toggle _isDisposed in the same way as the cloning page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using PelsaRix.Client.Helper;
using System.Windows.Input;

namespace PelsaRix.Client.Views.Tools
{
    public partial class EcuMcuInfoPage : UserControl
    {
        private static readonly string CacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pelsarix", "EcuListInfos.json");

        private bool _isDataLoaded;
        private readonly DispatcherTimer _searchTimer;
        private CancellationTokenSource _searchCts;
        /// <summary>
        /// Text of the most recently started filter. A finished filter applies its results only if
        /// this still equals its own text, and TextChanged sets it to null so any filter still
        /// running is discarded.
        /// </summary>
        private string _latestSearchRequest;
        private bool _isDisposed;
        /// <summary>
        /// One VehicleInfo per JSON entry. It is used as the grouping source and for the total in
        /// the title.
        /// </summary>
        private List<VehicleInfo> _allItems = new List<VehicleInfo>();
        /// <summary>
        /// The groups that are displayed and searched.
        /// </summary>
        private List<VehicleGroupedInfo> _allGroupedItems = new List<VehicleGroupedInfo>();

        public EcuMcuInfoPage()
        {
            InitializeComponent();
            ManufacturerLabel.Text = Strings.Status_LoadingEcuData;
            Loaded += EcuMcuInfoPage_Loaded;
            Unloaded += EcuMcuInfoPage_Unloaded;

            _searchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _searchTimer.Tick += SearchTimer_Tick;
        }

        private void EcuMcuInfoPage_Unloaded(object sender, RoutedEventArgs e)
        {
            _isDisposed = true;
            _searchTimer.Stop();
            CancelCurrentSearch();
        }

        private void CancelCurrentSearch()
        {
            if (_searchCts != null)
            {
                _searchCts.Cancel();
                _searchCts.Dispose();
                _searchCts = null;
            }
        }

        private async void EcuMcuInfoPage_Loaded(object sender, RoutedEventArgs e)
        {
            _isDisposed = false;
            await LoadDataFromCacheAsync();
        }

        private async Task LoadDataFromCacheAsync()
        {
            if (_isDataLoaded) return;

            try
            {
                if (!File.Exists(CacheFilePath))
                {
                    ManufacturerLabel.Text = Strings.Error_EcuDataFileNotFound;
                    return;
                }

                ManufacturerLabel.Text = Strings.Status_ParsingEcuData;

                await Task.Run(() =>
                {
                    var jsonContent = File.ReadAllText(CacheFilePath);
                    var jsonRoot = JObject.Parse(jsonContent);
                    var dataArray = jsonRoot["data"] as JArray;

                    if (dataArray == null)
                    {
                        throw new Exception("Invalid JSON format - 'data' array not found.");
                    }

                    var vehicles = new List<VehicleInfo>();

                    foreach (var item in dataArray)
                    {
                        // Handle methods which might be an array
                        var methodsToken = item["methods"];
                        // Stays empty when "methods" is missing or is not an array. An array like
                        // ["A","B"] becomes "A, B", which lets it be part of the grouping key.
                        string methodsString = "";
                        if (methodsToken is JArray methodsArray)
                        {
                            methodsString = string.Join(", ", methodsArray.Select(m => m.ToString()));
                        }

                        var info = new VehicleInfo
                        {
                            Manufacturer = item["manufacturer"]?.ToString()?.Trim() ?? "",
                            EcuManufacturer = item["ecuManufacturer"]?.ToString()?.Trim() ?? "",
                            Ecu = item["ecu"]?.ToString()?.Trim() ?? "",
                            Mcu = item["mcu"]?.ToString()?.Trim() ?? "",
                            EcuType = item["ecuType"]?.ToString()?.Trim() ?? "",
                            Methods = methodsString,
                            Model = item["model"]?.ToString()?.Trim() ?? "",
                            Engine = item["engine"]?.ToString()?.Trim() ?? ""
                        };

                        vehicles.Add(info);
                    }
                    _allItems = vehicles;
                    // An anonymous-type key compares all five values, so two rows differing only
                    // in model and engine form one group. That group has two Models and two
                    // Engines, in row order, with duplicates kept.
                    _allGroupedItems = _allItems.GroupBy(v => new
                    {
                        v.Manufacturer,
                        v.EcuManufacturer,
                        v.Mcu,
                        v.Ecu,
                        v.Methods
                    })
                                .Select(g => new VehicleGroupedInfo
                                {
                                    Manufacturer = g.Key.Manufacturer,
                                    EcuManufacturer = g.Key.EcuManufacturer,
                                    Mcu = g.Key.Mcu,
                                    Ecu = g.Key.Ecu,
                                    Methods = g.Key.Methods,
                                    Models = g.Select(v => v.Model).ToList(),
                                    Engines = g.Select(v => v.Engine).ToList()
                                })
                                .ToList();

                });

                // Set only after both lists are built.
                _isDataLoaded = true;
                DisplayInitialData();
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    AppLogger.LogError("EcuMcuInfoPage.LoadVehicleData", ex);
                    ManufacturerLabel.Text = Strings.Error_ReadingEcuDataPrefix + Strings.GenericErrorMessage;
                });
            }
        }

        private void DisplayInitialData()
        {
            // The groups come from _allItems, so this is empty exactly when no entries were
            // parsed.
            if (_allGroupedItems.Count == 0)
            {
                ManufacturerLabel.Text = Strings.Message_NoEcuDataAvailable;
                return;
            }

            var displayItems = _allGroupedItems.Take(500).ToList();
            VehicleDataGrid.ItemsSource = displayItems;
            // Mixes units: the total counts flat rows and the shown count counts groups. For
            // example, 3000 rows in 800 groups report 3000 and 500.
            ManufacturerLabel.Text = string.Format(Strings.Message_EcuDataEntriesLoadedTemplate, _allItems.Count, displayItems.Count);
        }


        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isDataLoaded || _isDisposed) return;

            _searchTimer.Stop();
            CancelCurrentSearch();
            // Discards any filter result still in flight, even before a new tick starts.
            _latestSearchRequest = null;

            string searchText = (SearchTextBox.Text ?? "").Trim();

            if (string.IsNullOrEmpty(searchText))
            {
                DisplayInitialData();
            }
            else if (searchText.Length < 3)
            {
                // Unlike the cloning page, the detail labels are not reset here.
                ManufacturerLabel.Text = Strings.SearchMinThreeCharacters;
                VehicleDataGrid.ItemsSource = null;
            }
            else
            {
                _searchTimer.Start();
            }
        }

        private async void SearchTimer_Tick(object sender, EventArgs e)
        {
            _searchTimer.Stop();

            if (_isDisposed || !_isDataLoaded) return;

            string searchText = (SearchTextBox.Text ?? "").Trim();

            if (searchText.Length < 3) return;

            CancelCurrentSearch();


            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;
            // Recorded before the scan so the comparison after the await can detect newer input.
            _latestSearchRequest = searchText;

            try
            {
                var snapshot = _allGroupedItems;
                var results = await Task.Run(() =>
                {
                    var filteredResults = new List<VehicleGroupedInfo>();

                    foreach (var item in snapshot)
                    {
                        // Check cancellation between items
                        if (token.IsCancellationRequested)
                            return null;

                        // Only manufacturer, ECU manufacturer and ECU are searched; MCU, methods,
                        // models and engines are not.
                        bool matches = (item.Manufacturer?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                     (item.EcuManufacturer?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                     (item.Ecu?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);

                        
                        if (matches) filteredResults.Add(item);
                    }
                    return filteredResults;
                }, token);

                // Returns if the page unloaded or newer input has replaced or cleared the request.
                if (_isDisposed || _latestSearchRequest != searchText) return;

                if (token.IsCancellationRequested || results == null) return;

                VehicleDataGrid.ItemsSource = results;
                // All matching groups are shown, with no 500 cap.
                ManufacturerLabel.Text = results.Count + " ECU entries found";
            }
            catch (OperationCanceledException)
            {
                // Expected when a newer timer tick cancels this task
            }
            catch (Exception ex)
            {
                if (!_isDisposed)
                {
                    AppLogger.LogError("EcuMcuInfoPage.SearchTimer_Tick", ex);
                    ManufacturerLabel.Text = Strings.GenericErrorMessage;
                }
            }
        }

        private void VehicleDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // There is no else branch, so clearing the selection leaves the previous engine and
            // model text in place.
            if (VehicleDataGrid.SelectedItem is VehicleGroupedInfo selected)
            {
                ManufacturerLabel.Text = selected.Manufacturer + " - " + selected.Ecu;
                // One line per source row of the group, in row order. A two-row group shows two
                // engine lines and two model lines.
                EngineLabel.Text = string.Join("\n", selected.Engines);
                ModelYearLabel.Text = string.Join("\n", selected.Models) + "\n";
            }
        }
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home);
        }

        /// <summary>
        /// Holds one flattened JSON entry before grouping, with the methods array already joined
        /// into a string.
        /// </summary>
        public class VehicleInfo
        {
            public string Manufacturer { get; set; }
            public string EcuManufacturer { get; set; }
            public string Ecu { get; set; }
            public string Mcu { get; set; }
            public string EcuType { get; set; }
            public string Methods { get; set; }
            public string Model { get; set; }
            public string Engine { get; set; }
        }

        /// <summary>
        /// One per distinct grouping key. Models and Engines line up by index with the group's
        /// source rows.
        /// </summary>
        public class VehicleGroupedInfo
        {
            public string Manufacturer { get; set; }
            public string EcuManufacturer { get; set; }
            public string Mcu { get; set; }
            public string Methods { get; set; }
            public string Ecu { get; set; }
            public List<string> Models { get; set; }
            public List<string> Engines { get; set; }
        }
    }
}
