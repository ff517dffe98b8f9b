using System.Windows.Controls;

namespace PelsaRix.Client.Views.Common
{
    /// <summary>
    /// Interaction logic for SessionExpiredView.xaml
    /// </summary>
    public partial class SessionExpiredView : UserControl
    {
        /// <summary>
        /// Holds no handlers or state; the view only shows its XAML.
        /// </summary>
        public SessionExpiredView()
        {
            InitializeComponent();
        }
    }
}
