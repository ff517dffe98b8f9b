/*
 * A WPF overlay that covers its host while work runs, showing either a spinner or a percentage
 * progress bar, a main status line, an optional secondary line and a cancel button. Callers drive
 * it through the Show, Update and Hide methods, which run on the dispatcher and set the dependency
 * properties. Each property's change callback then copies its value into the named XAML elements.
 * Cancellation can go through a command set by Show or through a CancellationTokenSource created
 * by ShowUploadProgress; a click on the cancel button handles both and raises CancelRequested.
 */
using PelsaRix.Client.Helper;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Shared.Services;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Strings = PelsaRix.Client.Resources.Strings.Strings;


namespace PelsaRix.Client.Controls
{
    public partial class LoadingOverlay : UserControl
    {
        /// <summary>
        /// Defaults to false, and OnIsActiveChanged maps it onto the control's own Visibility.
        /// Change callbacks run only when a value actually changes, so the initial look comes from
        /// the XAML.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(LoadingOverlay),
            new PropertyMetadata(false, OnIsActiveChanged));

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(LoadingOverlay),
                new PropertyMetadata(string.Empty, OnMessageChanged));

        public static readonly DependencyProperty ProgressValueProperty =
            DependencyProperty.Register(nameof(ProgressValue), typeof(double), typeof(LoadingOverlay),
                new PropertyMetadata(0.0, OnProgressValueChanged));

        public static readonly DependencyProperty SecondaryMessageProperty =
            DependencyProperty.Register(nameof(SecondaryMessage), typeof(string), typeof(LoadingOverlay),
                new PropertyMetadata(string.Empty, OnSecondaryMessageChanged));

        /// <summary>
        /// Defaults to true, which means spinner mode; false switches to the progress bar and the
        /// percentage text.
        /// </summary>
        public static readonly DependencyProperty IsIndeterminateProperty =
            DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(LoadingOverlay),
                new PropertyMetadata(true, OnIsIndeterminateChanged));

        /// <summary>
        /// OnCancelCommandChanged shows the cancel button for any non-null command and collapses it
        /// for null.
        /// </summary>
        public static readonly DependencyProperty CancelCommandProperty =
            DependencyProperty.Register(nameof(CancelCommand), typeof(ICommand), typeof(LoadingOverlay),
                new PropertyMetadata(null, OnCancelCommandChanged));

        /// <summary>
        /// Set by ShowUploadProgress and disposed and cleared by Hide. While it is null,
        /// GetCancellationToken returns CancellationToken.None and IsCancelled returns false.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Raised last in CancelButton_Click, after the command has run and the token has been
        /// cancelled.
        /// </summary>
        public event EventHandler CancelRequested;

        public LoadingOverlay()
        {
            InitializeComponent();
        }

        #region Properties

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public double ProgressValue
        {
            get { return (double)GetValue(ProgressValueProperty); }
            set { SetValue(ProgressValueProperty, value); }
        }

        public string SecondaryMessage
        {
            get { return (string)GetValue(SecondaryMessageProperty); }
            set { SetValue(SecondaryMessageProperty, value); }
        }

        public bool IsIndeterminate
        {
            get { return (bool)GetValue(IsIndeterminateProperty); }
            set { SetValue(IsIndeterminateProperty, value); }
        }

        public ICommand CancelCommand
        {
            get { return (ICommand)GetValue(CancelCommandProperty); }
            set { SetValue(CancelCommandProperty, value); }
        }

        #endregion

        #region Property Changed Handlers

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingOverlay overlay)
            {
                var isActive = (bool)e.NewValue;
                overlay.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;

                if (isActive)
                {
                    // CancelButton_Click disables the button, so it is re-enabled each time the
                    // overlay goes from inactive to active. Without this, the next operation would
                    // show a greyed-out button.
                    overlay.CancelButton.IsEnabled = true; // ÚSPORA: Reset stavu cancel button
                }
            }
        }

        private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingOverlay overlay)
            {
                // A null value leaves the status text empty.
                overlay.StatusText.Text = e.NewValue?.ToString();
            }
        }

        private static void OnProgressValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingOverlay overlay)
            {
                var progress = (double)e.NewValue;
                // Every progress change is logged, so frequent updates produce many log lines.
                AppLogger.Log($"LoadingOverlay DependencyProperty changed: ProgressValue = {progress}");
                overlay.ProgressBar.Value = progress;
                // The "0" format rounds to a whole number, so 42.6 shows as "43%".
                overlay.ProgressText.Text = $"{progress:0}%";
            }
        }

        private static void OnSecondaryMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingOverlay overlay)
            {
                var message = e.NewValue?.ToString();
                overlay.SizeText.Text = message;
                // A null, empty or whitespace-only message hides the secondary line, so the Show
                // methods collapse it by setting string.Empty.
                overlay.SizeText.Visibility = string.IsNullOrWhiteSpace(message)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        private static void OnIsIndeterminateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingOverlay overlay)
            {
                var isIndeterminate = (bool)e.NewValue;
                // The spinner and the progress section with its percentage text are shown
                // alternately, never both together.
                overlay.SpinnerBar.Visibility = isIndeterminate ? Visibility.Visible : Visibility.Collapsed;
                overlay.ProgressSection.Visibility = isIndeterminate ? Visibility.Collapsed : Visibility.Visible;
                overlay.ProgressText.Visibility = isIndeterminate ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private static void OnCancelCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingOverlay overlay)
            {
                overlay.CancelButton.Visibility = e.NewValue != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion

        #region Public Methods

        public void ShowLoading(string message = "Loading...")
        {
            // Dispatcher.Invoke runs the assignments synchronously on the UI thread, so these
            // methods can be called from background threads; the caller waits until they finish.
            Dispatcher.Invoke(() =>
            {
                IsActive = true;
                IsIndeterminate = true;
                Message = message;
                // Clearing the command collapses the cancel button through OnCancelCommandChanged.
                CancelCommand = null;
                SecondaryMessage = string.Empty;
            });
        }

        /// <summary>
        /// Shows the overlay with a progress bar; with showCancel the cancel button calls onCancel.
        /// </summary>
        public void Show(string message, bool showCancel = false, Action onCancel = null)
        {
            Dispatcher.Invoke(() =>
            {
                IsActive = true;
                IsIndeterminate = false;
                Message = message;
                SecondaryMessage = string.Empty;
                ProgressValue = 0;
                // The relay command invokes onCancel with a null check, so showCancel with no
                // callback still shows a button whose click only cancels the token and raises
                // CancelRequested.
                CancelCommand = showCancel ? new PelsaRix.Client.Shared.ViewModels.RelayCommand(() => onCancel?.Invoke()) : null;
            });
        }

        public void ShowUploadProgress(string message = "Uploading file...", bool allowCancel = true)
        {
            // A fresh source for each upload means an earlier cancelled upload does not carry its
            // state into the token handed out for this one.
            _cancellationTokenSource = new CancellationTokenSource();

            Dispatcher.Invoke(() =>
            {
                IsActive = true;
                IsIndeterminate = false;
                Message = message;
                SecondaryMessage = string.Empty;
                ProgressValue = 0;
                
                if (allowCancel)
                {
                    // The button's Visibility is set directly rather than through CancelCommand,
                    // so it appears even with no command. A click then only cancels the token and
                    // raises the event.
                    CancelButton.Visibility = Visibility.Visible;
                }
                else
                {
                    CancelButton.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Copies the percentage, the formatted size and the message. Unlike the int overload, the
        /// message is assigned even when it is empty.
        /// </summary>
        public void UpdateProgress(UploadProgress progress)
        {
            Dispatcher.Invoke(() =>
            {
                ProgressValue = progress.PercentComplete;
                SecondaryMessage = progress.FormattedSize;
                Message = progress.Message;
            });
        }

        public void UpdateProgress(int percent, string message = null)
        {
            Dispatcher.Invoke(() =>
            {
                // The int widens to double, and OnProgressValueChanged updates both the bar and
                // the percentage text.
                ProgressValue = percent;
                // A null or empty message keeps the current status text, so callers can update
                // only the percentage.
                if (!string.IsNullOrEmpty(message))
                {
                    Message = message;
                }
            });
        }

        public void Hide()
        {
            Dispatcher.Invoke(() =>
            {
                // Setting IsActive to false collapses the overlay through OnIsActiveChanged.
                IsActive = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            });
        }

        public CancellationToken GetCancellationToken()
        {
            // Fetch the token after ShowUploadProgress. Before that call or after Hide, callers
            // get CancellationToken.None, which is never cancelled.
            return _cancellationTokenSource?.Token ?? CancellationToken.None;
        }

        /// <summary>
        /// Reads false whenever no source exists, including after Hide has cleared it.
        /// </summary>
        public bool IsCancelled => _cancellationTokenSource?.IsCancellationRequested ?? false;

        #endregion

        #region Event Handlers

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Execute cancel command if set
            if (CancelCommand != null && CancelCommand.CanExecute(null))
            {
                // The command runs with a null parameter for both CanExecute and Execute.
                CancelCommand.Execute(null);
            }

            // Cancel the token
            _cancellationTokenSource?.Cancel();

            // Update UI to show cancelling state
            this.SetCurrentValue(MessageProperty, Strings.Status_Cancelling);
            // SetCurrentValue above changes Message without replacing any binding on it. The
            // button stays disabled until the next activation through IsActive re-enables it,
            // which also blocks repeated clicks.
            CancelButton.IsEnabled = false;

            // Notify any listeners
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
