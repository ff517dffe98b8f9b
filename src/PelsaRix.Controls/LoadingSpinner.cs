using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PelsaRix.Controls
{
    /// <summary>
    /// A turning arc shown while work runs: visible only while <see cref="IsLoading"/> is true.
    /// </summary>
    public class LoadingSpinner : UserControl
    {
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(LoadingSpinner),
                new PropertyMetadata(false, (d, e) => ((LoadingSpinner)d).UpdateState()));

        private readonly RotateTransform _rotation = new RotateTransform();

        public LoadingSpinner()
        {
            Content = new Ellipse
            {
                Width = 32,
                Height = 32,
                Stroke = Brushes.SteelBlue,
                StrokeThickness = 4,
                StrokeDashArray = new DoubleCollection { 10, 5 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _rotation
            };
            UpdateState();
        }

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        private void UpdateState()
        {
            Visibility = IsLoading ? Visibility.Visible : Visibility.Collapsed;
            var spin = IsLoading
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
                : null;
            _rotation.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
    }
}
