using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Shared.Models;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace PelsaRix.Client.Views.SystemPages
{
    /// <summary>
    /// Page displayed when an application update is required.
    /// </summary>
    public partial class UpdateRequiredPage : UserControl
    {
        private readonly AuthResponse authResponse;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateRequiredPage"/> class.
        /// </summary>
        /// <param name="authResponse">Authentication response containing update details.</param>
        public UpdateRequiredPage(AuthResponse authResponse)
        {
            // A null response becomes an empty one, so the texts and the click handler never
            // dereference null.
            this.authResponse = authResponse ?? new AuthResponse();
            InitializeComponent();

            MessageTextBlock.Text = this.authResponse.Message;
            LatestVersionTextBlock.Text = this.authResponse.LatestVersion;
        }

        /// <summary>
        /// Handles the <see cref="Button.Click"/> event for opening the update download link.
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="e">The event data.</param>
        private void DownloadUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a link the click does nothing.
            if (string.IsNullOrWhiteSpace(authResponse?.UpdateUrl))
                return;

            // Only absolute http or https links are opened. Anything else gets the same warning as
            // a failed launch.
            if (!Uri.TryCreate(authResponse.UpdateUrl.Trim(), UriKind.Absolute, out Uri updateUri) ||
                (updateUri.Scheme != Uri.UriSchemeHttp && updateUri.Scheme != Uri.UriSchemeHttps))
            {
                MessageBoxHelper.ShowWarning(Strings.UpdateLinkOpenFailedMessage, Strings.AppTitle);
                return;
            }

            try
            {
                // Shell execute hands the URL to the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = updateUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                MessageBoxHelper.ShowWarning(Strings.UpdateLinkOpenFailedMessage, Strings.AppTitle);
            }
        }
    }
}
