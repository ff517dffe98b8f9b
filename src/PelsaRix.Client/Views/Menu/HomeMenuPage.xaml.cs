using System.Windows.Controls;
using PelsaRix.Client.ViewModels.Menu;

namespace PelsaRix.Client.Views.Menu
{
    public partial class HomeMenuPage : UserControl
    {
        public HomeMenuPage()
        {
            InitializeComponent();
            DataContext = new HomeMenuViewModel();
        }
    }
}
