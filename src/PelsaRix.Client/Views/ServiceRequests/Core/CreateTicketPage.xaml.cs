/*
 * Lets the user choose one file for the page, either through an open-file dialog or by dropping it
 * on a drop zone, and stores the accepted path in the view model's FilePath. The constructor
 * builds the view model from the page id and makes it the binding source. Loaded hands the overlay
 * control to the view model and refreshes the session state, and Unloaded cancels the view model's
 * running operations. Both selection paths first return silently if the session has expired, then
 * require an existing file, then run the view model's validator when there is one. Errors are
 * logged and shown in a generic error dialog.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using PelsaRix.Client.Helper;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.ViewModels.ServiceRequests.Core;
using PelsaRix.Client.Controls;

namespace PelsaRix.Client.Views.ServiceRequests.Core
{
    /// <summary>
    /// Interaction logic for the create ticket page.
    /// </summary>
    public partial class CreateTicketPage : UserControl
    {
        /// <summary>
        /// The view model holds all session, validation and file-path state; the handlers here only
        /// read from it and write to it.
        /// </summary>
        private readonly CreateTicketViewModel _viewModel;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="CreateTicketPage"/> class.
        /// </summary>
        /// <param name="pageId">The page identifier.</param>
        public CreateTicketPage(string pageId)
        {
            InitializeComponent();
            // The page id is passed through unchanged, and assigning DataContext makes this view
            // model the source for the XAML bindings.
            _viewModel = new CreateTicketViewModel(pageId);
            DataContext = _viewModel;
 
            // Find LoadingOverlay control once the page is loaded
            this.Loaded += (s, e) =>
            {
                // If no element has that name, or it is not a LoadingOverlay, the as-cast yields
                // null and the view model is given no overlay.
                var loadingOverlay = this.FindName("LoadingOverlayControl") as LoadingOverlay;
                if (loadingOverlay != null)
                {
                    _viewModel.SetLoadingOverlay(loadingOverlay);
                }
                // Refreshing on every load means IsSessionExpired is current before the user can
                // click or drop anything.
                _viewModel.RefreshSessionExpiredState();
            };

            // Cancel loading when page is unloaded (user navigates away)
            this.Unloaded += (s, e) =>
            {
                // Unloaded fires when the page leaves the visual tree, so view-model work started
                // for this page is cancelled when the user navigates away.
                _viewModel.CancelPageOperations();
            };
        }

        private void FileOpenBtn_Click(object sender, RoutedEventArgs e)
        {
            // The state is refreshed before it is read, so an expiry that happened after the page
            // loaded is caught; an expired session ends the handler with no message.
            _viewModel.RefreshSessionExpiredState();
            if (_viewModel.IsSessionExpired)
            {
                return;
            }

            try
            {
                // The filter has two entries, and "All Files" is listed first, so it is the
                // default selection and .bin files are only a narrowing option.
                OpenFileDialog ofd = new OpenFileDialog
                {
                    Filter = "All Files (*.*)|*.*|Bin Files (*.bin)|*.bin"
                };

                // ShowDialog returns bool?, so comparing with true treats both Cancel (false) and
                // null as no selection.
                if (ofd.ShowDialog() == true)
                {
                    // An empty path, or a file that has been removed since it was picked, is
                    // rejected before the validator sees it.
                    string? selectedPath = ofd.FileName;
                    
                    // Additional validation: Check if file exists
                    if (string.IsNullOrEmpty(selectedPath) || !File.Exists(selectedPath))
                    {
                        MessageBoxHelper.ShowWarning(
                            PelsaRix.Client.Resources.Strings.Strings.SelectedFileDoesNotExistMessage,
                            PelsaRix.Client.Resources.Strings.Strings.Validation);
                        return;
                    }
                    
                    // Validate file before accepting it
                    var fileValidation = _viewModel.GetFileValidation();
                    // When GetFileValidation returns null, no content check runs and any existing
                    // file is accepted.
                    if (fileValidation != null)
                    {
                        var validationResult = fileValidation.ValidateFile(selectedPath);
                        
                        // The warning reads: the failure heading, a colon, a blank line, the
                        // validator's message, a blank line, then the hint to pick another file.
                        // Returning here leaves any earlier FilePath unchanged.
                        if (!validationResult.IsValid)
                        {
                            // File validation failed - show error message
                            MessageBoxHelper.ShowWarning(
                                PelsaRix.Client.Resources.Strings.Strings.FileValidationFailed + ":\n\n" + 
                                validationResult.ErrorMessage + "\n\n" + 
                                PelsaRix.Client.Resources.Strings.Strings.PleaseSelectDifferentFile,
                                PelsaRix.Client.Resources.Strings.Strings.InvalidFile);
                            return;
                        }
                    }
                    
                    // File is valid, set it
                    _viewModel.FilePath = selectedPath;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dialog, the existence check or the validator all end up
                // here. They are logged under the handler's name and reported only with the
                // generic message.
                AppLogger.LogError("FileOpenBtn_Click", ex);
                MessageBoxHelper.ShowDialog(
                    PelsaRix.Client.Resources.Strings.Strings.Error_SelectFilePrefix + PelsaRix.Client.Resources.Strings.Strings.GenericErrorMessage,
                    PelsaRix.Client.Resources.Strings.Strings.Error,
                    MessageBoxImage.Error,
                    MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Handles drag over event for file drop zone.
        /// </summary>
        private void FileDrop_DragOver(object sender, DragEventArgs e)
        {
            // Only file-list data gets the Copy effect and the highlight; any other data gets
            // None, so the cursor shows that dropping is not allowed.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                // Highlight border when dragging
                FileDropBorder.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString("#007ACC")!;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marking the event handled stops the default drag handling from overriding the effect
            // set above.
            e.Handled = true;
        }

        /// <summary>
        /// Handles drag leave event for file drop zone.
        /// </summary>
        private void FileDrop_DragLeave(object sender, DragEventArgs e)
        {
            // Reset border when drag leaves
            FileDropBorder.BorderBrush = Brushes.Transparent;
            // Clearing the highlight on leave, and again at the start of Drop, means the border
            // does not stay lit after a drag is cancelled or completed.
            e.Handled = true;
        }

        /// <summary>
        /// Handles file drop event for drag and drop file selection.
        /// </summary>
        private void FileDrop_Drop(object sender, DragEventArgs e)
        {
            // Reset border highlight
            FileDropBorder.BorderBrush = Brushes.Transparent;
            // The highlight is cleared before the session check, so a drop that is ignored because
            // the session expired still removes it.
            _viewModel.RefreshSessionExpiredState();
            if (_viewModel.IsSessionExpired)
            {
                return;
            }

            try
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    return;
                }

                var files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                // A missing or empty file list is ignored silently. If several files are dropped,
                // only the first is used; for example, of three dropped files only files[0] is
                // checked and stored.
                if (files == null || files.Length == 0)
                {
                    return;
                }

                // Take only the first file
                string droppedFile = files[0];

                // Additional validation: Check if file exists
                if (string.IsNullOrEmpty(droppedFile) || !File.Exists(droppedFile))
                {
                    // The message differs from the one in the dialog path so that the user can
                    // tell a bad drop from a bad dialog selection.
                    MessageBoxHelper.ShowWarning(
                        PelsaRix.Client.Resources.Strings.Strings.DroppedFileDoesNotExistMessage,
                        PelsaRix.Client.Resources.Strings.Strings.Validation);
                    return;
                }

                // Validate file before accepting it
                var fileValidation = _viewModel.GetFileValidation();
                // The same rule applies as in the dialog path: with no validator, any existing
                // file passes.
                if (fileValidation != null)
                {
                    var validationResult = fileValidation.ValidateFile(droppedFile);

                    if (!validationResult.IsValid)
                    {
                        // File validation failed - show error message
                        MessageBoxHelper.ShowWarning(
                            PelsaRix.Client.Resources.Strings.Strings.FileValidationFailed + ":\n\n" + 
                            validationResult.ErrorMessage + "\n\n" + 
                            PelsaRix.Client.Resources.Strings.Strings.PleaseSelectDifferentFile,
                            PelsaRix.Client.Resources.Strings.Strings.InvalidFile);
                        // A rejected drop keeps the previously accepted FilePath.
                        return;
                    }
                }

                // File is valid, set it
                _viewModel.FilePath = droppedFile;
            }
            catch (Exception ex)
            {
                // The log tag names this handler so that drop failures can be told apart from
                // dialog failures in the log.
                AppLogger.LogError("FileDrop_Drop", ex);
                MessageBoxHelper.ShowDialog(
                    PelsaRix.Client.Resources.Strings.Strings.ErrorProcessingDroppedFilePrefix + PelsaRix.Client.Resources.Strings.Strings.GenericErrorMessage,
                    PelsaRix.Client.Resources.Strings.Strings.Error,
                    MessageBoxImage.Error,
                    MessageBoxButton.OK);
            }
        }


    }
}
