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

namespace PelsaRix.Client.Views.ServiceRequests.Core
{
	public partial class EcuOtpClone : UserControl
	{
		private readonly EcuServiceRequestViewModel _viewModel;

		private static readonly SolidColorBrush HighlightBrush;

		public EcuOtpClone(string PageId)
		{
			InitializeComponent();
			_viewModel = new EcuServiceRequestViewModel(PageId);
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

		private void DragOver_Handler(Border border, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effects = DragDropEffects.Copy;
				border.BorderBrush = HighlightBrush;
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
			e.Handled = true;
		}

		private void DragLeave_Handler(Border border, DragEventArgs e)
		{
			border.BorderBrush = Brushes.Transparent;
			e.Handled = true;
		}

		private void Drop_Handler(Border border, DragEventArgs e, Action<string> setPath, string logTag)
		{
			border.BorderBrush = Brushes.Transparent;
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
				if (files != null && files.Length != 0)
				{
					string droppedFile = files[0];
					if (string.IsNullOrEmpty(droppedFile) || !File.Exists(droppedFile))
					{
						MessageBoxHelper.ShowWarning(Strings.DroppedFileDoesNotExistMessage, Strings.Validation);
					}
					else
					{
						FileValidationResult fileValidationResult = _viewModel.GetFileValidation().ValidateFile(droppedFile);
						if (!fileValidationResult.IsValid)
						{
							MessageBoxHelper.ShowWarning(Strings.FileValidationFailed + ":\n\n" + fileValidationResult.ErrorMessage + "\n\n" + Strings.PleaseSelectDifferentFile, Strings.InvalidFile);
						}
						else
						{
							setPath(droppedFile);
						}
					}
				}
			}
			catch (Exception ex)
			{
				AppLogger.LogError(logTag, ex);
				MessageBoxHelper.ShowDialog(Strings.ErrorProcessingDroppedFilePrefix + Strings.GenericErrorMessage, Strings.Error, MessageBoxImage.Error, MessageBoxButton.OK);
			}
		}

		private void OldEepDrop_DragOver(object sender, DragEventArgs e)
		{
			DragOver_Handler(OldEepDropBorder, e);
		}

		private void OldEepDrop_DragLeave(object sender, DragEventArgs e)
		{
			DragLeave_Handler(OldEepDropBorder, e);
		}

		private void OldEepDrop_Drop(object sender, DragEventArgs e)
		{
			Drop_Handler(OldEepDropBorder, e, delegate(string path)
			{
				_viewModel.OldEepTxt = path;
			}, "OldEepDrop");
		}

		private void OldFlsDrop_DragOver(object sender, DragEventArgs e)
		{
			DragOver_Handler(OldFlsDropBorder, e);
		}

		private void OldFlsDrop_DragLeave(object sender, DragEventArgs e)
		{
			DragLeave_Handler(OldFlsDropBorder, e);
		}

		private void OldFlsDrop_Drop(object sender, DragEventArgs e)
		{
			Drop_Handler(OldFlsDropBorder, e, delegate(string path)
			{
				_viewModel.OldFlashTxt = path;
			}, "OldFlsDrop");
		}

		private void NewEepDrop_DragOver(object sender, DragEventArgs e)
		{
			DragOver_Handler(NewEepDropBorder, e);
		}

		private void NewEepDrop_DragLeave(object sender, DragEventArgs e)
		{
			DragLeave_Handler(NewEepDropBorder, e);
		}

		private void NewEepDrop_Drop(object sender, DragEventArgs e)
		{
			Drop_Handler(NewEepDropBorder, e, delegate(string path)
			{
				_viewModel.NewEepTxt = path;
			}, "NewEepDrop");
		}

		private void NewFlsDrop_DragOver(object sender, DragEventArgs e)
		{
			DragOver_Handler(NewFlsDropBorder, e);
		}

		private void NewFlsDrop_DragLeave(object sender, DragEventArgs e)
		{
			DragLeave_Handler(NewFlsDropBorder, e);
		}

		private void NewFlsDrop_Drop(object sender, DragEventArgs e)
		{
			Drop_Handler(NewFlsDropBorder, e, delegate(string path)
			{
				_viewModel.NewFlashTxt = path;
			}, "NewFlsDrop");
		}

		static EcuOtpClone()
		{
			HighlightBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007ACC"));
		}
	}
}
