using System.Windows;
using System.Windows.Controls;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Client.Models;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.Services;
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

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        private static void RegisterServices()
        {
            // Service requests
            ServiceRegistry.RegisterSingleton(() => new FileValidationService());
        }

        private static void RegisterViews(NavigationService navigation)
        {
            // Start and shell
            navigation.Register(ViewKeys.Home, _ => new HomeMenuPage());

            // Account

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

            // Support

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
