#nullable enable

using System.Windows.Controls;

namespace PelsaRix.Client.State
{
    /// <summary>
    /// Central place for global application level state.
    /// All cross-service global access must go here.
    /// </summary>
    public static class ApplicationState
    {
        /// <summary>
        /// Read through to App.MainFrame on every access. It may be null, so callers must check it
        /// before navigating.
        /// </summary>
        public static Frame? MainFrame => App.MainFrame;

        // Application info (centralized)
        public static string AppTitle => PelsaRix.Client.Infrastructure.ApplicationInfo.AppTitle;
        public static string AppVersion => PelsaRix.Client.Infrastructure.ApplicationInfo.AppVersion;
    }
}
