namespace PelsaRix.Client.Services
{
    /// <summary>
    /// Interface for navigation service that manages page switching in MainWindow
    /// </summary>
    public interface INavigationService
    {
        /// <summary>
        /// Navigate to a view by its key with optional parameter
        /// </summary>
        /// <param name="viewKey">Unique view key from ViewKeys class</param>
        /// <param name="parameter">Optional parameter to pass to the view (e.g., ticket ID)</param>
        void NavigateTo(string viewKey, object? parameter = null);

        /// <summary>
        /// Navigate back to the previous view
        /// </summary>
        void GoBack();

        /// <summary>
        /// Navigate to home/main menu
        /// </summary>
        void GoHome();

        /// <summary>
        /// Check if back navigation is possible
        /// </summary>
        bool CanGoBack { get; }
    }
}
