namespace PelsaRix.Client.Views.Controls
{
    public class CountryData
    {
        public string Name { get; set; }
        public string DialCode { get; set; }
        public string DisplayName => $"{Name} ({DialCode})";
    }
}
