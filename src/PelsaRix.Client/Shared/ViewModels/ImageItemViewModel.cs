namespace PelsaRix.Client.Shared.ViewModels
{
    /// <summary>
    /// One tile of a menu page: its image, title and texts.
    /// </summary>
    public class ImageItemViewModel
    {
        public string ImageSource { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Description { get; set; }
    }
}
