/*
 * A themed message box: the constructor sets title and message, chooses an icon glyph and brush,
 * and shows only the buttons for the requested MessageBoxButton value, marking which one Enter and
 * Esc press. Any way out, whether a button, the close button or another close, leaves a
 * MessageBoxResult in Result, and GetDefaultCloseResult supplies it when no button did. Static
 * ThreadSafe helpers let any thread show a dialog by marshalling to the application dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PelsaRix.Client.Views.Dialogs
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Kept after construction so GetDefaultCloseResult can map a close without a button press
        /// to the right answer for this button set.
        /// </summary>
        private readonly MessageBoxButton _buttons;

        /// <summary>
        /// Stays None until a button, the close button or OnClosing assigns it, which is how
        /// OnClosing tells a button close from any other close.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public CustomMessageBox(string title, string message, MessageBoxImage icon, MessageBoxButton buttons)
        {
            InitializeComponent();

            _buttons = buttons;
            // A null, empty or whitespace title falls back to the localized header string.
            TitleText.Text = string.IsNullOrWhiteSpace(title) ? PelsaRix.Client.Resources.Strings.Strings.Dialog_Message_Header : title;
            MessageText.Text = message;

            ConfigureIcon(icon);
            ConfigureButtons(buttons);

            // Focus is queued on the dispatcher at Input priority instead of being set inside
            // Loaded, so it runs after the Loaded handlers have returned.
            Loaded += (_, __) => Dispatcher.BeginInvoke((Action)FocusPrimaryButton, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Shorthand for an information box with a single OK button and the localized default
        /// title.
        /// </summary>
        public CustomMessageBox(string message)
            : this(PelsaRix.Client.Resources.Strings.Strings.Dialog_Message_Title, message, MessageBoxImage.Information, MessageBoxButton.OK)
        {
        }

        private void ConfigureIcon(MessageBoxImage icon)
        {
            // Error and Warning share a glyph and differ only by brush, while Question and
            // Information share a brush. Enum aliases such as Stop, Hand, Exclamation and Asterisk
            // carry the same values and land in these cases.
            switch (icon)
            {
                case MessageBoxImage.Error:
                    IconText.Text = "!";
                    IconText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
                    break;
                case MessageBoxImage.Warning:
                    IconText.Text = "!";
                    IconText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FBBF24"));
                    break;
                case MessageBoxImage.Question:
                    IconText.Text = "?";
                    IconText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#60A5FA"));
                    break;
                case MessageBoxImage.Information:
                    IconText.Text = "i";
                    IconText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#60A5FA"));
                    break;
                default:
                    // None and any unlisted value remove the icon from the layout.
                    IconText.Text = "";
                    IconText.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private void ConfigureButtons(MessageBoxButton buttons)
        {
            // All four buttons are reset first, so each case below only turns on what it needs.
            YesButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            OkButton.Visibility = Visibility.Collapsed;

            YesButton.IsDefault = false;
            NoButton.IsDefault = false;
            CancelButton.IsDefault = false;
            OkButton.IsDefault = false;

            YesButton.IsCancel = false;
            NoButton.IsCancel = false;
            CancelButton.IsCancel = false;
            OkButton.IsCancel = false;

            switch (buttons)
            {
                // The lone OK button is both default and cancel, so Enter and Esc both press it.
                case MessageBoxButton.OK:
                    OkButton.Visibility = Visibility.Visible;
                    OkButton.IsDefault = true;
                    OkButton.IsCancel = true;
                    break;

                case MessageBoxButton.OKCancel:
                    OkButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    OkButton.IsDefault = true;
                    CancelButton.IsCancel = true;
                    break;

                case MessageBoxButton.YesNo:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    YesButton.IsDefault = true;
                    // Without a Cancel button, Esc presses No.
                    NoButton.IsCancel = true;
                    break;

                case MessageBoxButton.YesNoCancel:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    YesButton.IsDefault = true;
                    // Here Esc presses Cancel rather than No.
                    CancelButton.IsCancel = true;
                    break;

                default:
                    // Values outside the four known sets fall back to a plain OK box.
                    OkButton.Visibility = Visibility.Visible;
                    OkButton.IsDefault = true;
                    OkButton.IsCancel = true;
                    break;
            }
        }

        private void FocusPrimaryButton()
        {
            // Checked in this order, so Yes gets focus when it is shown and OK gets focus in the
            // OK sets.
            if (OkButton.Visibility == Visibility.Visible)
                OkButton.Focus();
            else if (YesButton.Visibility == Visibility.Visible)
                YesButton.Focus();
            else if (NoButton.Visibility == Visibility.Visible)
                NoButton.Focus();
            else if (CancelButton.Visibility == Visibility.Visible)
                CancelButton.Focus();
        }

        private void CloseWithResult(MessageBoxResult result)
        {
            Result = result;
            // Only OK and Yes give true, so callers that read the bool from ShowDialog see No,
            // Cancel and None as false.
            DialogResult = result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
            Close();
        }

        /// <summary>
        /// Maps a close without a button press to the answer that button set implies: OK gives OK,
        /// OKCancel and YesNoCancel give Cancel, YesNo gives No, and anything else gives None.
        /// </summary>
        private MessageBoxResult GetDefaultCloseResult()
        {
            switch (_buttons)
            {
                case MessageBoxButton.OK:
                    return MessageBoxResult.OK;

                case MessageBoxButton.OKCancel:
                    return MessageBoxResult.Cancel;

                case MessageBoxButton.YesNo:
                    return MessageBoxResult.No;

                case MessageBoxButton.YesNoCancel:
                    return MessageBoxResult.Cancel;

                default:
                    return MessageBoxResult.None;
            }
        }

        /// <summary>
        /// The ThreadSafe methods may be called from any thread: the dialog is shown on the UI
        /// thread through MessageBoxHelper (owner window, session-expiry suppression).
        /// </summary>
        private static MessageBoxResult ShowOnUiThread(string message, string title, MessageBoxImage icon, MessageBoxButton buttons)
        {
            // With no running application, or when already on the UI thread, the helper is called
            // directly; from a worker thread, Invoke blocks that thread until the dialog returns.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                return AppHelper.MessageBoxHelper.ShowDialog(message, title, icon, buttons);

            return dispatcher.Invoke(() => AppHelper.MessageBoxHelper.ShowDialog(message, title, icon, buttons));
        }

        /// <summary>
        /// The toast helpers take title before message, the reverse of the error, warning and
        /// confirmation helpers. Success and info produce the same information box.
        /// </summary>
        public static void ShowSuccessToastThreadSafe(string title, string message) => ShowOnUiThread(message, title, MessageBoxImage.Information, MessageBoxButton.OK);

        public static void ShowInfoToastThreadSafe(string title, string message) => ShowOnUiThread(message, title, MessageBoxImage.Information, MessageBoxButton.OK);

        public static void ShowErrorThreadSafe(string message, string title) => ShowOnUiThread(message, title, MessageBoxImage.Error, MessageBoxButton.OK);

        public static void ShowWarningThreadSafe(string message, string title) => ShowOnUiThread(message, title, MessageBoxImage.Warning, MessageBoxButton.OK);

        /// <summary>
        /// True only when the result is Yes; any other result gives false.
        /// </summary>
        public static bool ShowConfirmationThreadSafe(string message, string title) => ShowOnUiThread(message, title, MessageBoxImage.Question, MessageBoxButton.YesNo) == MessageBoxResult.Yes;

        private void OK_Click(object sender, RoutedEventArgs e) => CloseWithResult(MessageBoxResult.OK);

        private void Yes_Click(object sender, RoutedEventArgs e) => CloseWithResult(MessageBoxResult.Yes);

        private void No_Click(object sender, RoutedEventArgs e) => CloseWithResult(MessageBoxResult.No);

        private void Cancel_Click(object sender, RoutedEventArgs e) => CloseWithResult(MessageBoxResult.Cancel);

        /// <summary>
        /// The close button uses the same fallback as OnClosing, so an OK-only box closed this way
        /// still reports OK and a DialogResult of true.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => CloseWithResult(GetDefaultCloseResult());

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Covers closes that bypass the buttons, such as Alt+F4. For example, a YesNo box
            // closed that way ends with Result No.
            if (Result == MessageBoxResult.None)
                Result = GetDefaultCloseResult();

            base.OnClosing(e);
        }
    }
}
