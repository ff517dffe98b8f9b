namespace PelsaRix.Client.Infrastructure
{
    /// <summary>
    /// Centralized access to application identity and version information.
    /// </summary>
    public static class ApplicationInfo
    {
        /// <summary>
        /// Application name shown in UI.
        /// Example: "PelsaRix"
        /// </summary>
        public static string AppName { get;  } = "PelsaRix";

        /// <summary>
        /// Application version (read from Constants).
        /// Always consistent with PelsaRix.Shared.Constants.ConstantsComon.AppVersion.
        /// </summary>
        public static string AppVersion => PelsaRix.Shared.Constants.ConstantsComon.AppVersion;

        /// <summary>
        /// Fixed at FREE. The enum name appears verbatim in both titles below.
        /// </summary>
        public static AppEdition CurrentEdition { get; } = AppEdition.FREE;

        public static string Slogan { get; } = "Everything an ECU Technician Needs";

        public static string DisplayTitle
        {
            get { return string.Format("{0} {1}", AppName, CurrentEdition); }
        }
        
        /// <summary>
        /// Ready-to-use title string for application windows.
        /// </summary>
        public static string AppTitle
        {
            get
            {
                // Example: with a version of 1.2.0 this yields "PelsaRix FREE v1.2.0". DisplayTitle
                // is the same text without the version.
                return $"{AppName} {CurrentEdition} v{AppVersion}";
            }
        }
    }
}
