/*
 * Help browser page that lists the .html files from the Data/Tutorial folder under the
 * application's base directory. They appear in a combo box, sorted case-insensitively and labelled
 * with friendly titles. Selecting an entry reads the file and hands its text to the content
 * browser, converting Markdown to styled HTML first when the path ends in .md. Read errors are
 * logged and replaced by a localized error page.
 */
using Markdig;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelsaRix.Client.Helper;
using PelsaRix.Client.ViewModels.Info;
using PelsaRix.Client.Services;

namespace PelsaRix.Client.Views.Info
{
    public partial class HelpPage : UserControl
    {
        /// <summary>
        /// Built once and shared by every instance of the page.
        /// </summary>
        private static readonly MarkdownPipeline _pipeline =
        new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .Build();
        private string htmlDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tutorial");

        public HelpPage()
        {
            InitializeComponent();
            LoadHtmlFileList();
        }

        private void LoadHtmlFileList()
        {
            // A missing folder leaves the combo box empty, so nothing is loaded.
            if (!Directory.Exists(htmlDirectory))
                return;

            string[] htmlFiles = Directory.GetFiles(htmlDirectory, "*.html");
            Array.Sort(htmlFiles, StringComparer.InvariantCultureIgnoreCase);

            foreach (string filePath in htmlFiles)
            {
                string baseName = Path.GetFileNameWithoutExtension(filePath);
                string formattedName = GetFriendlyTitle(baseName);

                HtmlFileEntry entry = new HtmlFileEntry
                {
                    DisplayName = formattedName,
                    FilePath = filePath
                };

                HtmlFilesComboBox.Items.Add(entry);
            }

            // Selecting index 0 raises SelectionChanged, which loads the first file right away.
            if (HtmlFilesComboBox.Items.Count > 0)
                HtmlFilesComboBox.SelectedIndex = 0;
        }

        private string GetFriendlyTitle(string fileName)
        {
            // Lowercasing makes the match case-insensitive. Unmatched names keep the lowercase
            // form with separators turned to spaces, so "Quick_Start-Guide" becomes "quick start
            // guide".
            fileName = fileName.ToLower();

            switch (fileName)
            {
                case "tips": return "ECU Tips & Precautions";
                case "checksum": return "Checksum Correction Guide";
                case "help": return "Help";
                case "howtobrickecu": return "How to Brick Your ECU";
                case "unsupportedecus": return "Unsupported ECUs";
                case "beforeyoubegin": return "Before You Begin";
                case "ignitionprocedures": return "Permanent Ignition ON";
                default: return fileName.Replace("_", " ").Replace("-", " ").Trim();
            }
        }

        private void HtmlFilesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The file is checked again on selection because it may have been removed after
            // listing. A missing file triggers no navigation, so the previous content stays shown.
            if (HtmlFilesComboBox.SelectedItem is HtmlFileEntry entry && File.Exists(entry.FilePath))
            {
                try
                {
                    string fileText = File.ReadAllText(entry.FilePath);

                    if (entry.FilePath.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                    {
                        string htmlContent = Markdig.Markdown.ToHtml(fileText, _pipeline);
                        ContentBrowser.NavigateToString(WrapHtml(htmlContent));
                    }
                    else
                    {
                        // Other files are passed through unwrapped and keep their own styling.
                        ContentBrowser.NavigateToString(fileText);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("HelpPage.SelectionChanged", ex);
                    ContentBrowser.NavigateToString(WrapHtml($"<h2>{PelsaRix.Client.Resources.Strings.Strings.Error}</h2><p>{PelsaRix.Client.Resources.Strings.Strings.GenericErrorMessage}</p>"));
                }
            }
        }

        private static string WrapHtml(string body)
        {
            // Braces are doubled because this is an interpolated string. The body is inserted
            // as-is, so it must already be HTML.
            return $@"<html><head><meta charset='UTF-8'/><style>body {{ background:#1a1a1a; color:#ccc; font-family:'Segoe UI',sans-serif; padding:30px; line-height:1.6; }}h1,h2,h3 {{ color:#fff; }} a {{ color:#0096FF; }}code {{ background:#2a2a2a; padding:2px 6px; border-radius:3px; }}pre {{ background:#2a2a2a; padding:12px; border-radius:6px; overflow-x:auto; }}ul,ol {{ padding-left:20px; }} li {{ margin-bottom:4px; }}</style></head><body>{body}</body></html>";
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home, null);
        }
    }
    public class HtmlFileEntry
    {
        public string DisplayName { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Item controls fall back to ToString for display, which is how the combo box shows the
        /// friendly title instead of the type name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
