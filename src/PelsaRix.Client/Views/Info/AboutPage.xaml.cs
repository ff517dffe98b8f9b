/*
 * Builds the About page and turns the localized contact block into text mixed with clickable
 * links. Each pass finds the earliest known key: text before it becomes a plain run, the key
 * becomes a hyperlink, and scanning resumes after it until no key remains.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PelsaRix.Client.Helper;
using PelsaRix.Client.ViewModels.Info;
using PelsaRix.Client.Services;

namespace PelsaRix.Client.Views.Info
{
    public partial class AboutPage : UserControl
    {
        public AboutPage()
        {
            InitializeComponent();
            Infos.Text = PelsaRix.Client.Resources.Strings.Strings.About_Description;
            string blockText = PelsaRix.Client.Resources.Strings.Strings.About_ContactBlock;
            Infos2.Inlines.Clear();

            // Each key is both the exact text to find in the block and the lookup for its click
            // action. The first copies to the clipboard and shows a toast; the rest open through
            // the shell.
            var targets = new Dictionary<string, System.Action>
            {
                { "+33 1 00 00 00 00", () => { System.Windows.Clipboard.SetText("+33 1 00 00 00 00");
                        ShowCopyToast(); } },
                { "contact@vendor.example", () => { System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo("mailto:contact@vendor.example") { UseShellExecute = true}); } },
                { "vendor.example", () => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example") { UseShellExecute = true }); } },
                { "fb.com/vendorpage", () => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://fb.com/vendorpage") { UseShellExecute = true }); } }
            };

            while (!string.IsNullOrEmpty(blockText))
            {
                int firstIndex = -1;
                string firstKey = null;

                // Only a strictly smaller index replaces the current pick. A key that starts
                // earlier wins even if another key sits inside it, and on a tie the key enumerated
                // first is kept.
                foreach (var key in targets.Keys)
                {
                    int idx = blockText.IndexOf(key);
                    if (idx != -1)
                    {
                        if (firstIndex == -1 || idx < firstIndex)
                        {
                            firstIndex = idx;
                            firstKey = key;
                        }
                    }
                }

                // When no key is left, the remainder is added as plain text. An empty remainder
                // ends the loop through the while condition instead.
                if (firstIndex == -1)
                {
                    Infos2.Inlines.Add(new Run(blockText));
                    break;
                }

                if (firstIndex > 0)
                {
                    Infos2.Inlines.Add(new Run(blockText.Substring(0, firstIndex)));
                }

                var link = new Hyperlink(new Run(firstKey))
                {
                    Foreground = (System.Windows.Media.Brush)FindResource("PrimaryBrush"),
                    TextDecorations = null
                };

                string captureTarget = firstKey;
                // The action is looked up by key when clicked. For a block "Call K now" with key K
                // at index 5, this pass adds "Call " and a link for K, and the next pass adds "
                // now" as plain text.
                link.Click += (s, e) => targets[captureTarget]();

                Infos2.Inlines.Add(link);

                blockText = blockText.Substring(firstIndex + firstKey.Length);
            }
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home, null);
        }

        private async void ShowCopyToast()
        {
            // Each call hides the toast after its own 2000 ms delay, so an earlier call can hide
            // it before a later call's delay ends.
            CopyToast.Opacity = 1;
            await System.Threading.Tasks.Task.Delay(2000);
            CopyToast.Opacity = 0;
        }
    }
}
