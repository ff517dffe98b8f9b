/*
 * Backs the home page: builds one tile per HomeTool entry in ToolRegistry and sends tile clicks
 * back to the matching registry entry. It also wires the About, Help and Settings buttons to
 * navigation and the Exit button to application shutdown. Tiles hold only display data, so a click
 * finds its tool again by Title, and the first entry with that title wins. The constructor starts
 * a subscription refresh without awaiting it.
 */
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Shared.Models;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Helper;

namespace PelsaRix.Client.ViewModels.Menu
{
    public class HomeMenuViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public HomeMenuViewModel()
        {
            Isloading = false;

            // Ensure subscription state is fresh when landing on home page
            if (Infrastructure.ServiceLocator.IsRegistered<Services.ISubscriptionStateService>())
            {
                // Started without awaiting, so the constructor returns before the refresh
                // completes.
                Infrastructure.ServiceLocator.Get<Services.ISubscriptionStateService>().RefreshSubscriptionStateAsync();
            }

            AboutBtnClickCommand = new RelayCommand(AboutBtnClick);
            ExitBtnClickCommand = new RelayCommand(ExitBtnClick);
            HelpBtnClickCommand = new RelayCommand(HelpBtnClick);
            SettingsBtnClickCommand = new RelayCommand(SettingsBtnClick);


            ImageClickCommand = new RelayCommand<ImageItemViewModel>(OnImageClick);
            Images = new ObservableCollection<ImageItemViewModel>();

            // Populate Images from ToolRegistry — adding a new tool now only
            // requires a change in ToolRegistry, not here.
            foreach (var def in ToolRegistry.GetByCategory(PageCategory.HomeTool))
            {

                // Only display fields are copied. The view key, parameter and navigation gate stay
                // in the registry and are looked up again by title on click.
                Images.Add(new ImageItemViewModel
                    {
                        ImageSource = def.IconPath,
                        Title = def.Title,
                        SubTitle = def.SubTitle,
                        Description = def.Description
                    });
            }

        }

        private void AboutBtnClick()
        {
            Services.NavigationService.Instance.NavigateTo(ViewKeys.About);
        }
        private void ExitBtnClick()
        {
            // Shuts down the whole application, not just this page.
            Application.Current.Shutdown();
        }
        private void HelpBtnClick()
        {
            Services.NavigationService.Instance.NavigateTo(ViewKeys.Help);
        }
        private void SettingsBtnClick()
        {
            Services.NavigationService.Instance.NavigateTo(ViewKeys.Settings);
        }


        public ObservableCollection<ImageItemViewModel> Images { get; set; }
        public ICommand ImageClickCommand { get; }
        public ICommand AboutBtnClickCommand { get; }
        public ICommand ExitBtnClickCommand { get; }
        public ICommand HelpBtnClickCommand { get; }
        public ICommand SettingsBtnClickCommand { get; }

        private bool _Isloading;
        public bool Isloading
        {
            get { return _Isloading; }
            set { _Isloading = value; OnPropertyChanged("Isloading"); }
        }



        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private void OnImageClick(ImageItemViewModel imageItem)
        {
            // A null item or an empty title has nothing to match, so the click is ignored.
            if (imageItem == null || string.IsNullOrEmpty(imageItem.Title))
                return;

            // Look up the tool by title and delegate to NavigationService.
            foreach (var def in ToolRegistry.GetByCategory(PageCategory.HomeTool))
            {
                // Titles act as the key between tile and tool, and the loop returns on the first
                // match.
                if (def.Title == imageItem.Title)
                {
                    // CanNavigate is an optional gate. When it returns false, the fallback action
                    // runs if there is one, and there is no navigation.
                    if (def.CanNavigate != null && !def.CanNavigate())
                    {
                        def.FallbackAction?.Invoke();
                        return;
                    }
                    // The navigation parameter is passed only when the registry entry defines one.
                    if (def.NavigationParameter != null)
                        NavigationService.Instance.NavigateTo(def.ViewKey, def.NavigationParameter);
                    else
                        NavigationService.Instance.NavigateTo(def.ViewKey);
                    return;
                }
            }
        }
    }
}
