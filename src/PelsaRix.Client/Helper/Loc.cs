/*
 * Looks up localized strings in the compiled Strings resources for the current UI culture;
 * ResourceManager falls back to neutral resources and returns null for an unknown key.
 */
using System.Globalization;
using System.Resources;
using System.Text;
using System.Windows.Markup;

namespace PelsaRix.Client.Helper
{
    // Static API: Loc.Get("vehicle")
    public class Loc
    {
        private static ResourceManager _resManager =
            new ResourceManager(
                "PelsaRix.Client.Resources.Strings.Strings",
                typeof(Loc).Assembly);

        public static string Get(string key) =>
            _resManager.GetString(key, CultureInfo.CurrentUICulture);
    }
}
