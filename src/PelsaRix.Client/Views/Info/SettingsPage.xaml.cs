using System.Windows;
using System.Windows.Controls;
using PelsaRix.Client.Services;
using PelsaRix.Client.ViewModels.Info;

namespace PelsaRix.Client.Views.Info
{
    /// <summary>
    /// The Settings page: language and subscription refresh, from SettingsViewModel.
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        public SettingsPage()
        {
            InitializeComponent();
            DataContext = new SettingsViewModel();
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home);
        }
    }
}
