using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Controls;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Client.ViewModels.ServiceRequests.Core;
using Microsoft.Win32;
using Strings = PelsaRix.Client.Resources.Strings.Strings;

namespace PelsaRix.Client.Views.ServiceRequests.Core
{
	public partial class RequestEcuOriFiles : UserControl
	{
		private readonly RequestEcuOriFilesViewModel _viewModel;

		public RequestEcuOriFiles()
		{
			InitializeComponent();
			_viewModel = new RequestEcuOriFilesViewModel(null);
			DataContext = _viewModel;
			Loaded += delegate
			{
				if (FindName("LoadingOverlayControl") is LoadingOverlay overlay)
				{
					_viewModel.SetLoadingOverlay(overlay);
				}
				_viewModel.RefreshSessionExpiredState();
			};
			Unloaded += delegate
			{
				_viewModel.CancelPageOperations();
			};
		}

		private void BrowseModFile_Click(object sender, RoutedEventArgs e)
		{
			_viewModel.RefreshSessionExpiredState();
			if (_viewModel.IsSessionExpired)
			{
				return;
			}
			try
			{
				OpenFileDialog openFileDialog = new OpenFileDialog
				{
					Title = Strings.SelectModFile,
					Filter = "All Files (*.*)|*.*|Bin Files (*.bin)|*.bin|Mod Files (*.mod)|*.mod"
				};
				if (openFileDialog.ShowDialog() == true)
				{
					string fileName = openFileDialog.FileName;
					if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
					{
						MessageBoxHelper.ShowWarning(Strings.SelectedFileDoesNotExistMessage, Strings.Validation);
						return;
					}
					FileValidationService fileValidation = _viewModel.GetFileValidation();
					if (fileValidation != null)
					{
						FileValidationResult fileValidationResult = fileValidation.ValidateFile(fileName);
						if (!fileValidationResult.IsValid)
						{
							MessageBoxHelper.ShowWarning(Strings.FileValidationFailed + ":\n\n" + fileValidationResult.ErrorMessage + "\n\n" + Strings.PleaseSelectDifferentFile, Strings.InvalidFile);
							return;
						}
					}
					_viewModel.ModFilePath = fileName;
				}
			}
			catch (Exception ex)
			{
				AppLogger.LogError("BrowseModFile_Click", ex);
				MessageBoxHelper.ShowDialog(Strings.Error_SelectFilePrefix + Strings.GenericErrorMessage, Strings.Error, MessageBoxImage.Error, MessageBoxButton.OK);
			}
		}

		private void ModFileDrop_DragOver(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effects = DragDropEffects.Copy;
				ModFileDropBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007ACC"));
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
			e.Handled = true;
		}

		private void ModFileDrop_DragLeave(object sender, DragEventArgs e)
		{
			ModFileDropBorder.BorderBrush = Brushes.Transparent;
			e.Handled = true;
		}

		private void ModFileDrop_Drop(object sender, DragEventArgs e)
		{
			ModFileDropBorder.BorderBrush = Brushes.Transparent;
			_viewModel.RefreshSessionExpiredState();
			if (_viewModel.IsSessionExpired)
			{
				return;
			}
			try
			{
				if (!e.Data.GetDataPresent(DataFormats.FileDrop))
				{
					return;
				}
				string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
				if (files == null || files.Length == 0)
				{
					return;
				}
				string droppedFile = files[0];
				if (string.IsNullOrEmpty(droppedFile) || !File.Exists(droppedFile))
				{
					MessageBoxHelper.ShowWarning(Strings.DroppedFileDoesNotExistMessage, Strings.Validation);
					return;
				}
				FileValidationService fileValidation = _viewModel.GetFileValidation();
				if (fileValidation != null)
				{
					FileValidationResult fileValidationResult = fileValidation.ValidateFile(droppedFile);
					if (!fileValidationResult.IsValid)
					{
						MessageBoxHelper.ShowWarning(Strings.FileValidationFailed + ":\n\n" + fileValidationResult.ErrorMessage + "\n\n" + Strings.PleaseSelectDifferentFile, Strings.InvalidFile);
						return;
					}
				}
				_viewModel.ModFilePath = droppedFile;
			}
			catch (Exception ex)
			{
				AppLogger.LogError("ModFileDrop_Drop", ex);
				MessageBoxHelper.ShowDialog(Strings.ErrorProcessingDroppedFilePrefix + Strings.GenericErrorMessage, Strings.Error, MessageBoxImage.Error, MessageBoxButton.OK);
			}
		}
	}
}
