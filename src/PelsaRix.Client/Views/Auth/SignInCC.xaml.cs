using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PelsaRix.Client.Services;
using PelsaRix.Client.ViewModels.Auth;

namespace PelsaRix.Client.Views.Auth
{
    /// <summary>
    /// The sign-in page (view key SignIn), the view of SignInViewModel. The shared Back button
    /// goes Home from this page only, by its type name.
    /// </summary>
    public partial class SignInCC : UserControl
    {
        private readonly SignInViewModel _viewModel;

        public SignInCC()
        {
            InitializeComponent();
            // A new view model per visit: its constructor starts the silent restore.
            _viewModel = new SignInViewModel();
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            DataContext = _viewModel;
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound, so every change is copied into the view model
        /// here.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _viewModel.PasswordTxt = ((PasswordBox)sender).Password;
        }

        /// <summary>
        /// The remembered password that the silent restore puts in the view model is shown in the
        /// box.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SignInViewModel.PasswordTxt) && passwordBox.Password != (_viewModel.PasswordTxt ?? string.Empty))
            {
                passwordBox.Password = _viewModel.PasswordTxt ?? string.Empty;
            }
        }

        /// <summary>
        /// Hands the identifier and masked email of the refused login to the sign-up page, which
        /// then opens at code entry.
        /// </summary>
        private void EnterCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            SignUpViewModel.PendingVerificationState = Tuple.Create(_viewModel.PendingVerificationPhone, _viewModel.VerificationMaskedEmail);
            NavigationService.Instance.NavigateTo(ViewKeys.SignUp);
        }

        private void SignUpBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.SignUp);
        }
    }
}
