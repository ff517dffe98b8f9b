/*
 * Creates a fresh MyBalanceViewModel as the page's data context and executes its LoadCommand
 * whenever the page raises Loaded.
 */
using System.Windows.Controls;
using PelsaRix.Client.ViewModels.Support;

namespace PelsaRix.Client.Views.Support
{
    public partial class MyBalancePage : Page
    {
        public MyBalancePage()
        {
            InitializeComponent();
            DataContext = new MyBalanceViewModel();

            Loaded += (s, e) => ((MyBalanceViewModel)DataContext).LoadCommand.Execute(null);
        }
    }
}
