/*
 * Shows a help browser built from a JSON index in the user's application data folder. On each
 * Loaded event the page reads that index and turns each entry into a HelpEntry. The entries are
 * sorted by category order, then category name, then page order, and shown in the list grouped by
 * category. The first entry is then selected, and its SelectionChanged handler reads the Markdown
 * file named by that entry from the same Help folder and renders it through one shared Markdig
 * pipeline. Each failure is logged or reported with a message box, and the status text or viewer
 * shows a placeholder message.
 */
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using Markdig;
using Markdig.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelsaRix.Client.Views.Tools
{
    public partial class DocumentationPage : UserControl
    {
        #region Fields

        /// <summary>
        /// Stays null until an index parses, and the finally block in LoadHelpPagesFromCache relies
        /// on that to decide whether to hide the loading text.
        /// </summary>
        private List<HelpEntry> _helpPages;

        /// <summary>
        /// Resolves to a "Pelsarix" folder under the current user's application data folder, which
        /// is shared with other pages that cache data there.
        /// </summary>
        private static readonly string PelsarixFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Pelsarix");

        private static readonly string HelpFolder = Path.Combine(PelsarixFolder, "Help");
        /// <summary>
        /// The index file; every "file" value inside it is resolved relative to HelpFolder.
        /// </summary>
        private static readonly string LocalIndexPath = Path.Combine(HelpFolder, "help.json");
        /// <summary>
        /// Built once and shared by every instance; UseAdvancedExtensions turns on Markdig's
        /// extension set, such as tables.
        /// </summary>
        private static readonly MarkdownPipeline _pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

        #endregion

        #region Constructor

        public DocumentationPage()
        {
            InitializeComponent();
            // The pipeline is set before any Markdown is assigned, so the first document already
            // renders with the extensions.
            ContentMarkdownViewer.Pipeline = _pipeline;
            // Loaded can fire again whenever the control re-enters the visual tree, so the index
            // is re-read on each visit rather than once in the constructor.
            Loaded += DocumentationPage_Loaded;
        }

        #endregion

        #region Help Pages

        /// <summary>
        /// Reads help.json from the Pelsarix cache folder, populates the DocumentsListBox, and 
        /// automatically selects the first document if available.
        /// </summary>
        private void LoadHelpPagesFromCache()
        {
            LoadingText.Visibility = Visibility.Visible;

            try
            {
                // When the index is missing, the status text and a warning show the full path, and
                // _helpPages keeps whatever it held before.
                if (!File.Exists(LocalIndexPath))
                {
                    LoadingText.Text = Strings.Help_DataNotAvailable;
                    LoadingText.Visibility = Visibility.Visible;
                    MessageBoxHelper.ShowWarning(
                        $"{Strings.Help_IndexNotFoundPrefix}\n{LocalIndexPath}",
                        Strings.Validation);
                    return;
                }

                JObject doc = JObject.Parse(File.ReadAllText(LocalIndexPath));
                // The index must be an object with a top-level "data" array; `as JArray` yields
                // null both when the key is missing and when it holds something else.
                JArray dataArray = doc["data"] as JArray;
                if (dataArray == null)
                {
                    LoadingText.Text = Strings.Help_InvalidFormat;
                    LoadingText.Visibility = Visibility.Visible;
                    MessageBoxHelper.ShowWarning(Strings.Help_BadFormatDataArrayNull, Strings.Validation);
                    return;
                }

                // Missing keys fall back to 0, "Uncategorized" or an empty string, while a
                // non-numeric value makes Value<int> throw into the catch below. Example:
                // (CategoryOrder 1, "Setup", Order 2), (1, "Setup", 1), (0, "Intro", 5) sorts to
                // Intro, Setup/1, Setup/2.
                _helpPages = dataArray.Select(item => new HelpEntry
                {
                    Id = item["id"]?.Value<int>() ?? 0,
                    Category = item["category"]?.ToString() ?? "Uncategorized",
                    CategoryOrder = item["categoryOrder"]?.Value<int>() ?? 0,
                    Title = item["title"]?.ToString() ?? "",
                    File = item["file"]?.ToString() ?? "",
                    Order = item["order"]?.Value<int>() ?? 0
                })
                .OrderBy(h => h.CategoryOrder)
                .ThenBy(h => h.Category)
                .ThenBy(h => h.Order)
                .ToList();

                ICollectionView view = CollectionViewSource.GetDefaultView(_helpPages);
                // Groups come from the Category property; because the list is already sorted, the
                // groups follow CategoryOrder and the items keep their Order inside each group.
                view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));

                DocumentsListBox.ItemsSource = view;

                if (_helpPages.Count > 0)
                {
                    // Setting SelectedIndex raises SelectionChanged, which renders the first page
                    // without a click.
                    DocumentsListBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("DocumentationPage.LoadHelpPagesFromCache", ex);
                LoadingText.Text = Strings.Help_LoadErrorPrefix + Strings.GenericErrorMessage;
                LoadingText.Visibility = Visibility.Visible;
                MessageBoxHelper.ShowDialog(Strings.GenericErrorMessage, Strings.Error,
                    MessageBoxImage.Error, MessageBoxButton.OK);
            }
            finally
            {
                // The finally block runs after the early returns too, so the error text stays
                // visible unless at least one entry is loaded.
                if (_helpPages != null && _helpPages.Count > 0)
                {
                    LoadingText.Visibility = Visibility.Collapsed;
                }
            }
        }


        #endregion

        #region Selection Manager

        private void DocumentationPage_Loaded(object sender, RoutedEventArgs e)
        {
            LoadHelpPagesFromCache();
        }
        private void DocumentsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, for example while the list is being rebound, ends the handler
            // here.
            if (!(DocumentsListBox.SelectedItem is HelpEntry selectedDoc))
            { return; }

            // File is empty when the index entry has no "file" key.
            if (string.IsNullOrEmpty(selectedDoc.File))
            {
                MessageBoxHelper.ShowWarning(
                    string.Format(Strings.Help_EmptyFileFieldTemplate, selectedDoc.Title),
                    Strings.Validation);
                return;
            }

            try
            {
                string filePath = Path.Combine(HelpFolder, selectedDoc.File);

                if (!File.Exists(filePath))
                {
                    MessageBoxHelper.ShowWarning(
                        $"{Strings.Help_MarkdownFileMissingPrefix}\n{filePath}",
                        Strings.Validation);
                    // The viewer is overwritten so it no longer shows the previously selected
                    // page.
                    ContentMarkdownViewer.Markdown = string.Format(Strings.Help_MarkdownFileNotFoundTemplate, filePath);
                    return;
                }

                var fileInfo = new FileInfo(filePath);
                // A zero-byte file gets a "no content" message instead of a blank viewer.
                if (fileInfo.Length == 0)
                {
                    ContentMarkdownViewer.Markdown = string.Format(Strings.Help_MarkdownNoContentTemplate, selectedDoc.Title);
                    return;
                }

                ContentMarkdownViewer.Markdown = File.ReadAllText(filePath, Encoding.UTF8);
            }

            catch (Exception ex)
            {
                AppLogger.LogError("DocumentationPage.DocumentsListBox_SelectionChanged", ex);
                MessageBoxHelper.ShowDialog(Strings.GenericErrorMessage,Strings.Error,
                        MessageBoxImage.Error, MessageBoxButton.OK);
                // The viewer shows the error text in place of the page.
                ContentMarkdownViewer.Markdown = string.Format(Strings.Help_MarkdownErrorTemplate, Strings.GenericErrorMessage);
            }
        }

        #endregion

        #region Go BACK

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home);
        }

        #endregion

        #region Help Entry

        /// <summary>
        /// Properties rather than fields are needed because PropertyGroupDescription and WPF
        /// bindings look members up by property name.
        /// </summary>
        private class HelpEntry
        {
            public int Id { get; set; }
            public string Category { get; set; }
            public int CategoryOrder { get; set; }
            public string Title { get; set; }
            public string File { get; set; }
            public int Order { get; set; }
        }

        #endregion
    }
}
