using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using PelsaRix.Client.Helper;
using PelsaRix.Client.ViewModels.Tools;

namespace PelsaRix.Client.Views.Tools
{
    /// <summary>
    /// Immobilizer Files Page
    /// </summary>
    public partial class ImmobilizerFilesPage : UserControl
    {
        /// <summary>
        /// One view model lives for the life of this page, so its state carries across hide and
        /// show cycles.
        /// </summary>
        private readonly ImmobilizerFilesViewModel _viewModel;

        public ImmobilizerFilesPage()
        {
            InitializeComponent();

            // Initialize ViewModel
            _viewModel = new ImmobilizerFilesViewModel();
            // Bindings in the XAML resolve against this instance, so it must exist before
            // DataContext is set.
            DataContext = _viewModel;

            // Re-check session state when page becomes visible (after restore from hide/show cache)
            Loaded += (s, e) => _viewModel.RefreshSessionExpiredState();
        }
    }
}
