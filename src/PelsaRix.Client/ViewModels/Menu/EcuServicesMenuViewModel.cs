/*
 * Builds the tile list for the ECU services menu and turns tile clicks into navigation. The
 * constructor adds one fixed placeholder tile first, then one tile for each tool registered under
 * the ECU service category, copying the tool's icon, title, subtitle and description. A click is
 * matched back to a registered tool by title, so tile titles act as the lookup key. The
 * placeholder title shows an info message instead of navigating, and a tool whose navigation check
 * fails runs its fallback action.
 */
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Client.Models;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.ViewModels;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace PelsaRix.Client.ViewModels.Menu
{
    public class EcuServicesMenuViewModel : INotifyPropertyChanged
    {
        private bool _Isloading = false;
        #region Properties
        public ObservableCollection<ImageItemViewModel> Images { get; set; }       

        public ICommand ImageClickCommand { get; }

        public bool Isloading
        {
            get => _Isloading;
            set
            {
                _Isloading = value;
                OnPropertyChanged(nameof(Isloading));
            }
        }
        #endregion
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        #region Commands
        public EcuServicesMenuViewModel()
        {
            Isloading = false;
            // The subscription refresh runs only when that service is registered, and its returned
            // task is not awaited, so the constructor carries on without waiting for it.
            if (ServiceLocator.IsRegistered<ISubscriptionStateService>())
                ServiceLocator.Get<ISubscriptionStateService>().RefreshSubscriptionStateAsync();

            ImageClickCommand = new RelayCommand<ImageItemViewModel>(OnImageClick, null);
            Images = new ObservableCollection<ImageItemViewModel>();
            // OnImageClick checks this placeholder's title to show the coming-soon message.
            Images.Add(new ImageItemViewModel { ImageSource = "/Images/Tools/PelsaRixIcon.png", Title = Constants.MenuEcu.Solutions, SubTitle = Strings.Common_VerySoon ,Description = ""});

            var ecuTools = ToolRegistry.GetByCategory(PageCategory.EcuService);
            foreach (var tool in ecuTools)
            {
                Images.Add(new ImageItemViewModel
                {
                    ImageSource = tool.IconPath,
                    Title = tool.Title,
                    SubTitle = tool.SubTitle,
                    Description = tool.Description
                });
            }
        }

        private void OnImageClick(ImageItemViewModel imageItem)
        {
            // The title is the only key used to find the tool, so items that are null or have no
            // title are ignored.
            if (imageItem == null || string.IsNullOrEmpty(imageItem.Title))
                return;

            if (imageItem.Title == Constants.MenuEcu.Solutions)
            {
                MessageBoxHelper.ShowInfo(Strings.Message_AutomaticSolutionComingSoon, Strings.Common_VerySoon);
                return;
            }

            // The registry is queried again on each click. The first tool with a matching title
            // wins, so when titles repeat only the first of them is reached.
            var ecuTools = ToolRegistry.GetByCategory(PageCategory.EcuService);
            foreach (var tool in ecuTools)
            {
                if (tool.Title != imageItem.Title) continue;

                // A null CanNavigate means navigation is allowed. When the check returns false,
                // the fallback runs if one is set, and nothing navigates.
                if (tool.CanNavigate != null && !tool.CanNavigate())
                {
                    tool.FallbackAction?.Invoke();
                    return;
                }

                if (tool.NavigationParameter != null)
                    NavigationService.Instance.NavigateTo(tool.ViewKey, tool.NavigationParameter);
                else
                    NavigationService.Instance.NavigateTo(tool.ViewKey, null);
                return;
            }
        }
        #endregion
    }
}
