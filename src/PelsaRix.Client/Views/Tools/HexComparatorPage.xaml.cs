/*
 * Lets the user pick two files, by dialog or by drag-and-drop, and compares them again after each
 * file is chosen or when the compare button is pressed. CompareFiles checks the two stored paths
 * and stops if the lengths differ. Otherwise it counts the byte positions that differ and writes
 * the count, a percentage and a status color to lblResult. For files larger than 131072 bytes (128
 * KiB) the color shows whether at most 1 percent differs, and an extra line gives file 1's share
 * of 0xFF bytes. The two path fields are the only state that the handlers and the comparison
 * share.
 */
using PelsaRix.Client.Helper;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelsaRix.Client.Views.Tools
{
    /// <summary>
    /// Interaction logic for HexComparatorPage.xaml
    /// </summary>
    public partial class HexComparatorPage : UserControl
    {
        /// <summary>
        /// Both paths start empty, so CompareFiles shows the select-both message until each side
        /// has been set.
        /// </summary>
        private string file1Path = string.Empty;
        private string file2Path = string.Empty;
        /// <summary>
        /// Backgrounds for lblResult: green and dark red show the verdict on large files or a size
        /// mismatch, and khaki marks validation messages and files of 131072 bytes or less.
        /// </summary>
        private SolidColorBrush BackgroundOkColor = Brushes.Green;
        private SolidColorBrush BackgroundRedColor = Brushes.DarkRed;
        private SolidColorBrush BackgroundInfoColor = Brushes.DarkKhaki;

        public HexComparatorPage()
        {
            InitializeComponent();
            txtFile1.Text = txtFile2.Text = Strings.Message_DragDropOrSelectFile;
        }

        private void btnFile1_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            // ShowDialog returns a nullable bool, and anything other than true (cancel or close)
            // leaves the current selection unchanged.
            if (dlg.ShowDialog() == true)
            {
                // The path is stored and shown in one assignment, and the comparison runs at once,
                // so picking only the first file shows the select-both message.
                file1Path = txtFile1.Text = dlg.FileName;
                CompareFiles();
            }
        }

        private void btnFile2_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (dlg.ShowDialog() == true)
            {
                file2Path = txtFile2.Text = dlg.FileName;
                CompareFiles();
            }
        }

        private void btnCompare_Click(object sender, RoutedEventArgs e)
        {
            CompareFiles();
        }

        private void CompareFiles()
        {
            // Only the text is cleared here; the background keeps its previous color until a later
            // branch sets it.
            lblResult.Text = "";

            if (string.IsNullOrEmpty(file1Path) || string.IsNullOrEmpty(file2Path))
            {
                lblResult.Text = Strings.Validation_SelectBothFiles;
                lblResult.Background = BackgroundInfoColor;
                return;
            }

            if (!System.IO.File.Exists(file1Path))
            {
                lblResult.Text = Strings.Error_File1NotFound;
                lblResult.Background = BackgroundInfoColor;
                return;
            }
            // This is plain string equality, so the same file reached through a differently
            // spelled path is not caught here.
            if (file1Path == file2Path)
            {
                lblResult.Text = Strings.Error_CannotSelectSameFileTwice;
                lblResult.Background = BackgroundInfoColor;
                return;
            }
            // File 1 is checked before the same-path test and file 2 after it, so identical paths
            // to a missing file report file 1 as not found.
            if (!System.IO.File.Exists(file2Path))
            {
                lblResult.Text = Strings.Error_File2NotFound;
                lblResult.Background = BackgroundInfoColor;
                return;
            }

            try
            {
                var file1Info = new System.IO.FileInfo(file1Path);
                var file2Info = new System.IO.FileInfo(file2Path);

                // A length mismatch returns before either file is read byte by byte.
                if (file1Info.Length != file2Info.Length)
                {
                    lblResult.Text = string.Format("Files are different in size.\nFile 1 :{0} bytes\nFile 2: {1} bytes", file1Info.Length, file2Info.Length);
                    lblResult.Background = BackgroundRedColor;
                    return;
                }

                // This point is reached only with equal lengths, so diffCount is the number of
                // positions whose bytes differ.
                int diffCount = CompareFiles(file1Path, file2Path);
                double diffPercent = (double)diffCount / file1Info.Length * 100;

                int decimals = 1;
                double percent = Math.Round(diffPercent, decimals);
                var nfi = new System.Globalization.NumberFormatInfo();
                nfi.NumberDecimalSeparator = ".";

                // Adds decimals until the rounded value is nonzero, up to 10 places. For example,
                // 1 differing byte in 3000 gives 0.0333%: it rounds to 0.0 at one decimal and to
                // 0.03 at two, so "0.03" is shown.
                while (percent == 0)
                {
                    decimals++;
                    percent = Math.Round(diffPercent, decimals);
                    if (decimals == 10)
                    {
                        break;
                    }
                }


                // The new NumberFormatInfo fixes '.' as the decimal separator whatever the user's
                // culture, and N{decimals} matches the precision found above.
                lblResult.Text = diffCount == 0 ? "Files are identical , 0 Byte changes\n" : $"Diff: {diffCount} bytes ( {percent.ToString($"N{decimals}", nfi)}% ).\n";

                // For larger files the unrounded percentage decides the color: 1 percent or less
                // is green and anything above is dark red.
                if (file1Info.Length > 131072)
                {
                    if (diffPercent <= 1)
                    {
                        lblResult.Background = BackgroundOkColor;
                    }
                    else
                    {
                        lblResult.Background = BackgroundRedColor;
                    }
                }
                else
                {
                    lblResult.Background = BackgroundInfoColor;
                }

                // Count FF and 00 bytes in File 1
                var (ffCount, zeroCount, totalBytes) = CountFFand00Bytes(file1Path);
                // File 1 is read a second time in full, so totalBytes equals its length. For
                // example, 50000 0xFF bytes out of 200000 gives 25.00%.
                double ffPercent = (double)ffCount / totalBytes * 100;
                double zeroPercent = (double)zeroCount / totalBytes * 100;

                lblResult.Text += $"Same size OK: {file1Info.Length} bytes\n";
                
                if (file1Info.Length > 131072)
                {
                    // This extra line appears only for files over 131072 bytes and shows the 0xFF
                    // share next to its complement.
                    lblResult.Text += $"Reading Method:\n{(ffPercent):F2}% PARTIAL | {(100 - ffPercent):F2}% FULL/TABLE";
                }

            }
            catch (Exception ex)
            {
                // Any I/O or other failure is logged under this tag, and the user sees a generic
                // message.
                AppLogger.LogError("HexComparator.Compare", ex);
                lblResult.Text = Strings.Error_UnexpectedErrorOccurred;
            }
        }

        /// <summary>
        /// Compares two files byte-by-byte and returns the number of differing bytes.
        /// </summary>
        /// <param name="path1">Path to the first file.</param>
        /// <param name="path2">Path to the second file.</param>
        /// <returns>The number of bytes that differ between the two files.</returns>
        private int CompareFiles(string path1, string path2)
        {
            // Reads both streams one byte at a time. The && stops fs2 from being read once fs1
            // ends, and because callers pass files of equal length, both streams end together.
            int diff = 0;
            using (var fs1 = new System.IO.FileStream(path1, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            using (var fs2 = new System.IO.FileStream(path2, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                int b1, b2;
                while ((b1 = fs1.ReadByte()) != -1 && (b2 = fs2.ReadByte()) != -1)
                {
                    if (b1 != b2)
                        diff++;
                }
            }
            return diff;
        }

        /// <summary>
        /// Counts the number of 0xFF and 0x00 bytes in a file.
        /// </summary>
        private (int ffCount, int zeroCount, long totalBytes) CountFFand00Bytes(string filePath)
        {
            // A single pass counts 0xFF bytes, 0x00 bytes and the total number of bytes read.
            int ffCount = 0;
            int zeroCount = 0;
            long totalBytes = 0;

            using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                int b;
                while ((b = fs.ReadByte()) != -1)
                {
                    totalBytes++;
                    if (b == 0xFF) ffCount++;
                    else if (b == 0x00) zeroCount++;
                }
            }
            return (ffCount, zeroCount, totalBytes);
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Instance.NavigateTo(ViewKeys.Home);
        }

        // --- Drag and Drop ---
        private void txtFile1_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect. Marking the preview event as handled keeps the
            // text box's own drag handling from replacing that effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void txtFile1_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first file of a multi-file drop is used, and the comparison reruns at
                // once, as it does after the dialog.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    file1Path = txtFile1.Text = files[0];
                    CompareFiles();
                }
            }
        }

        private void txtFile2_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Same rule as the first box: only file drops are accepted.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void txtFile2_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    // The dropped path replaces file 2, and the full validation runs again.
                    file2Path = txtFile2.Text = files[0];
                    CompareFiles();
                }
            }
        }
    }
}
