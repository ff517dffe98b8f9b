/*
 * Menu page for ECU services: it binds a new view model, navigates home or to the ticket list, and
 * opens one shared info popup for info buttons inside tool cards.
 */
using System.Windows;
using System.Windows.Controls;
using PelsaRix.Client.ViewModels.Menu;
using PelsaRix.Client.Services;

namespace PelsaRix.Client.Views.Menu
{
    public partial class EcuServicesMenuPage : UserControl
    {
        public EcuServicesMenuPage(string PageId)
        {
            InitializeComponent();
            DataContext = new EcuServicesMenuViewModel();
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home, null);
        }

        private void Tickets_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.TicketList, null);
        }

        private void ToolCard_Click(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the button actually clicked inside the card. Only a button tagged
            // InfoButton opens the popup, anchored to that button and showing that card's data;
            // marking the event Handled stops the click from bubbling further.
            if (e.OriginalSource is Button btn)
            {
                string tag = btn.Tag as string;

                if (tag == "InfoButton")
                {
                    SharedInfoPopup.PlacementTarget = btn; 
                    SharedInfoPopup.DataContext = btn.DataContext; 
                    SharedInfoPopup.IsOpen = true;
                    e.Handled = true;
                    return;
                }
            }
        }
    }
}
