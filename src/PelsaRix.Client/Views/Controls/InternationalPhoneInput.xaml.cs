using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelsaRix.Client.Views.Controls
{
    /// <summary>
    /// Phone number entry: a country dial code from CountryDataProvider plus the local number.
    /// PhoneNumber holds the full number ("+44" and "7700900123" give "+447700900123") and binds
    /// two-way by default.
    /// </summary>
    public partial class InternationalPhoneInput : UserControl
    {
        public static readonly DependencyProperty PhoneNumberProperty =
            DependencyProperty.Register(nameof(PhoneNumber), typeof(string), typeof(InternationalPhoneInput),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPhoneNumberChanged));

        /// <summary>
        /// Set while the control writes PhoneNumber itself, so the change is not split back into
        /// the two parts.
        /// </summary>
        private bool _isComposing;

        public InternationalPhoneInput()
        {
            InitializeComponent();
            CountryComboBox.ItemsSource = CountryDataProvider.GetCountries();
        }

        public string PhoneNumber
        {
            get => (string)GetValue(PhoneNumberProperty);
            set => SetValue(PhoneNumberProperty, value);
        }

        private void CountryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComposePhoneNumber();
        }

        private void NumberTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ComposePhoneNumber();
        }

        private void ComposePhoneNumber()
        {
            if (_isComposing)
                return;

            var number = (NumberTextBox.Text ?? string.Empty).Trim();
            var country = CountryComboBox.SelectedItem as CountryData;
            _isComposing = true;
            try
            {
                PhoneNumber = country == null || number.Length == 0 ? number : country.DialCode + number;
            }
            finally
            {
                _isComposing = false;
            }
        }

        /// <summary>
        /// A number set from outside is split on the longest dial code it starts with; without
        /// one, the whole value goes into the number box.
        /// </summary>
        private static void OnPhoneNumberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (InternationalPhoneInput)d;
            if (control._isComposing)
                return;

            var value = (string)e.NewValue ?? string.Empty;
            var country = control.CountryComboBox.Items.OfType<CountryData>()
                .Where(c => value.StartsWith(c.DialCode))
                .OrderByDescending(c => c.DialCode.Length)
                .FirstOrDefault();

            control._isComposing = true;
            try
            {
                if (country != null)
                    control.CountryComboBox.SelectedItem = country;
                control.NumberTextBox.Text = country != null ? value.Substring(country.DialCode.Length) : value;
            }
            finally
            {
                control._isComposing = false;
            }
        }
    }
}
