using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelsaRix.Client.Controls;
using PelsaRix.Client.Helper;
using PelsaRix.Client.ViewModels.OriFiles;
using System.Windows.Data;

namespace PelsaRix.Client.Views.OriFiles
{
	public partial class DamosCalibrationPage : UserControl
	{
		private readonly DamosCalibrationViewModel _viewModel;

		public DamosCalibrationPage()
		{
			InitializeComponent();
			_viewModel = new DamosCalibrationViewModel();
			DataContext = _viewModel;
			Loaded += delegate
			{
				_viewModel.RefreshSessionExpiredState();
				LogVisualTree();
			};
		}

		private void LogVisualTree()
		{
			AppLogger.Log("--- START RUNTIME VISUAL TREE INSPECTION ---");
			List<LoadingOverlay> overlays = new List<LoadingOverlay>();
			FindOverlays(this, overlays);
			AppLogger.Log($"Found {overlays.Count} LoadingOverlay instances in the visual tree.");
			int instanceNumber = 1;
			foreach (LoadingOverlay item in overlays)
			{
				string overlayName = ((!string.IsNullOrEmpty(item.Name)) ? item.Name : "(Unnamed)");
				Visibility visibility = item.Visibility;
				string dataContextTypeName = item.DataContext?.GetType().Name ?? "null";
				string isActiveBindingPath = BindingOperations.GetBinding(item, LoadingOverlay.IsActiveProperty)?.Path?.Path ?? "None";
				string visibilityBindingPath = BindingOperations.GetBinding(item, UIElement.VisibilityProperty)?.Path?.Path ?? "None";
				AppLogger.Log($"Instance {instanceNumber}: Name={overlayName}, Visibility={visibility}, DataContext={dataContextTypeName}");
				AppLogger.Log($"Instance {instanceNumber} Bindings: IsActive -> {isActiveBindingPath}, Visibility -> {visibilityBindingPath}");
				instanceNumber++;
			}
			AppLogger.Log("--- END RUNTIME VISUAL TREE INSPECTION ---");
		}

		private void FindOverlays(DependencyObject parent, List<LoadingOverlay> overlays)
		{
			if (parent == null)
			{
				return;
			}
			int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < childrenCount; i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(parent, i);
				if (child is LoadingOverlay item)
				{
					overlays.Add(item);
				}
				FindOverlays(child, overlays);
			}
		}
	}
}
