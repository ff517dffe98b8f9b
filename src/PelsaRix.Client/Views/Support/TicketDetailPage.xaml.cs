/*
 * Builds a TicketDetailViewModel for the given ticket id and drives it from the page's Loaded and
 * Unloaded events. On each load, the page passes the named loading overlay to the view model,
 * rechecks session state, calls OnPageLoaded and then runs LoadCommand. On each unload, it calls
 * OnPageUnloaded and then CancelPageOperations. One click handler lets the user pick a file,
 * checks it with the view model's validator when there is one, and stores the path on the view
 * model. Another scrolls the conversation to the latest admin attachment, or brings the
 * conversation border into view when it cannot.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Helper;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Client.AppHelper;

namespace PelsaRix.Client.Views.Support
{
    public partial class TicketDetailPage : Page
    {
        /// <summary>
        /// Created once in the constructor and used by all the handlers below; the same instance is
        /// the page's DataContext.
        /// </summary>
        private readonly TicketDetailViewModel _viewModel;

        public TicketDetailPage(int ticketId)
        {
            InitializeComponent();

            _viewModel = new TicketDetailViewModel(ticketId);
            DataContext = _viewModel;

            // This handler runs on every Loaded event, so each step, including LoadCommand,
            // repeats whenever the page is shown again.
            Loaded += (s, e) =>
            {
                // Set loading overlay BEFORE LoadCommand so Busy=true is on the overlay when it is added to visual tree
                if (FindName("LoadingOverlayControl") is PelsaRix.Client.Controls.LoadingOverlay overlay)
                {
                    _viewModel.SetLoadingOverlay(overlay);
                }
                // Re-check session state when page becomes visible (after restore from hide/show cache)
                _viewModel.RefreshSessionExpiredState();
                _viewModel.OnPageLoaded();
                _viewModel.LoadCommand.Execute(null);
            };

            Unloaded += (s, e) =>
            {
                // Both calls run on every Unloaded event and pair with the calls made on Loaded:
                // OnPageUnloaded runs first, then CancelPageOperations.
                _viewModel.OnPageUnloaded();
                _viewModel.CancelPageOperations();
            };
        }

        /// <summary>
        /// The chosen path reaches the view model only if the dialog is confirmed and, when a
        /// validator is provided, the file passes it.
        /// </summary>
        private void AttachFile_Click(object sender, RoutedEventArgs e)
        {
            // Re-check session state before allowing file attachment
            _viewModel.RefreshSessionExpiredState();
            if (_viewModel.IsSessionExpired)
            {
                return; // Session is expired, the SessionExpiredOverlay will be shown
            }

            try
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = Strings.SelectFileToAttach,
                    Filter = "All Files (*.*)|*.*|ZIP Archives (*.zip)|*.zip|Binary Files (*.bin)|*.bin"
                };

                // ShowDialog returns a nullable bool, so comparing it to true treats both cancel
                // (false) and null as no selection.
                if (openFileDialog.ShowDialog() == true)
                {
                    // Perform basic file validation
                    var fileValidation = _viewModel.GetFileValidation();
                    // A null validator means no check is made, and any chosen file is accepted.
                    if (fileValidation != null)
                    {
                        var validationResult = fileValidation.ValidateFile(openFileDialog.FileName);
                        if (!validationResult.IsValid)
                        {
                            MessageBoxHelper.ShowWarning(
                                Strings.FileValidationFailed + ":\n\n" + validationResult.ErrorMessage + "\n\n" + Strings.PleaseSelectDifferentFile,
                                Strings.InvalidFile);
                            // Returning here leaves AttachedFilePath unchanged, so a rejected file
                            // does not replace an earlier choice.
                            return;
                        }
                    }

                    _viewModel.AttachedFilePath = openFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening the dialog or validating the file is logged with the
                // exception, and the user only sees a generic error message.
                AppLogger.LogError("TicketDetail.AttachFile", ex);
                MessageBoxHelper.ShowDialog(
                    Strings.Error_SelectFilePrefix + Strings.GenericErrorMessage,
                    Strings.Error,
                    MessageBoxImage.Error,
                    MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Scrolls so the message holding the latest admin attachment sits near the top; if that
        /// item or its container is not found, it brings the conversation border into view instead.
        /// </summary>
        private void ViewReplyInConversation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var adminMessage = _viewModel?.LatestAdminAttachment;
                if (adminMessage != null && MessagesItemsControl != null)
                {
                    // ContainerFromItem returns null when the item has no generated container, for
                    // example when it is virtualized or not yet rendered, and that sends control
                    // to the fallback.
                    var container = MessagesItemsControl.ItemContainerGenerator.ContainerFromItem(adminMessage) as FrameworkElement;
                    if (container != null)
                    {
                        if (MainScrollViewer != null)
                        {
                            // Scroll item to top with a bit of padding
                            var point = container.TransformToAncestor(MainScrollViewer).Transform(new Point(0, 0));
                            // The container's position relative to the scroll viewer is added to
                            // the current offset; for example, VerticalOffset 400 and point.Y 250
                            // give 400 + 250 - 30 = 620, which leaves the item 30 units below the
                            // top.
                            var topOffset = MainScrollViewer.VerticalOffset + point.Y - 30;
                            // For an item already near the top, offset 0 and point.Y 10 give -20,
                            // which is clamped to 0.
                            if (topOffset < 0)
                                topOffset = 0;
                            MainScrollViewer.ScrollToVerticalOffset(topOffset);
                        }
                        else
                        {
                            container.BringIntoView();
                        }
                        // Skips the conversation fallback once the item has been scrolled to.
                        return;
                    }
                }

                // Fallback to conversation container
                ConversationHistoryBorder?.BringIntoView();
            }
            catch (Exception ex)
            {
                // Errors, such as TransformToAncestor throwing when the container is not a
                // descendant of the scroll viewer, are logged, and the same fallback is used.
                AppLogger.LogError("TicketDetail.ViewReplyInConversation", ex);
                // Fallback
                ConversationHistoryBorder?.BringIntoView();
            }
        }
    }
}
