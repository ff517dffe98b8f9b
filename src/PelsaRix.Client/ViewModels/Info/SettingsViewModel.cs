/*
 * Backs the settings page: lets the user pick the interface language from a fixed two-entry list
 * and refresh subscription state. The constructor picks the option matching LanguageService's
 * current code by writing the backing field directly, so startup raises no change and does not
 * call ChangeLanguage. Later selections made through the property raise PropertyChanged and switch
 * the language. Subscription visibility is read from SessionState each time it is read.
 */
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.State;
using PelsaRix.Shared.Domain.Subscriptions;
using System.Collections.ObjectModel;
using System.Windows.Input;
using PelsaRix.Client.Infrastructure;

namespace PelsaRix.Client.ViewModels.Info
{
    /// <summary>
    /// Pairs the code passed to LanguageService with the label shown in the list.
    /// </summary>
    public class LanguageOption
    {
        public string Code { get; set; }
        public string DisplayName { get; set; }
    }

    public class SettingsViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private LanguageOption _selectedLanguage;

        public LanguageOption SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                // LanguageOption does not override Equals, so this compares references: selecting
                // the same instance again does nothing.
                if (_selectedLanguage == value) return;
                _selectedLanguage = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SelectedLanguage)));
                
                // A null selection is stored and announced but leaves the current language
                // unchanged.
                if (_selectedLanguage != null)
                {
                    LanguageService.Instance.ChangeLanguage(_selectedLanguage.Code);
                }
            }
        }

        public ObservableCollection<LanguageOption> Languages { get; } = new ObservableCollection<LanguageOption>
        {
            new LanguageOption { Code = "en", DisplayName = "English" },
            new LanguageOption { Code = "fr", DisplayName = "Français" }
        };

        public SettingsViewModel()
        {
            // Set initial state from service
            string currentCode = LanguageService.Instance.CurrentLanguage;
            foreach (var lang in Languages)
            {
                if (lang.Code == currentCode)
                {
                    _selectedLanguage = lang;
                    break;
                }
            }
            // When the current code matches no entry, for example "de", the first entry (English)
            // is selected.
            if (_selectedLanguage == null) _selectedLanguage = Languages[0];

            RefreshSubscriptionCommand = new RelayCommand(ExecuteRefreshSubscription);
        }

        public ICommand RefreshSubscriptionCommand { get; }

        /// <summary>
        /// Recomputed on each read. It is false for a null subscription, a null tier or the Free
        /// tier, and true for any other tier.
        /// </summary>
        public bool IsSubscriptionVisible
        {
            get
            {
                var sub = SessionState.CurrentSubscription;
                if (sub == null) return false;
                return sub.EffectivePlanTier != null && sub.EffectivePlanTier != PlanTier.Free;
            }
        }

        /// <summary>
        /// Awaits the refresh and then shows a confirmation. If the service is not registered,
        /// nothing happens and no message appears.
        /// </summary>
        private async void ExecuteRefreshSubscription()
        {
            if (ServiceLocator.IsRegistered<ISubscriptionStateService>())
            {
                await ServiceLocator.Get<ISubscriptionStateService>().RefreshSubscriptionStateAsync();
                AppHelper.MessageBoxHelper.ShowInfo("Subscription state refreshed successfully.", "Success");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
