using System.Windows.Controls;
using System.Windows.Input;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.DTO;

namespace PelsaRix.Client.Views.Support
{
    /// <summary>
    /// Ticket List Page
    /// </summary>
    public partial class TicketListPage : Page
    {
        private readonly TicketListViewModel _viewModel;

        public TicketListPage()
        {
            InitializeComponent();

            // Use shared ViewModel instance
            _viewModel = TicketListViewModel.Shared;
            // Shared across page instances, so the list and its visibility flag outlive any one
            // page.
            DataContext = _viewModel;

            // Set page visibility and refresh data
            this.Loaded += (s, e) =>
            {
                _viewModel.SetPageVisible(true);
                // Re-check session state after restore from hide/show
                _viewModel.RefreshSessionExpiredState();
                // Always load data for fresh results
                _viewModel.LoadCommand.Execute(null);
            };

            this.Unloaded += (s, e) =>
            {
                // Cleared on unload so the shared view model can tell the list is no longer on
                // screen.
                _viewModel.SetPageVisible(false);
            };
        }

        private void TicketCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Only borders whose Tag holds a ticket open details; other senders are ignored.
            if (sender is Border border && border.Tag is TicketViewModel ticket)
            {
                _viewModel.OpenDetailCommand.Execute(ticket);
            }
        }

        private void BalanceBanner_Click(object sender, MouseButtonEventArgs e)
        {
            _viewModel.OpenBalanceCommand.Execute(null);
        }
    }
}
