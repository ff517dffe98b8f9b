// Stands in for Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog (the Windows API Code
// Pack's shell dialogs), which is not served here. Only the members the client calls are given;
// they hand on to WPF's own Microsoft.Win32.OpenFolderDialog (or OpenFileDialog when no folder is
// asked for).

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// The chosen folder (or file) after ShowDialog returned Ok.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            bool? chosen;
            if (IsFolderPicker)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Title };
                chosen = dialog.ShowDialog();
                FileName = dialog.FolderName;
            }
            else
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Title = Title };
                chosen = dialog.ShowDialog();
                FileName = dialog.FileName;
            }
            return chosen == true ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }
    }
}
