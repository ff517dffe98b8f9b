using System.Windows;
using System.Windows.Navigation;
using PelsaRix.Client.Services;
using System.Windows.Input;
using PelsaRix.Client.ViewModels.Shell;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Client.Services.Sync;

namespace PelsaRix.Client.Views.Shell
{
    /// <summary>
    /// Main window component
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// View model for the shell; it owns progress state and is the window's DataContext.
        /// </summary>
        private MainWindowViewModel _viewModel;

        /// <summary>
        /// Constructor
        /// </summary>
        public MainWindow()
        {
            // Must run first: MainFrame, Bar and ProgressControl are null until the XAML is
            // loaded.
            InitializeComponent();

            Width = 850;
            Height = 650;

            // Publishes the frame through App.MainFrame before the first NavigateTo call below.
            App.MainFrame = MainFrame;
            
            // Initialize navigation to Home page
            PelsaRix.Client.Services.NavigationService.Instance.NavigateTo(ViewKeys.Home);

            // Set window title and bar text from client configuration
            Title = ApplicationInfo.AppTitle;
            Bar.Text = ApplicationInfo.AppTitle;

            // Starts collapsed; only ShowProgress makes it visible.
            ProgressControl.Visibility = Visibility.Collapsed;
            
            // Set shell ViewModel as DataContext for progress control
            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;
            
            // Set UI actions for progress control
            _viewModel.ShowProgressAction = () => ShowProgress();
            // The view model drives the progress control only through these delegates, so it never
            // touches the window's controls directly.
            _viewModel.HideProgressAction = () => HideProgress();
            _viewModel.UpdateProgressAction = (percentage) => UpdateProgress(percentage);
            
            // Update ticket statuses when window is activated (user switches to this app)
            this.Activated += (s, e) =>
            {
                // Activated also fires the first time the window is shown, not only when the user
                // switches back.
                TicketSyncCoordinator.Instance.OnWindowActivated();
            };
            
        }

        /// <summary>
        /// Window mouse down event handler for dragging
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons must not reach it.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Close button click event handler
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Minimize button click event handler
        /// </summary>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Window preview mouse down event handler that blocks back navigation
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // As a tunneling handler this runs before the Frame sees the mouse back button, so
            // marking it handled stops the Frame's back navigation.
            if (e.XButton1 == MouseButtonState.Pressed)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Main frame navigation event handler
        /// </summary>
        private void mainFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
        }

        /// <summary>
        /// Show progress indicator
        /// </summary>
        public void ShowProgress()
        {
            // Re-initialised on every show, before becoming visible, so each upload starts fresh.
            ProgressControl.InitProgressControl();
            ProgressControl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Update progress indicator
        /// </summary>
        /// <param name="percentage">Percentage</param>
        public void UpdateProgress(int percentage)
        {
            ProgressControl.UpdateProgress(percentage);
        }

        /// <summary>
        /// Hide progress indicator
        /// </summary>
        public void HideProgress()
        {
            // Collapsed matches the startup state and takes no layout space over the frame in the
            // same row.
            ProgressControl.Visibility = Visibility.Collapsed;
        }

    }
}
