/*
 * Shows or hides an update banner on the main window and fills in its version text, using the
 * session's version gate result. The constructor creates the download command and fills the banner
 * once from the current state. It then refills the banner on every session state change, queued
 * onto the UI thread through the application dispatcher. The download command opens the stored
 * update page URL through the operating system shell, and any failure is logged rather than
 * thrown.
 */
using PelsaRix.Client.Helper;
using PelsaRix.Client.Shared.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace PelsaRix.Client.ViewModels.Shell
{
    /// <summary>
    /// ViewModel for the MainWindow, handling global UI events and update banner visibility.
    /// </summary>
    public class MainWindowViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        // -----------------------------
        // Properties
        // -----------------------------
        private bool _isUpdateBannerVisible;
        /// <summary>
        /// Raises PropertyChanged only on a real change, so refilling the banner with an unchanged
        /// gate result causes no rebinding.
        /// </summary>
        public bool IsUpdateBannerVisible
        {
            get => _isUpdateBannerVisible;
            set
            {
                if (_isUpdateBannerVisible != value)
                {
                    _isUpdateBannerVisible = value;
                    OnPropertyChanged(nameof(IsUpdateBannerVisible));
                }
            }
        }

        private string _latestVersionText;
        public string LatestVersionText
        {
            get => _latestVersionText;
            set
            {
                if (_latestVersionText != value)
                {
                    _latestVersionText = value;
                    OnPropertyChanged(nameof(LatestVersionText));
                }
            }
        }

        /// <summary>
        /// Assigned only when an update is available and not cleared when the banner is hidden
        /// again, so it keeps the last URL that was shown.
        /// </summary>
        private string _updatePageUrl;

        // -----------------------------
        // Commands
        // -----------------------------
        public ICommand DownloadUpdateCommand { get; }

        // -----------------------------
        // Actions bound from the View
        // -----------------------------
        public Action ShowProgressAction { get; set; }
        public Action HideProgressAction { get; set; }
        public Action<int> UpdateProgressAction { get; set; }

        // -----------------------------
        // Constructor
        // -----------------------------
        public MainWindowViewModel()
        {
            DownloadUpdateCommand = new RelayCommand(DownloadUpdate);
            // Fills the banner from the state that already exists; otherwise it would stay hidden
            // until the first StateChanged event.
            InitializeUpdateBanner();

            // Subscribe to state change so banner updates if session state changes
            PelsaRix.Client.State.SessionState.StateChanged += SessionState_StateChanged;
        }

        /// <summary>
        /// BeginInvoke queues the refill on the UI dispatcher without blocking the thread that
        /// raised the event, so the bound properties change on the thread that owns the window.
        /// </summary>
        private void SessionState_StateChanged()
        {
            // Dispatch to UI thread if needed, as binding updates occur based on state
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(InitializeUpdateBanner));
        }

        private void InitializeUpdateBanner()
        {
            var gateResult = PelsaRix.Client.State.SessionState.VersionGateResult;
            // A null gate result counts as no update and hides the banner; LatestVersionText keeps
            // its previous value in that case.
            if (gateResult != null && gateResult.IsUpdateAvailable)
            {
                IsUpdateBannerVisible = true;
                LatestVersionText = gateResult.LatestAppVersion;
                _updatePageUrl = gateResult.UpdatePageUrl;
            }
            else
            {
                IsUpdateBannerVisible = false;
            }
        }

        // -----------------------------
        // Command methods
        // -----------------------------
        private void DownloadUpdate()
        {
            // A null, empty or whitespace-only URL makes the command do nothing.
            if (!string.IsNullOrWhiteSpace(_updatePageUrl))
            {
                try
                {
                    // With UseShellExecute set, the shell opens the URL with its registered
                    // handler, usually the default browser, instead of trying to run it as a
                    // program; exceptions are logged and swallowed.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = _updatePageUrl,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("DownloadUpdate", ex);
                }
            }
        }

        // -----------------------------
        // Property changed helper
        // -----------------------------
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers this is a no-op.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
