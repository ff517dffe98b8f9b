/*
 * Provides two file drop zones on one page, one for a "new EEPROM" file and one for a "new flash"
 * file, and writes each accepted path to its own view-model property. Each zone's DragOver,
 * DragLeave and Drop events forward to shared handlers, passing the zone's Border, a setter lambda
 * for the target property and a log tag. The page lifecycle matches the constructor: the overlay
 * and session refresh happen on Loaded, and cancellation happens on Unloaded. A drop is accepted
 * only if the session is live, the first dropped file exists and the view model's validator passes
 * it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using PelsaRix.Client.Helper;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.ViewModels.ServiceRequests.Core;
using PelsaRix.Client.Controls;
using PelsaRix.Client.Resources.Strings;

namespace PelsaRix.Client.Views.ServiceRequests.Core
{
    public partial class EcuImmoOff : UserControl
    {
        /// <summary>
        /// The shared session state, the validator and both target path properties all come from
        /// this view model.
        /// </summary>
        private readonly EcuServiceRequestViewModel _viewModel;
        /// <summary>
        /// A single static brush is created once for the type and reused by every drop zone, so no
        /// colour string is parsed on each DragOver.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush HighlightBrush = new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#007ACC"));

        public EcuImmoOff(string PageId)
        {
            InitializeComponent();
            _viewModel = new EcuServiceRequestViewModel(PageId);
            DataContext = _viewModel;

            // Find LoadingOverlay control once the page is loaded
            this.Loaded += (s, e) =>
            {
                var loadingOverlay = this.FindName("LoadingOverlayControl") as LoadingOverlay;
                if (loadingOverlay != null)
                {
                    _viewModel.SetLoadingOverlay(loadingOverlay);
                }
                _viewModel.RefreshSessionExpiredState();
            };

            // Cancel loading when page is unloaded (user navigates away)
            this.Unloaded += (s, e) =>
            {
                _viewModel.CancelPageOperations();
            };
        }

        /// <summary>
        /// Taking the border as a parameter lets one method highlight whichever zone raised the
        /// event.
        /// </summary>
        private void DragOver_Handler(Border border, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                border.BorderBrush = HighlightBrush;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void DragLeave_Handler(Border border, DragEventArgs e)
        {
            // Only the zone that raised the event is reset; the other zone's border is left as it
            // was.
            border.BorderBrush = Brushes.Transparent;
            e.Handled = true;
        }

        /// <summary>
        /// setPath decides which property receives the path, and logTag identifies the zone in the
        /// error log; for example, the EEPROM zone passes a lambda that sets NewEepTxt and the tag
        /// "NewEepDrop".
        /// </summary>
        private void Drop_Handler(Border border, DragEventArgs e, Action<string> setPath, string logTag)
        {
            border.BorderBrush = Brushes.Transparent;
            // The state is refreshed before it is read, and an expired session drops the file
            // silently after the highlight has been cleared.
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

                // A missing or empty list returns silently. Only files[0] is used when several
                // files are dropped.
                var files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (files == null || files.Length == 0)
                {
                    return;
                }

                // Take only the first file
                string droppedFile = files[0];

                // Additional validation: Check if file exists
                if (string.IsNullOrEmpty(droppedFile) || !File.Exists(droppedFile))
                {
                    MessageBoxHelper.ShowWarning(
                        PelsaRix.Client.Resources.Strings.Strings.DroppedFileDoesNotExistMessage,
                        PelsaRix.Client.Resources.Strings.Strings.Validation);
                    return;
                }

                // Validate file before accepting it
                var fileValidation = _viewModel.GetFileValidation();
                // The result's IsValid decides acceptance; on failure the warning is shown and
                // setPath is never called, so the zone's earlier path remains.
                var validationResult = fileValidation.ValidateFile(droppedFile);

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

                // File is valid, set it
                setPath(droppedFile);
            }
            catch (Exception ex)
            {
                // Exceptions are logged under the zone's tag but shown to the user with the same
                // generic drop-error message.
                AppLogger.LogError(logTag, ex);
                MessageBoxHelper.ShowDialog(
                    Strings.ErrorProcessingDroppedFilePrefix + Strings.GenericErrorMessage,
                    Strings.Error,
                    MessageBoxImage.Error,
                    MessageBoxButton.OK);
            }
        }

        // NEW EEPROM Drag and Drop Event Handlers
        private void NewEepDrop_DragOver(object sender, DragEventArgs e) => DragOver_Handler(NewEepDropBorder, e);
        private void NewEepDrop_DragLeave(object sender, DragEventArgs e) => DragLeave_Handler(NewEepDropBorder, e);
        /// <summary>
        /// The EEPROM zone's accepted path goes to NewEepTxt.
        /// </summary>
        private void NewEepDrop_Drop(object sender, DragEventArgs e) =>
            Drop_Handler(NewEepDropBorder, e, path => _viewModel.NewEepTxt = path, "NewEepDrop");

        // NEW FLASH Drag and Drop Event Handlers
        private void NewFlsDrop_DragOver(object sender, DragEventArgs e) => DragOver_Handler(NewFlsDropBorder, e);
        private void NewFlsDrop_DragLeave(object sender, DragEventArgs e) => DragLeave_Handler(NewFlsDropBorder, e);
        /// <summary>
        /// The flash zone's accepted path goes to NewFlashTxt, and its own border is highlighted
        /// and reset.
        /// </summary>
        private void NewFlsDrop_Drop(object sender, DragEventArgs e) =>
            Drop_Handler(NewFlsDropBorder, e, path => _viewModel.NewFlashTxt = path, "NewFlsDrop");
    }
}
