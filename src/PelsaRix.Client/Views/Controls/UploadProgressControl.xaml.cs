using System.Windows.Controls;

namespace PelsaRix.Client.Views.Controls
{
    /// <summary>
    /// Progress bar the main window shows over the page during an upload.
    /// </summary>
    public partial class UploadProgressControl : UserControl
    {
        public UploadProgressControl()
        {
            InitializeComponent();
        }

        public void InitProgressControl()
        {
            UpdateProgress(0);
        }

        public void UpdateProgress(int percentage)
        {
            Bar.Value = percentage;
            PercentText.Text = percentage + " %";
        }
    }
}
