/*
 * Holds one file row for the UI. The constructor copies the summary's fields, normalizes the
 * extension, and wraps DownloadCoreAsync in a command built by the injected factory. A download
 * first checks IsLocked against the shared SessionState subscription, then asks for a save path
 * with a suggested name and filter, calls the API client, and reports the outcome in message
 * boxes. Exceptions that the injected session predicate claims are only logged.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Models;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Shared.Exceptions;
using PelsaRix.Client.State;
using PelsaRix.Shared.Domain.OriFiles.DTO;
using PelsaRix.Shared.Domain.OriFiles.Enums;
using Microsoft.Win32;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.Domain.Subscriptions;

namespace PelsaRix.Client.ViewModels.OriFiles
{
    /// <summary>
    /// Represents a single ecu file item bound to the UI.
    /// </summary>
    public class OriFileItemViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly IOriFilesApiClient _apiClient;
        /// <summary>
        /// The factory receives the download delegate and returns the bound command, and that
        /// command supplies the DownloadContext to each call.
        /// </summary>
        private readonly Func<Func<DownloadContext, Task>, ICommand> _createDownloadCommand;
        /// <summary>
        /// Returns true when it has handled the exception as an expired session, which suppresses
        /// the generic error dialog.
        /// </summary>
        private readonly Func<Exception, bool> _tryMarkSessionExpired;

        public OriFileItemViewModel(
            OriFileSummary summary,
            IOriFilesApiClient apiClient,
            string? partNumber,
            string? softwareNumber,
            Func<Func<DownloadContext, Task>, ICommand> createDownloadCommand,
            Func<Exception, bool> tryMarkSessionExpired)
        {
            if (summary == null)
                throw new ArgumentNullException(nameof(summary));

            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _createDownloadCommand = createDownloadCommand ?? throw new ArgumentNullException(nameof(createDownloadCommand));
            _tryMarkSessionExpired = tryMarkSessionExpired ?? throw new ArgumentNullException(nameof(tryMarkSessionExpired));

            FileId = summary.Id;
            FileType = summary.FileType;
            UploadDate = summary.UploadDate;
            PartNumber = partNumber;
            SoftwareNumber = softwareNumber;
            AccessLevel = summary.AccessLevel;

            // Normalize extension coming from API (e.g. "bin", "zip")
            // so that we can safely build filters and suggested file names.
            string? ext = summary.FileExtension?.Trim();
            // Null, empty or whitespace-only extensions leave FileExtension null. Example: " BIN "
            // becomes "BIN", then ".BIN", then ".bin".
            if (!string.IsNullOrEmpty(ext))
            {
                // Ensure we always store it WITH a single leading dot: ".bin"
                if (!ext.StartsWith("."))
                    ext = "." + ext;

                FileExtension = ext.ToLowerInvariant();
            }

            // The command is created once here and never replaced, so bindings see a fixed
            // instance.
            DownloadCommand = _createDownloadCommand(DownloadCoreAsync);
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public int FileId { get; }
        public FileType FileType { get; }
        public DateTime UploadDate { get; }
        public string? PartNumber { get; }
        public string? SoftwareNumber { get; }
        public string? FileExtension { get; }
        public AccessLevel AccessLevel { get; }

        /// <summary>
        /// A default DateTime, meaning no date was set, shows as a dash instead of 0001-01-01.
        /// </summary>
        public string UploadDateText =>
            UploadDate != default
                ? UploadDate.ToString("yyyy-MM-dd")
                : "—";

        /// <summary>
        /// Recomputed on every read from the current session, relying on PlanTier ordering. With no
        /// subscription the tier is Free, so only Free files unlock. A Subscription file unlocks at
        /// Pro or above, and a Premium file needs Ultimate. Any other access level stays locked.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                var sub = SessionState.CurrentSubscription;
                var plan = sub?.EffectivePlanTier ?? PlanTier.Free;

                if (AccessLevel == AccessLevel.Free) return false;
                if (AccessLevel == AccessLevel.Subscription && plan >= PlanTier.Pro) return false;
                if (AccessLevel == AccessLevel.Premium && plan >= PlanTier.Ultimate) return false;

                return true;
            }
        }

        public string AccessLevelText
        {
            get
            {
                // Free files get an empty label so no badge text shows. Other levels show their
                // enum name.
                if (AccessLevel == AccessLevel.Free)
                    return string.Empty;

                return AccessLevel.ToString();
            }
        }

        public ICommand DownloadCommand { get; }

        /// <summary>
        /// Steps run in order: lock check, save dialog, download, success message. Cancelling the
        /// dialog returns silently. The server can still reject an unlocked file, which the
        /// SubscriptionRequiredException handler covers.
        /// </summary>
        private async Task DownloadCoreAsync(DownloadContext context)
        {
            try
            {
                // Early UX check: if we already know the user lacks the plan, don't ask where to save.
                if (IsLocked)
                {
                    AppLogger.Log($"OriFiles.Download: Early UX lock triggered for {AccessLevel}");
                    MessageBoxHelper.ShowInfo(string.Format("This file requires a {0} plan.", AccessLevel), "Upgrade Required");
                    return;
                }
                var suggestedFileName = BuildSuggestedFileName();
                var filter = "All files (*.*)|*.*";

                // Use the normalized FileExtension (e.g. ".bin") to
                // build a friendly filter, but keep a generic fallback.
                if (!string.IsNullOrEmpty(FileExtension))
                {
                    // Example: ".bin" gives "BIN files (*.bin)|*.bin|All files (*.*)|*.*", so the
                    // typed filter is listed first and is the default.
                    var ext = FileExtension.TrimStart('.').ToUpperInvariant();
                    filter = $"{ext} files (*{FileExtension})|*{FileExtension}|All files (*.*)|*.*";
                }

                var dialog = new SaveFileDialog
                {
                    Title = Strings.SaveOriFileDialogTitle,
                    FileName = suggestedFileName,
                    Filter = filter
                };

                var result = dialog.ShowDialog();
                // ShowDialog returns a nullable bool, and both false and null count as cancel.
                if (result != true)
                    return;

                // The command's context is passed through unchanged to the API client.
                await _apiClient.DownloadAsync(FileId, dialog.FileName, context);

                MessageBoxHelper.ShowInfo(
                    Strings.DownloadCompleteMessage, Strings.DownloadCompleteTitle);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged only, with no dialog.
                AppLogger.Log("OriFiles.Download: Cancelled by user.");
            }
            catch (SubscriptionRequiredException ex)
            {
                AppLogger.Log($"OriFiles.Download: SubscriptionRequired for {ex.RequiredAccessLevel}");
                // Uses the level reported by the exception rather than this item's AccessLevel.
                MessageBoxHelper.ShowInfo(string.Format("This file requires a {0} plan.", ex.RequiredAccessLevel), "Upgrade Required");
            }
            catch (Exception ex)
            {
                // The session-expiry check runs before generic handling so that case gets no error
                // dialog.
                if (_tryMarkSessionExpired(ex))
                {
                    AppLogger.Log($"OriFiles.Download: 401 Unauthorized detected");
                    return;
                }

                AppLogger.LogError("OriFiles.Download", ex);
                MessageBoxHelper.ErrorShow(SupportErrorHelper.GetUserFriendlyMessage(ex));
            }
        }

        /// <summary>
        /// Example: PartNumber "03G 906/016" with SoftwareNumber null gives "03G 906_016_N_A_",
        /// then the FileType name, then ".bin". The '/' is replaced because the platform reports it
        /// as an invalid file-name character.
        /// </summary>
        private string BuildSuggestedFileName()
        {
            string Sanitize(string? value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return "N_A";

                foreach (var invalidChar in Path.GetInvalidFileNameChars())
                    value = value.Replace(invalidChar, '_');

                // Trimming runs after replacement, so inner spaces remain.
                return value.Trim();
            }

            var part = Sanitize(PartNumber);
            var soft = Sanitize(SoftwareNumber);
            var type = FileType.ToString();

            return $"{part}_{soft}_{type}{FileExtension}";
        }
    }
}
