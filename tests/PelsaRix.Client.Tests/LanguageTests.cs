using System.Collections.Generic;
using System.ComponentModel;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using Xunit;

namespace PelsaRix.Client.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void ChangingTheLanguageSwitchesTheTextsAndRefreshesBindings()
        {
            var raised = new List<string>();
            PropertyChangedEventHandler handler = (s, e) => raised.Add(e.PropertyName);
            LocalizationProvider.Instance.PropertyChanged += handler;
            try
            {
                LanguageService.Instance.ChangeLanguage("fr", persist: false);
                var french = LocalizationProvider.Instance["SessionExpiredTitle"];
                LanguageService.Instance.ChangeLanguage("en", persist: false);
                var english = LocalizationProvider.Instance["SessionExpiredTitle"];

                Assert.Equal("Session expirée", french);
                Assert.Equal("Session expired", english);
                Assert.Equal(english, Strings.SessionExpiredTitle);
                Assert.Equal(new[] { "Item[]", "Item[]" }, raised);
                Assert.Equal("en", LanguageService.Instance.CurrentLanguage);
            }
            finally
            {
                LocalizationProvider.Instance.PropertyChanged -= handler;
            }
        }
    }
}
