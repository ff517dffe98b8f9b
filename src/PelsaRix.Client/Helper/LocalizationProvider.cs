using System.ComponentModel;

namespace PelsaRix.Client.Helper
{
    /// <summary>
    /// Binding source for localized texts: XAML binds to its indexer by key (see LocExtension), and
    /// Refresh tells every such binding to read its text again in the current culture.
    /// </summary>
    public class LocalizationProvider : INotifyPropertyChanged
    {
        public static LocalizationProvider Instance { get; } = new LocalizationProvider();

        public event PropertyChangedEventHandler PropertyChanged;

        public string this[string key] => Loc.Get(key) ?? key;

        public void Refresh()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
