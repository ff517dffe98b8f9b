using System;
using System.Diagnostics;

namespace PelsaRix.Client.Helper
{
    public static class CommonHelper
    {
        /// <summary>
        /// Opens Explorer on the file's folder with the file selected. Failures are logged, never
        /// thrown.
        /// </summary>
        public static void OpenFolderAndSelectFile(string filePath)
        {
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.LogError("CommonHelper.OpenFolderAndSelectFile", ex);
            }
        }
    }
}
