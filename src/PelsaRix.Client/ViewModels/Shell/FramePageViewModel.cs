using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace PelsaRix.Client.ViewModels.Shell
{
    /// <summary>
    /// ViewModel for FramePage — handles upload / progress actions for the main frame.
    /// </summary>
    public class FramePageViewModel
    {
        // -----------------------------
        // Actions bound from the View (FramePage)
        // -----------------------------
        public Action ShowProgressAction { get; set; }
        /// <summary>
        /// Each action stays null until the view assigns it. The null-conditional calls make a
        /// missing view a no-op.
        /// </summary>
        public Action HideProgressAction { get; set; }
        public Action<int> UpdateProgressAction { get; set; }

        // -----------------------------
        // Upload method (MVVM-safe)
        // -----------------------------
        public async Task UploadDataObject(string url, object dataObject)
        {
            // Show progress bar
            ShowProgressAction?.Invoke();

            var progress = new Progress<int>(value =>
            {
                UpdateProgressAction?.Invoke(value);
            });

            // Hide runs in finally and failures in the awaited work are swallowed. Every call
            // therefore pairs Show with Hide, and that work never faults the returned task.
            try
            {
                await Task.Delay(5000); // simulate async work
            }
            catch (Exception)
            {
            }
            finally
            {
                // Always hide progress bar
                HideProgressAction?.Invoke();
            }
        }
    }
}
