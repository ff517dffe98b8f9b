using PelsaRix.Client.ViewModels.Tools;

namespace PelsaRix.Client.Views.Tools
{
    /// <summary>
    /// Interaction logic for VagFlashRepositoryPage.xaml
    /// </summary>
    public partial class VagFlashRepositoryPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Held for the life of the page, so search state survives the page being hidden and shown
        /// again.
        /// </summary>
        private readonly VagFlashRepositoryViewModel _viewModel;

        public VagFlashRepositoryPage()
        {
            InitializeComponent();

            // Initialize ViewModel
            _viewModel = new VagFlashRepositoryViewModel();
            // Set after construction so the XAML bindings resolve against this view model.
            DataContext = _viewModel;

            // Re-check session state when page becomes visible
            Loaded += (s, e) => _viewModel.RefreshSessionExpiredState();
        }
    }
}
