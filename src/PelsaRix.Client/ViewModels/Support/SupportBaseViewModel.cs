using System;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PelsaRix.Client.Controls;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Services;
using PelsaRix.Shared.DTO;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.UserServices;
using PelsaRix.Shared.Constants;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelsaRix.Client.ViewModels.Support
{
    /// <summary>
    /// Base ViewModel for all support-related operations.
    /// Provides shared infrastructure: session expiry, loading overlay, file validation.
    /// </summary>
    public abstract class SupportBaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Falls back to a fresh instance when the locator has none registered.
        /// </summary>
        private readonly FileValidationService _fileValidation =
            PelsaRix.Client.Infrastructure.ServiceLocator.Get<FileValidationService>() ?? new FileValidationService();

        private bool _isBusyField;
        private bool _isSendEnabled = true;
        /// <summary>
        /// Starts from the global session state at construction time.
        /// </summary>
        private bool _isSessionExpired = SessionExpiredHandler.IsSessionExpired;
        private LoadingOverlay _loadingOverlay;
        private CancellationTokenSource _pageCts = new CancellationTokenSource();
        /// <summary>
        /// One guarded operation (such as a download) at a time per page.
        /// </summary>
        protected readonly SemaphoreSlim _operationLock = new SemaphoreSlim(1, 1);

        protected bool _isBusy
        {
            get => _isBusyField;
            set
            {
                _isBusyField = value;
                // Makes WPF re-query every command's CanExecute so that buttons follow the busy
                // state.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsSendEnabled
        {
            get => _isSendEnabled;
            set { _isSendEnabled = value; OnPropertyChanged(nameof(IsSendEnabled)); }
        }

        public bool IsSessionExpired
        {
            get => _isSessionExpired;
            protected set
            {
                // Events and the requery fire only on an actual change.
                if (_isSessionExpired == value) return;
                _isSessionExpired = value;
                OnPropertyChanged(nameof(IsSessionExpired));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void SetLoadingOverlay(LoadingOverlay overlay) => _loadingOverlay = overlay;
        protected LoadingOverlay LoadingOverlay => _loadingOverlay;
        public FileValidationService GetFileValidation() => _fileValidation;

        /// <summary>
        /// Returns a CancellationToken that is cancelled when the user navigates away from the page.
        /// Use this for async operations that should be aborted on page exit.
        /// Replaced with a new token on every call to CancelPageOperations().
        /// </summary>
        protected CancellationToken PageToken => _pageCts.Token;

        /// <summary>
        /// Cancels all in-flight async operations and resets the page cancellation token.
        /// Call this when the user navigates away from a support page.
        /// </summary>
        public void CancelPageOperations()
        {
            // Cancel before Dispose so that operations holding the old token observe cancellation.
            // Tokens handed out earlier stay cancelled, so work started later must read PageToken
            // again.
            _pageCts.Cancel();
            _pageCts.Dispose();
            _pageCts = new CancellationTokenSource();
        }

        public void RefreshSessionExpiredState()
        {
            // Only moves from active to expired. Nothing here clears an expired state.
            if (!IsSessionExpired && SessionExpiredHandler.IsSessionExpired)
                IsSessionExpired = true;
        }

        protected bool EnsureSessionActive()
        {
            RefreshSessionExpiredState();
            return !IsSessionExpired;
        }

        protected void MarkSessionExpired()
        {
            IsSessionExpired = true;
        }

        protected bool TryMarkSessionExpired(Exception ex)
        {
            if (!SupportErrorHelper.IsUnauthorizedError(ex))
                return false;

            MarkSessionExpired();
            return true;
        }

        protected bool TryMarkSessionExpired(HttpResponseMessage response)
        {
            if (!SupportErrorHelper.IsUnauthorizedResponse(response))
                return false;

            MarkSessionExpired();
            return true;
        }

        protected ICommand CreateSessionGuardedCommand(Action execute, Func<bool> canExecute = null)
        {
            return new RelayCommand(() =>
            {
                // Checked again at execute time because the session may have expired since
                // CanExecute last ran.
                if (!EnsureSessionActive())
                    return;

                execute?.Invoke();
            }, () =>
            {
                // Polls the global handler so that an expiry detected elsewhere disables this
                // command on the next requery.
                RefreshSessionExpiredState();
                return !IsSessionExpired && (canExecute?.Invoke() ?? true);
            });
        }

        /// <summary>
        /// Returns an empty string for a missing token, a malformed token or a missing claim, never
        /// an exception.
        /// </summary>
        protected static string GetCurrentUserId()
        {
            try
            {
                var token = TokenStore.GetAccessToken();
                if (string.IsNullOrEmpty(token))
                    return string.Empty;

                // A JWT has the form header.payload.signature, so the claims are in the second
                // segment.
                var parts = token.Split('.');
                if (parts.Length < 2)
                    return string.Empty;

                var payload = parts[1];
                // Converts the base64url alphabet to standard base64.
                payload = payload.Replace('-', '+').Replace('_', '/');
                // Restores the stripped padding: a length of 22 (mod 4 = 2) gets "==" to make 24,
                // and mod 3 gets "=". A length with mod 4 = 1 is not valid base64, so
                // FromBase64String throws and the catch returns empty.
                switch (payload.Length % 4)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }

                var bytes = Convert.FromBase64String(payload);
                var json = System.Text.Encoding.UTF8.GetString(bytes);
                var claims = Newtonsoft.Json.Linq.JObject.Parse(json);
                return claims["userId"]?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Uploads with progress for the service-request pages (one refresh on 401).
        /// </summary>
        protected ProgressHttpClient ApiClient { get; } = new ProgressHttpClient(new HttpClient { Timeout = TimeSpan.FromSeconds(120) });

        /// <summary>
        /// A path counts as a file once one is chosen; whether it still exists is checked by the
        /// file validation before sending.
        /// </summary>
        protected static bool HasFile(string path) => !string.IsNullOrWhiteSpace(path);

        /// <summary>
        /// Raises or clears the busy flag; while busy the loading overlay shows the progress bar
        /// with the message, without a cancel button.
        /// </summary>
        protected void SetBusy(bool busy, string message = null)
        {
            _isBusy = busy;
            if (busy)
                LoadingOverlay?.ShowUploadProgress(message ?? string.Empty, allowCancel: false);
            else
                LoadingOverlay?.Hide();
        }

        /// <summary>
        /// The session's access token, the only token the program has. Empty when there is none,
        /// never an exception.
        /// </summary>
        protected Task<string> GetAccessTokenSafeAsync()
        {
            try
            {
                return Task.FromResult(TokenStore.GetAccessToken() ?? string.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("SupportBaseViewModel.GetAccessTokenSafeAsync", ex);
                return Task.FromResult(string.Empty);
            }
        }

        /// <summary>
        /// True for a 401 that the refresh could not cure: the session is marked expired and the
        /// session-expired dialog shown, unless the refused refresh has shown it already. The
        /// caller then leaves for sign-in.
        /// </summary>
        protected Task<bool> HandleSessionExpiredAsync(HttpResponseMessage response)
        {
            if (!TryMarkSessionExpired(response))
                return Task.FromResult(false);

            if (SessionExpiredHandler.ShowIfNeeded())
                PelsaRix.Client.AppHelper.MessageBoxHelper.ShowSessionExpired();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Logs the failure and shows the message with its reason in plain words. A cancellation
        /// by leaving the page shows nothing.
        /// </summary>
        protected void ShowUiError(string message, Exception ex)
        {
            AppLogger.LogError(GetType().Name, ex);
            var reason = SupportErrorHelper.GetUserFriendlyMessage(ex, PageToken);
            if (reason == null)
                return;

            PelsaRix.Client.AppHelper.MessageBoxHelper.ErrorShow(message + "\n" + reason);
        }
    }
}
