/*
 * Lets the user pick a folder of dump files and extracts the runs of printable ASCII from every
 * supported file. The result is cached as JSON in a temp folder and searched for comma-separated
 * terms. Opening the page only loads an existing cache, while Browse and Refresh scan the folder
 * and rebuild it. Typing is debounced by a timer, and each search then goes through a one-slot
 * queue: the running search keeps going, only the newest waiting request is kept, and cancellation
 * tokens plus a reference check on the latest request keep outdated results out of the list. The
 * _isDisposed flag is set when the page is left and checked after each await, so background work
 * stops touching controls.
 */
using PelsaRix.Client.Helper;
using PelsaRix.Client.Models;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PelsaRix.Client.Services;

namespace PelsaRix.Client.Views.Tools
{
    /// <summary>
    /// One row of the result list. The searching, waiting and empty states reuse it as placeholder
    /// rows, with a message in FilePath and an empty MatchedStrings.
    /// </summary>
    public class SearchResult
    {
        public string FilePath { get; set; }
        public string MatchedStrings { get; set; }
        /// <summary>
        /// An empty path gives "?". Otherwise the badge is the extension without its dot in upper
        /// case, e.g. "C:\dumps\ecu.bin" gives "BIN", and a single space when the file has no
        /// extension.
        /// </summary>
        public string ExtensionBadge => string.IsNullOrEmpty(FilePath) ? "?" :
                                        (Path.GetExtension(FilePath) is string ext && ext.Length > 0 ? ext.TrimStart('.').ToUpper() : " ");
        /// <summary>
        /// The colour is picked by the lower-cased extension, so ".BIN" and ".bin" share a colour.
        /// Unlisted extensions and extensionless files fall to the last arm.
        /// </summary>
        public string BadgeColor => string.IsNullOrEmpty(FilePath) ? "#555555" :
                                    Path.GetExtension(FilePath).ToLower() switch
                                    {
                                        ".bin" => "#1565C0",
                                        ".epr" => "#2E7D32",
                                        ".mpc" => "#6A1B9A",
                                        ".fls" => "#E65100",
                                        ".ori" => "#00838F",
                                        ".txt" => "#4E342E",
                                        _ => "#424242"
                                    };
    }

    public partial class DumpStringPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Shared by the folder scan and the filter box, whose entries are built from these
        /// patterns. Both handle files with no extension separately.
        /// </summary>
        private static readonly string[] SearchPatterns = new[] { "*.bin", "*.epr", "*.mpc", "*.fls", "*.ori", "*.txt" };

        /// <summary>
        /// Null until a cached or freshly built index is in place; searches run only against it.
        /// </summary>
        private FolderIndex? _loadedIndex;
        /// <summary>
        /// Debounce timer restarted on each keystroke, so a search starts 500 ms after typing
        /// stops.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;
        /// <summary>
        /// While true, a second build is refused and timer ticks and filter changes start no
        /// search.
        /// </summary>
        private bool _isIndexing = false;
        private bool _isDisposed = false;
        /// <summary>
        /// True while RunSearchQueueAsync is looping; new requests are then parked in
        /// _pendingSearchJob instead of starting a second loop.
        /// </summary>
        private bool _isSearching = false;
        /// <summary>
        /// Single slot: a newer job overwrites an older one that is still waiting.
        /// </summary>
        private SearchJob? _pendingSearchJob;
        /// <summary>
        /// Only results for the request held here are shown; it is compared by reference once the
        /// background work ends.
        /// </summary>
        private SearchRequest? _latestSearchRequest;
        /// <summary>
        /// Source of the token for the newest job; cancelling it stops the per-file loop of the
        /// search that owns it.
        /// </summary>
        private CancellationTokenSource? _currentSearchCts;

        public DumpStringPage()
        {
            InitializeComponent();
            
            FileContentTextBox.Text = PelsaRix.Client.Resources.Strings.Strings.DumpStringPageInfo;

            _searchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _searchTimer.Tick += SearchTimer_Tick;

            // Filter entries are "All", then "BIN", "EPR" and so on from the patterns ("*.bin"
            // trimmed of '*' and '.' gives "bin"), then "X", which PerformSearchAsync reads as
            // files with no extension.
            ExtFilterComboBox.Items.Add("All");
            foreach (var p in SearchPatterns)
                ExtFilterComboBox.Items.Add(p.TrimStart('*', '.').ToUpper());
            ExtFilterComboBox.Items.Add("X");
            ExtFilterComboBox.SelectedIndex = 0;

            // Restores only the last folder into the text box; the index itself is loaded in
            // Loaded.
            if (!string.IsNullOrEmpty(PelsaRix.Client.UserServices.UserSettings.Default.DumpFolderStrSearchPage))
                FolderPathTextBox.Text = PelsaRix.Client.UserServices.UserSettings.Default.DumpFolderStrSearchPage;

            // The search box and filter handlers are attached in Loaded, not here, so Unloaded can
            // detach them and a later Loaded attaches them once again without doubling.
            this.Loaded += DumpStringPage_Loaded;
            this.Unloaded += DumpStringPage_Unloaded;
        }

        private async void DumpStringPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears the flag set by Unloaded or Back, so a page that is shown again works.
            _isDisposed = false;
            SearchTextBox.TextChanged += SearchTextBox_TextChanged;
            ExtFilterComboBox.SelectionChanged += ExtFilterComboBox_SelectionChanged;
            var path = PelsaRix.Client.UserServices.UserSettings.Default.DumpFolderStrSearchPage;
            // allowRebuild false: opening the page only reads an existing cache and never starts a
            // full folder scan.
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                await InitializeIndexAsync(path, allowRebuild: false);
        }

        private void DumpStringPage_Unloaded(object sender, RoutedEventArgs e)
        {
            _isDisposed = true;
            _searchTimer.Stop();
            // Cancels any running search and drops the latest request, so its result is discarded
            // when it comes back.
            InvalidateCurrentSearch();
            // Release the in-memory file index
            _loadedIndex = null;
            ResultListBox.ItemsSource = null;
            // Detach event handlers so nothing can fire after Unloaded
            SearchTextBox.TextChanged -= SearchTextBox_TextChanged;
            ExtFilterComboBox.SelectionChanged -= ExtFilterComboBox_SelectionChanged;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isDisposed) return;
            _searchTimer.Stop();
            var searchString = SearchTextBox.Text;
            // A query counts once at least one comma-separated term has 3 or more characters after
            // trimming: "ab, key1" passes because of "key1", "ab, cd" does not.
            bool hasValidQuery = !string.IsNullOrWhiteSpace(searchString)
                && searchString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(w => w.Trim())
                              .Any(w => w.Length >= 3);

            if (!hasValidQuery)
            {
                // Clears the list at once, without waiting for the timer, and cancels any search
                // still running.
                InvalidateCurrentSearch();
                ResultListBox.ItemsSource = null;
                ResultFilesCountLbl.Text = PelsaRix.Client.Resources.Strings.Strings.Status_ZeroResults;
                return;
            }
            // With no index loaded, typing still works but no search is scheduled.
            if (_loadedIndex == null) return;
            _searchTimer.Start();
        }

        private async void SearchTimer_Tick(object? sender, EventArgs e)
        {
            _searchTimer.Stop();
            // A tick during a scan is dropped; the build re-runs the current query itself when it
            // finishes.
            if (_isIndexing) return;
            await EnqueueSearchAsync(SearchTextBox.Text);
        }

        private async void ExtFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A filter change searches at once, without the debounce, under the same
            // minimum-length rule as typing.
            if (_isDisposed || _loadedIndex == null || _isIndexing) return;
            var searchString = SearchTextBox.Text;
            if (!string.IsNullOrWhiteSpace(searchString)
                && searchString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(w=>w.Trim()).Any(w => w.Length >= 3))
            {
                await EnqueueSearchAsync(searchString);
            }
        }

        private async Task EnqueueSearchAsync(string searchString)
        {
            if (_isDisposed || _loadedIndex == null) return;

            // Cancels the search in progress before a new token source is made for this request.
            _currentSearchCts?.Cancel();
            _currentSearchCts?.Dispose();
            _currentSearchCts = new CancellationTokenSource();

            var request = new SearchRequest(
                searchString,
                CaseSensitiveCheckBox.IsChecked == true,
                ExtFilterComboBox.SelectedItem as string
            );
            // Set before queueing, so a search that is already running finds it is outdated when
            // it ends.
            _latestSearchRequest = request;
            var job = new SearchJob(request, _currentSearchCts.Token);

            // A loop is already running: the job is parked and picked up after the current search,
            // replacing any job parked before.
            if (_isSearching)
            {
                _pendingSearchJob = job;
                return;
            }

            await RunSearchQueueAsync(job);
        }

        private async Task RunSearchQueueAsync(SearchJob initialJob)
        {
            _isSearching = true;
            SearchJob? next = initialJob;
            try
            {
                while (next != null)
                {
                    // Cleared before each run so only a job parked during this run is taken next;
                    // three requests typed during one search leave only the third.
                    _pendingSearchJob = null;
                    await PerformSearchAsync(next.Value.Request, next.Value.Token);
                    next = _pendingSearchJob;
                }
            }
            finally
            {
                // Reset even when a search throws, so the next request starts a new loop.
                _isSearching = false;
            }
        }

        private void InvalidateCurrentSearch()
        {
            _currentSearchCts?.Cancel();
            _currentSearchCts?.Dispose();
            _currentSearchCts = null;
            // With no latest request, the reference check in PerformSearchAsync fails for every
            // search still in flight.
            _latestSearchRequest = null;
            _pendingSearchJob = null;
        }

        private async Task PerformSearchAsync(SearchRequest request, CancellationToken token)
        {
            if (_isDisposed || _loadedIndex == null) return;

            List<SearchResult>? results = null;
            Exception? searchError = null;
            try
            {
                // Placeholder row shown while the background scan runs.
                ResultListBox.ItemsSource = new List<SearchResult>
                {
                    new SearchResult { FilePath = "🔍  Searching...", MatchedStrings = "" }
                };
                ResultFilesCountLbl.Text = "...";
                var comparison = request.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                // Every non-empty term is used here, short ones too, so "ab, key1" requires both
                // "ab" and "key1".
                var words = request.Query
                                   .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(w => w.Trim())
                                   .Where(w => w.Length > 0)
                                   .ToArray();

                // Read on the UI thread so the background work sees one index even if _loadedIndex
                // is replaced meanwhile.
                var indexSnapshot = _loadedIndex;
                if (indexSnapshot?.Files is null)
                    return;

                results = await Task.Run(() =>
                {
                    var matchingResults = new List<SearchResult>();

                    // A file matches only if every term occurs in at least one of its strings;
                    // terms "VIN" and "ECU" must both appear, though not necessarily in the same
                    // string.
                    foreach (var file in indexSnapshot.Files)
                    {
                        // Checked per file so that a newer request stops this scan early.
                        token.ThrowIfCancellationRequested();

                        var matchedStrs = new List<string>();
                        var allWordsFound = true;

                        foreach (var word in words)
                        {
                            var foundForWord = false;
                            foreach (var s in file.ExtractedStrings)
                            {
                                // Each string containing a term is collected once, so a string
                                // that matches two terms is listed one time.
                                if (s.IndexOf(word, comparison) >= 0)
                                {
                                    foundForWord = true;
                                    if (!matchedStrs.Contains(s)) matchedStrs.Add(s);
                                }
                            }
                            // Stops at the first term with no match; later terms are not checked.
                            if (!foundForWord) { allWordsFound = false; break; }
                        }

                        if (allWordsFound)
                        {
                            // Only the first 10 matched strings go into the row text.
                            matchingResults.Add(new SearchResult
                            {
                                FilePath = file.FilePath,
                                MatchedStrings = string.Join(", ", matchedStrs.Take(10))
                            });
                        }
                    }

                    // The extension filter applies after matching: "BIN" becomes ".bin" and is
                    // compared ignoring case, and "X" keeps only paths with no extension.
                    if (!string.IsNullOrEmpty(request.ExtensionFilter) &&
                        request.ExtensionFilter != "All")
                    {
                        if (request.ExtensionFilter == "X")
                        {
                            matchingResults = matchingResults.Where(r => string.IsNullOrEmpty(Path.GetExtension(r.FilePath))).ToList();
                        }
                        else
                        {
                            var expectedExt = "." + request.ExtensionFilter.ToLower();
                            matchingResults = matchingResults.Where(r => Path.GetExtension(r.FilePath).Equals(expectedExt, StringComparison.OrdinalIgnoreCase)).ToList();
                        }
                    }

                    return matchingResults;
                }, token);
            }
            catch (OperationCanceledException)
            {
                // Cancelled: the UI is left to the newer search.
                return;
            }
            catch (Exception ex)
            {
                // Other errors are kept and reported below, but only if this request is still the
                // latest.
                searchError = ex;
            }

            // Results that arrive after the page was left, or after a newer request, are dropped.
            if (_isDisposed || !ReferenceEquals(_latestSearchRequest, request))
                return;

            if (searchError is not null)
            {
                AppLogger.LogError("DumpStringPage.PerformSearch", searchError);
                FileContentTextBox.Text = PelsaRix.Client.Resources.Strings.Strings.SearchFailedMessage + ": " + PelsaRix.Client.Resources.Strings.Strings.GenericErrorMessage;
                ResultListBox.ItemsSource = null;
                ResultFilesCountLbl.Text = PelsaRix.Client.Resources.Strings.Strings.Status_ZeroResults;
                return;
            }

            if (results is null)
                return;

            // Populate the results panel and update the counter — no file content preview loading
            ResultFilesCountLbl.Text = string.Format("{0} Files found", results.Count);

            // An empty result shows a message row; the label already reads 0.
            if (results.Count == 0)
            {
                ResultListBox.ItemsSource = new List<SearchResult>
                {
                    new SearchResult { FilePath = "❌  No results found.", MatchedStrings = "" }
                };
                return;
            }

            // Quick fade-in animation for results
            ResultListBox.Opacity = 0;
            ResultListBox.ItemsSource = results;
            ResultListBox.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }

        private void ResultListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ResultListBox.SelectedItem is SearchResult selected)
            {
                try
                {
                    // Placeholder rows have no directory part, so Directory.Exists fails and
                    // nothing opens. Errors from starting Explorer are ignored.
                    var path = selected.FilePath;
                    var dir = Path.GetDirectoryName(path);
                    if (Directory.Exists(dir))
                        Process.Start("explorer.exe", $"/select,\"{path}\"");
                }
                catch { }
            }
        }

        // ── File discovery ───────────────────────────────────────────────────────────

        private IEnumerable<string> GetFiles(string path, string[] searchPatterns)
        {
            // Walks the folder tree breadth-first with a queue. In each folder it collects files
            // that match any pattern plus files with no extension.
            var result = new List<string>();
            var dirs = new Queue<string>();
            dirs.Enqueue(path);

            while (dirs.Count > 0)
            {
                var currentDir = dirs.Dequeue();
                // If a folder's files can't be listed, they are skipped, but its subfolders are
                // still queued by the second try below.
                try
                {
                    foreach (var pattern in searchPatterns)
                        result.AddRange(Directory.GetFiles(currentDir, pattern, SearchOption.TopDirectoryOnly));

                    // Path.GetExtension returns an empty string for names such as "dump01", so
                    // these files are added too.
                    result.AddRange(
                        Directory.EnumerateFiles(currentDir, "*", SearchOption.TopDirectoryOnly)
                                 .Where(f => string.IsNullOrEmpty(Path.GetExtension(f)))
                    );
                }
                catch (UnauthorizedAccessException) { }
                catch (PathTooLongException) { }
                catch (DirectoryNotFoundException) { }
                catch (IOException) { }

                try
                {
                    foreach (var subDir in Directory.GetDirectories(currentDir))
                        dirs.Enqueue(subDir);
                }
                catch (UnauthorizedAccessException) { }
                catch (PathTooLongException) { }
                catch (DirectoryNotFoundException) { }
                catch (IOException) { }
            }

            return result;
        }

        // ── Events ──────────────────────────────────────────────────────────────────

        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Browse saves the chosen folder as the page setting, then loads its cache or builds a
            // new one.
            var dlg = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Title = PelsaRix.Client.Resources.Strings.Strings.Dialog_SelectFolderTitle
            };

            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                var path = dlg.FileName!;
                FolderPathTextBox.Text = path;
                PelsaRix.Client.UserServices.UserSettings.Default.DumpFolderStrSearchPage = path;
                PelsaRix.Client.UserServices.UserSettings.Default.Save();
                await InitializeIndexAsync(path);
            }
        }

        // ── Indexing ─────────────────────────────────────────────────────────────────

        private async Task InitializeIndexAsync(string folderPath, bool allowRebuild = true)
        {
            // Loads a folder's cached index. When the cache is missing or unreadable, it builds
            // one if allowRebuild is true; otherwise it only shows a hint to press Refresh.
            if (_isDisposed || _isIndexing) return;
            if (!Directory.Exists(folderPath)) return;

            _searchTimer.Stop();
            InvalidateCurrentSearch();

            // The cache file depends only on the folder path string.
            string indexPath = GetIndexFilePath(folderPath);

            // Load existing index
            FileContentTextBox.Text = PelsaRix.Client.Resources.Strings.Strings.Status_CheckingIndex;
            BrowseButton.IsEnabled = false;
            RefreshIndexButton.IsEnabled = false;

            try
            {
                if (!File.Exists(indexPath))
                {
                    if (allowRebuild)
                    {
                        FileContentTextBox.Text = PelsaRix.Client.Resources.Strings.Strings.Status_NoIndexFoundBuilding;
                        await BuildIndexCoreAsync(folderPath);
                    }
                    else
                    {
                        FileContentTextBox.Text = "No index found. Click Refresh to analyze this folder.";
                    }
                    return;
                }

                FolderIndex? index;
                try
                {
                    // Deserialize off the UI thread — the JSON can be large for big dump folders
                    index = await Task.Run(() =>
                        JsonConvert.DeserializeObject<FolderIndex>(File.ReadAllText(indexPath)));
                }
                catch
                {
                    // A read or parse error is handled like a missing cache.
                    index = null;
                }

                if (_isDisposed) return;

                // An empty or null JSON document, or one without a Files list, also counts as
                // invalid.
                if (index == null || index.Files == null)
                {
                    if (allowRebuild)
                    {
                        FileContentTextBox.Text = PelsaRix.Client.Resources.Strings.Strings.Status_InvalidIndexRebuilding;
                        await BuildIndexCoreAsync(folderPath);
                    }
                    else
                    {
                        FileContentTextBox.Text = "Invalid index cache. Click Refresh to analyze this folder.";
                    }
                    return;
                }

                if (_isDisposed) return;
                // A readable cache is used as stored; the folder is not rescanned here.
                _loadedIndex = index;
                FilesFolderCountLbl.Text = string.Format("{0:N0} files", _loadedIndex.FileCount);
                FileContentTextBox.Text = string.Format("Index ready · {0:N0} files · Last indexed: {1}",
                    _loadedIndex.FileCount,
                    _loadedIndex.CreatedAt.ToLocalTime().ToString("MMM dd, yyyy h:mm tt"));

                // Re-run search from current query if it's non-empty
                var searchString = SearchTextBox.Text;
                bool hasValidQuery = !string.IsNullOrWhiteSpace(searchString)
                    && searchString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                  .Select(w => w.Trim())
                                  .Any(w => w.Length >= 3);
                if (hasValidQuery)
                    await EnqueueSearchAsync(searchString);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("DumpStringPage.InitializeIndex", ex);
                if (!_isDisposed)
                    FileContentTextBox.Text = PelsaRix.Client.Resources.Strings.Strings.Error + ": " + PelsaRix.Client.Resources.Strings.Strings.GenericErrorMessage;
            }
            finally
            {
                // The buttons are re-enabled only while the page is shown; BuildIndexCoreAsync
                // also re-enables them in its own finally.
                if (!_isDisposed)
                {
                    BrowseButton.IsEnabled = true;
                    RefreshIndexButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Scans the folder, extracts strings from each file, saves the index as JSON and makes it
        /// the loaded index.
        /// </summary>
        private async Task BuildIndexCoreAsync(string folderPath)
        {
            // Only one build runs at a time.
            if (_isIndexing) return;
            _isIndexing = true;
            InvalidateCurrentSearch();
            loadingSpinner.IsLoading = true;
            BrowseButton.IsEnabled = false;
            RefreshIndexButton.IsEnabled = false;

            ResultListBox.ItemsSource = new List<SearchResult>
            {
                new SearchResult { FilePath = "⏳  Please wait... Indexing files.", MatchedStrings = "" }
            };

            try
            {
                // The folder walk runs off the UI thread.
                var files = await Task.Run(() => GetFiles(folderPath, SearchPatterns).ToList());
                if (_isDisposed) return;

                FilesFolderCountLbl.Text = string.Format("{0:N0} files", files.Count);
                // With no supported files the loaded index is cleared, so no search runs until a
                // new build.
                if (files.Count == 0)
                {
                    _loadedIndex = null;
                    ResultListBox.ItemsSource = null;
                    FileContentTextBox.Text = PelsaRix.Client.Resources.Strings.Strings.Message_NoSupportedFilesInSelectedFolder;
                    return;
                }

                // The Progress is created on the UI thread, so its callback runs there and may set
                // the text box. The total is never zero here, and 37 of 200 shows 18%.
                var progress = new Progress<(int done, int total)>(p =>
                {
                    if (!_isDisposed)
                        FileContentTextBox.Text = string.Format("Analyzing files... {0:N0} / {1:N0} ({2}%)",
                            p.done, p.total, p.done * 100 / p.total);
                });

                var index = await Task.Run(() =>
                {
                    var items = new List<PelsaRix.Client.Models.IndexedFile>();
                    for (int i = 0; i < files.Count; i++)
                    {
                        // Leaving the page stops reading further files; the partial result is then
                        // dropped by the check after the await.
                        if (_isDisposed) break;
                        var filePath = files[i];
                        try
                        {
                            // Paths longer than 256 characters and unreadable files are skipped
                            // but still advance progress, so FileCount can be lower than the
                            // listed count shown earlier.
                            if (filePath.Length <= 256)
                            {
                                var fi = new FileInfo(filePath);
                                var bytes = File.ReadAllBytes(filePath);
                                var strings = ExtractReadableStrings(bytes);

                                items.Add(new PelsaRix.Client.Models.IndexedFile
                                {
                                    FilePath = filePath,
                                    LastWriteTimeUtc = fi.LastWriteTimeUtc,
                                    FileSize = fi.Length,
                                    ExtractedStrings = strings
                                });
                            }
                        }
                        catch { }
                        ((IProgress<(int, int)>)progress).Report((i + 1, files.Count));
                    }
                    // FileCount counts indexed files, not listed ones.
                    return new FolderIndex
                    {
                        FolderPath = folderPath,
                        FileCount = items.Count,
                        CreatedAt = DateTime.UtcNow,
                        Files = items
                    };
                });

                if (_isDisposed) return;

                // Save index to disk
                try
                {
                    // A failed save is ignored; the index is still used now, but no cache exists
                    // the next time the page opens.
                    var indexPath = GetIndexFilePath(folderPath);
                    var json = JsonConvert.SerializeObject(index, Formatting.Indented);
                    File.WriteAllText(indexPath, json);
                }
                catch { }

                _loadedIndex = index;
                FilesFolderCountLbl.Text = string.Format("{0:N0} files", index.FileCount);
                FileContentTextBox.Text = string.Format("Index ready · {0:N0} files · Last indexed: {1}",
                    index.FileCount,
                    index.CreatedAt.ToLocalTime().ToString("MMM dd, yyyy h:mm tt"));

                // Re-run search from current query if it's non-empty
                var searchString = SearchTextBox.Text;
                bool hasValidQuery = !string.IsNullOrWhiteSpace(searchString)
                    && searchString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                  .Select(w => w.Trim())
                                  .Any(w => w.Length >= 3);

                if (hasValidQuery)
                    await EnqueueSearchAsync(searchString);
                else
                    ResultListBox.ItemsSource = null;
            }
            finally
            {
                // Reset even when the page was left, so a later Loaded can index again and shows
                // no loading indicator.
                _isIndexing = false;
                loadingSpinner.IsLoading = false;
                if (!_isDisposed)
                {
                    BrowseButton.IsEnabled = true;
                    RefreshIndexButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Splits bytes into runs of printable ASCII, from 32 (space) to 126; any other byte ends a
        /// run, which is kept if it has at least minLength chars. "ABC", 0x00, "WXYZ" gives only
        /// "WXYZ", since "ABC" has 3.
        /// </summary>
        private static List<string> ExtractReadableStrings(byte[] data, int minLength = 4)
        {
            var strings = new List<string>();
            var sb = new StringBuilder();

            foreach (byte b in data)
            {
                if (b >= 32 && b <= 126)
                {
                    sb.Append((char)b);
                }
                else
                {
                    if (sb.Length >= minLength)
                        strings.Add(sb.ToString());
                    sb.Clear();
                }
            }

            // Keeps a run that reaches the end of the data.
            if (sb.Length >= minLength)
                strings.Add(sb.ToString());

            // Deduplicate while preserving order
            return strings.Distinct().ToList();
        }

        private static string GetIndexFilePath(string folderPath)
        {
            // The cache folder under the temp path is created on first use.
            var cacheDir = Path.Combine(Path.GetTempPath(), "PelsaRix", "DumpStringIndex");
            if (!Directory.Exists(cacheDir))
                Directory.CreateDirectory(cacheDir);

            using var sha1 = SHA1.Create();
            // SHA-1 of the UTF-8 path gives 40 lower-case hex characters, so each distinct path
            // string has its own file. "C:\Dumps" and "c:\dumps\" differ because the string is
            // hashed as typed.
            var hash = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(folderPath))).Replace("-", "").ToLower();
            return Path.Combine(cacheDir, $"index_{hash}.json");
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            // Set before navigating so awaits still in flight stop updating the page.
            _isDisposed = true;
            _searchTimer.Stop();
            InvalidateCurrentSearch();
            PelsaRix.Client.Services.NavigationService.Instance.NavigateTo(ViewKeys.Home, null);
        }

        private async void RefreshIndexButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDisposed || _isIndexing) return;
            // Refresh uses the text box path and always rescans, replacing any cache; it doesn't
            // save the setting.
            var path = FolderPathTextBox.Text;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;

            _searchTimer.Stop();

            try
            {
                await BuildIndexCoreAsync(path);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("DumpStringPage.RefreshIndex", ex);
                if (!_isDisposed)
                    FileContentTextBox.Text = PelsaRix.Client.Resources.Strings.Strings.Error + ": " + PelsaRix.Client.Resources.Strings.Strings.GenericErrorMessage;
            }
        }

        /// <summary>
        /// Pairs a request with the token from the source made for it. That token is cancelled when
        /// a newer request arrives or the search is invalidated.
        /// </summary>
        private struct SearchJob
        {
            public SearchRequest Request { get; }
            public CancellationToken Token { get; }

            public SearchJob(SearchRequest request, CancellationToken token)
            {
                Request = request;
                Token = token;
            }
        }
    }
}
