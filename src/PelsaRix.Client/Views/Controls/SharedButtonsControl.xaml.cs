/*
 * Provides shared back and home buttons. Home always navigates to the Home view key. Back reads
 * the WPF navigation service that hosts this control and also navigates to Home, but only when the
 * hosted content's string form ends in SignInCC after its last dot; otherwise it does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using PelsaRix.Client.Services;

namespace PelsaRix.Client.Views.Controls
{
    /// <summary>
    /// Interaction logic for SharedButtonsControl.xaml
    /// </summary>
    public partial class SharedButtonsControl : UserControl
    {
        public SharedButtonsControl()
        {
            InitializeComponent();
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            var navService = System.Windows.Navigation.NavigationService.GetNavigationService(this);
            // For content whose ToString gives "X.Y.SignInCC", the helper returns "SignInCC" and
            // the match succeeds.
            if (GetLastWordAfterLastDot(navService.Content.ToString()) == "SignInCC")
            {
                NavigationService.Instance.NavigateTo(ViewKeys.Home);
            }
        }

        /// <summary>
        /// Returns an empty string when the input is null or empty, has no dot, or ends in a dot.
        /// For example, "A.B.C" gives "C", "ABC" gives "", and "A.B." gives "".
        /// </summary>
        public string GetLastWordAfterLastDot(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            int lastDotIndex = input.LastIndexOf('.');
            if (lastDotIndex == -1 || lastDotIndex == input.Length - 1)
            {
                return string.Empty;
            }

            return input.Substring(lastDotIndex + 1);
        }

        private void HomeBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home);
        }
    }
}
