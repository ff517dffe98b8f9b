/*
 * Wires the sign-up view to a new SignUpViewModel and copies each password box's text into it
 * whenever it changes, because a PasswordBox's text is not data-bound. The back and home buttons
 * pass the request to the app-wide navigation service.
 */
using PelsaRix.Client.Services;
using PelsaRix.Client.ViewModels.Auth;
using System.Windows;
using System.Windows.Controls;

namespace PelsaRix.Client.Views.Auth
{
    /// <summary>
    /// Interaction logic for SignUpPage.xaml
    /// </summary>
    public partial class SignUpPage : UserControl
    {
        public SignUpPage()
        {
            InitializeComponent();
            DataContext = new SignUpViewModel();
        }
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The PasswordChanged handlers do nothing while DataContext is null, for example
            // before the constructor has assigned the view model.
            if (DataContext != null)
            {
                var viewModel = (SignUpViewModel)DataContext;
                // The cast assumes DataContext is still a SignUpViewModel, and the full password
                // string is copied again on every change.
                viewModel.PasswordTxt = ((PasswordBox)sender).Password;
            }
        }

        private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
            {
                var viewModel = (SignUpViewModel)DataContext;
                viewModel.ConfirmPasswordTxt = ((PasswordBox)sender).Password;
            }

        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.GoBack();
        }

        private void HomeBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.GoHome();
        }
    }
}
