/*
 * Rather than a fixed string, the XAML extension returns a one-way binding to the indexer of
 * LocalizationProvider.Instance with path [Key], so the text follows what that source reports; a
 * blank key gives an empty string and no binding.
 */
using System;
using System.Windows.Markup;
using System.Windows.Data;

namespace PelsaRix.Client.Helper
{
    // XAML: Text="{helper:Loc Key=vehicle}"
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrWhiteSpace(Key))
                return string.Empty;

            var binding = new Binding($"[{Key}]")
            {
                Source = LocalizationProvider.Instance,
                Mode = BindingMode.OneWay
            };

            return binding.ProvideValue(serviceProvider);
        }
    }
}
