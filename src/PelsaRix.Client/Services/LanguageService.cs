using System;
using System.Globalization;
using System.Threading;
using PelsaRix.Client.Helper;
using PelsaRix.Client.UserServices;

namespace PelsaRix.Client.Services
{
    /// <summary>
    /// Manages the application's UI language.
    ///
    /// Responsibilities:
    ///  - Hold the single source of truth for the current language.
    ///  - Persist the user's choice in UserSettings (survives restarts).
    ///  - Apply the culture to the current thread and as the process-wide default.
    ///  - Fire LanguageChanged so any listening ViewModel can refresh its bindable properties.
    /// </summary>
    public sealed class LanguageService
    {
        // ── Singleton ──────────────────────────────────────────────────────────

        private static readonly Lazy<LanguageService> _instance =
            new Lazy<LanguageService>(() => new LanguageService());

        /// <summary>
        /// Lazy creates the single instance on first access; its default mode is thread-safe.
        /// </summary>
        public static LanguageService Instance => _instance.Value;

        // ── State ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Raised after the culture has been switched.
        /// </summary>
        public event EventHandler LanguageChanged;

        public string CurrentLanguage { get; private set; } = "en";

        // ── Initialisation ─────────────────────────────────────────────────────

        private LanguageService() { }

        /// <summary>
        /// Reads the saved language from UserSettings and applies it.
        /// Defaults to English.
        /// </summary>
        public void Initialize()
        {
            // A blank stored value falls back to English.
            string saved = UserSettings.Default.UiLanguage;
            if (string.IsNullOrWhiteSpace(saved))
                saved = "en";

            ChangeLanguage(saved, persist: false); // no need to re-save what we just read
        }

        // ── Runtime language switch ────────────────────────────────────────────

        /// <summary>
        /// Switches the UI language at runtime without restarting the application.
        /// </summary>
        /// <param name="languageCode">An ISO 639-1 code, e.g. "en", "ar".</param>
        /// <param name="persist">
        ///   When true (default) the choice is saved to UserSettings so it is
        ///   remembered on the next launch.
        /// </param>
        public void ChangeLanguage(string languageCode, bool persist = true)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                languageCode = "en";

            // An unknown code throws here, before any culture, state or setting has changed.
            var newCulture = new CultureInfo(languageCode);

            // Apply to the calling thread immediately
            Thread.CurrentThread.CurrentCulture   = newCulture;
            Thread.CurrentThread.CurrentUICulture = newCulture;

            // Apply as the process-wide defaults so newly created threads
            // (e.g. background tasks, new windows) also pick it up.
            CultureInfo.DefaultThreadCurrentCulture   = newCulture;
            CultureInfo.DefaultThreadCurrentUICulture = newCulture;

            // Updated only after the culture has been applied to the thread and the process.
            CurrentLanguage = languageCode;

            if (persist)
            {
                // Written to the user-scoped settings so the choice survives a restart.
                UserSettings.Default.UiLanguage = languageCode;
                UserSettings.Default.Save();
            }

            // Notify listeners (ViewModels) so they can refresh their bound strings
            LanguageChanged?.Invoke(this, EventArgs.Empty);

            // Runs after the LanguageChanged handlers and after the setting is saved.
            LocalizationProvider.Instance.Refresh();
        }

    }
}
