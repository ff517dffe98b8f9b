/*
 * Modal error window that shows a message, closes with a DialogResult of true on OK, and can copy
 * the full message to the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelsaRix.Client.Helper;
using PelsaRix.Shared.Enums;

namespace PelsaRix.Client.Views.Dialogs
{
    public partial class ErrorMessageBox : Window
    {
        private DispatcherTimer timer;

        public ErrorMessageBox(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Copies whatever text the message block holds at click time.
            Clipboard.SetText(MessageText.Text);
        }
    }
}
