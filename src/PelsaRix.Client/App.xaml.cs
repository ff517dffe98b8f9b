using System.Windows;
using System.Windows.Controls;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Client.Models;
using PelsaRix.Client.Services;
using PelsaRix.Client.State;
using PelsaRix.Client.Views.Info;
using PelsaRix.Client.Views.Menu;
using PelsaRix.Client.Views.ServiceRequests.Core;
using PelsaRix.Client.Views.Shell;
using PelsaRix.Client.Views.Tools;

namespace PelsaRix.Client
{
    /// <summary>
    /// The program's start: language, seed data, services, views and tools are set up before the
    /// main window opens.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The main window's frame; NavigationService shows every view in it.
        /// </summary>
        public static Frame MainFrame { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            LanguageService.Instance.Initialize();
            SeedDataManager.EnsureSeedData();
            RegisterServices();
            RegisterViews(NavigationService.Instance);
            RegisterTools();
            RefreshCoordinator.SessionExpired += () => Dispatcher.BeginInvoke(new System.Action(AppHelper.MessageBoxHelper.ShowSessionExpired));

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// The ticket sync owns the tray icon, which must go with the program.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Services.Sync.TicketSyncCoordinator.Instance.Dispose();
            base.OnExit(e);
        }

        private static void RegisterServices()
        {
            // Account
            ServiceRegistry.Register<ISubscriptionStateService>(() => new SubscriptionStateService(new PelsaRix.Client.ApiClients.SubscriptionApiClient()));

            // ECU services and file repositories
            // A factory, not a singleton: each page reads the vehicle list as the data sync last left it.
            ServiceRegistry.Register(() => new PelsaRix.Shared.Services.VehicleDataService());

            // Service requests
            ServiceRegistry.RegisterSingleton(() => new PelsaRix.Client.Shared.Services.FileValidationService());
        }

        private static void RegisterViews(NavigationService navigation)
        {
            // Start and shell
            navigation.Register(ViewKeys.Home, _ => new HomeMenuPage());

            // Account
            navigation.Register(ViewKeys.SignIn, _ => new PelsaRix.Client.Views.Auth.SignInCC());
            navigation.Register(ViewKeys.SignUp, _ => new PelsaRix.Client.Views.Auth.SignUpPage());
            navigation.Register(ViewKeys.UpdateRequired, parameter => new PelsaRix.Client.Views.SystemPages.UpdateRequiredPage(parameter as PelsaRix.Shared.Models.AuthResponse));

            // Offline tools and info pages
            navigation.Register(ViewKeys.DtcSearch, _ => new DtcSearchPage());
            navigation.Register(ViewKeys.EcuCloningInfo, _ => new EcuCloningInfoPage());
            navigation.Register(ViewKeys.EcuMcuInfo, _ => new EcuMcuInfoPage());
            navigation.Register(ViewKeys.DumpStringSearch, _ => new DumpStringPage());
            navigation.Register(ViewKeys.HexComparator, _ => new HexComparatorPage());
            navigation.Register(ViewKeys.Documentation, _ => new DocumentationPage());
            navigation.Register(ViewKeys.Help, _ => new HelpPage());
            navigation.Register(ViewKeys.About, _ => new AboutPage());
            navigation.Register(ViewKeys.Settings, _ => new SettingsPage());

            // ECU services and file repositories
            navigation.Register(ViewKeys.EcuServicesMenu, _ => new EcuServicesMenuPage(Constants.EcuServicesMenuPageId));
            navigation.Register(ViewKeys.OriFiles, _ => new Views.OriFiles.OriSearchPage());
            navigation.Register(ViewKeys.DamosCalibration, _ => new Views.OriFiles.DamosCalibrationPage());
            navigation.Register(ViewKeys.VagFlashRepository, _ => new Views.Tools.VagFlashRepositoryPage());
            navigation.Register(ViewKeys.ImmobilizerFiles, _ => new Views.Tools.ImmobilizerFilesPage());

            // Support
            navigation.Register(ViewKeys.TicketList, _ => new Views.Support.TicketListPage());
            navigation.Register(ViewKeys.TicketDetail, ticketId => new Views.Support.TicketDetailPage((int)ticketId));
            navigation.Register(ViewKeys.MyBalance, _ => new Views.Support.MyBalancePage());

            // Service requests
            navigation.Register(ViewKeys.CreateTicket, pageId => new CreateTicketPage(pageId as string));
            navigation.Register(ViewKeys.RequestOriFiles, _ => new RequestEcuOriFiles());
            navigation.Register(ViewKeys.EcuImmoOff, pageId => new EcuImmoOff(pageId as string));
            navigation.Register(ViewKeys.EcuOtpClone, pageId => new EcuOtpClone(pageId as string));
        }

        private static void RegisterTools()
        {
            // Home tools
            ToolRegistry.Register(new ToolDefinition(
                ViewKeys.EcuServicesMenu,
                Constants.MenuHome.Services,
                "/Images/Tools/PelsaRixIcon.png",
                PageCategory.HomeTool,
                canNavigate: () => SessionState.IsActivated,
                fallbackAction: () => NavigationService.Instance.NavigateTo(ViewKeys.SignIn)));
            ToolRegistry.Register(new ToolDefinition(ViewKeys.DtcSearch, Constants.MenuHome.DtcSearch, "/Images/Tools/PelsaRixIcon.png", PageCategory.HomeTool));
            ToolRegistry.Register(new ToolDefinition(ViewKeys.EcuCloningInfo, Constants.MenuHome.CloningInfos, "/Images/Tools/PelsaRixIcon.png", PageCategory.HomeTool));
            ToolRegistry.Register(new ToolDefinition(ViewKeys.EcuMcuInfo, Constants.MenuHome.EcuInfos, "/Images/Tools/PelsaRixIcon.png", PageCategory.HomeTool));
            ToolRegistry.Register(new ToolDefinition(ViewKeys.DumpStringSearch, Constants.MenuHome.DumpStringSearcher, "/Images/Tools/PelsaRixIcon.png", PageCategory.HomeTool));
            ToolRegistry.Register(new ToolDefinition(ViewKeys.HexComparator, Constants.MenuHome.ToolsCompareEcu, "/Images/Tools/PelsaRixIcon.png", PageCategory.HomeTool));
            ToolRegistry.Register(new ToolDefinition(ViewKeys.Documentation, Constants.MenuHome.Tutorial, "/Images/Tools/PelsaRixIcon.png", PageCategory.HomeTool));

            // ECU services
            ToolRegistry.Register(new ToolDefinition(ViewKeys.OriFiles, Constants.MenuEcu.OriFiles, "/Images/Tools/PelsaRixIcon.png", PageCategory.EcuService));
            ToolRegistry.Register(new ToolDefinition(ViewKeys.DamosCalibration, "DAMOS Calibration", "/Images/Tools/PelsaRixIcon.png", PageCategory.EcuService));
            ToolRegistry.Register(new ToolDefinition(ViewKeys.VagFlashRepository, Constants.MenuHome.SGO_FRF_files, "/Images/Tools/PelsaRixIcon.png", PageCategory.EcuService));
            ToolRegistry.Register(new ToolDefinition(ViewKeys.ImmobilizerFiles, "Immobilizer Files", "/Images/Tools/PelsaRixIcon.png", PageCategory.EcuService));

            // Service requests: the title is the page id
            ToolRegistry.Register(new ToolDefinition(ViewKeys.CreateTicket, Constants.MenuEcu.NewTicket, "/Images/Tools/PelsaRixIcon.png", PageCategory.EcuService, navigationParameter: Constants.MenuEcu.NewTicket));
            foreach (var immoOff in new[] { Constants.MenuEcu.Simos18Off, Constants.MenuEcu.Pcr21Off, Constants.MenuEcu.Md1ImmoOff })
            {
                ToolRegistry.Register(new ToolDefinition(ViewKeys.EcuImmoOff, immoOff, "/Images/Tools/PelsaRixIcon.png", PageCategory.EcuService, navigationParameter: immoOff));
            }
            ToolRegistry.Register(new ToolDefinition(ViewKeys.EcuOtpClone, Constants.MenuEcu.EcuCloning, "/Images/Tools/PelsaRixIcon.png", PageCategory.EcuService, navigationParameter: Constants.MenuEcu.EcuCloning));
        }
    }
}
