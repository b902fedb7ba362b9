/*
 * Shows a loading overlay on a window: a half-transparent black mask spanning the window's root
 * Grid, with a white rounded box holding a spinning image and a message. One shared instance
 * tracks whether the overlay is up, so repeated Show calls are ignored until Hide removes it. Each
 * Show builds fresh controls. The overlay appears only when the window's Content is a Grid.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System;

namespace RalviTia.common
{
    public class LoadingHelper
    {
        private Grid _gridLoading;
        private Image _imgLoading;
        private Label _labLoading;
        /// <summary>
        /// True between a Show and the following Hide; it keeps overlays from stacking.
        /// </summary>
        private bool _isVisible;
        /// <summary>
        /// Lazy creates the single instance on first access with thread-safe initialization.
        /// </summary>
        private static readonly Lazy<LoadingHelper> _instance =
            new Lazy<LoadingHelper>(() => new LoadingHelper());

        public static LoadingHelper Instance => _instance.Value;

        private LoadingHelper()
        {
            _isVisible = false;
        }

        public void Show(Window parentWindow, string message = "Logging in")
        {
            if (_isVisible)
                return;

            // Alpha 127 out of 255 gives roughly half-opaque black over the window.
            var mask = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(127, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            _gridLoading = mask;

            // A high z-index keeps the mask above sibling children with lower values.
            Panel.SetZIndex(_gridLoading, 999); 

            // When Content is not a Grid, nothing is added to the window, but the visible state
            // below is still set.
            var mainGrid = parentWindow.Content as Grid;
            if (mainGrid != null)
            {
                // Spanning every row and column makes the mask cover the whole Grid; a Grid with
                // no definitions has one implicit cell and needs no span.
                var rowCount = mainGrid.RowDefinitions.Count;
                if (rowCount > 0)
                    Grid.SetRowSpan(_gridLoading, rowCount);

                var colCount = mainGrid.ColumnDefinitions.Count;
                if (colCount > 0)
                    Grid.SetColumnSpan(_gridLoading, colCount);

                mainGrid.Children.Add(_gridLoading);
            }

            var border = new Border
            {
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Width = 160,
                Height = 120,
                Background = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            _imgLoading = new Image
            {
                Width = 40,
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _imgLoading.Source = new BitmapImage(
                new System.Uri("pack://application:,,,/image/ic_loading.png"));

            // A centre origin makes the rotation spin the image about its middle.
            _imgLoading.RenderTransformOrigin = new Point(0.5, 0.5);

            _labLoading = new Label
            {
                Content = message,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Microsoft YaHei"),
                FontSize = 14,
                IsHitTestVisible = false
            };

            stack.Children.Add(_imgLoading);
            stack.Children.Add(_labLoading);
            border.Child = stack;

            _gridLoading.Children.Add(border);

            // Started after the image exists, since StartRotation returns early while _imgLoading
            // is null.
            StartRotation();

            _gridLoading.Visibility = Visibility.Visible;
            _isVisible = true;
        }

        /// <summary>
        /// Removes the mask from the window passed here, so this should be the same window that was
        /// given to Show.
        /// </summary>
        public void Hide(Window parentWindow)
        {
            if (!_isVisible)
                return;

            var mainGrid = parentWindow.Content as Grid;
            if (mainGrid != null && _gridLoading != null)
            {
                mainGrid.Children.Remove(_gridLoading);
            }

            _isVisible = false;
            StopRotation();
        }

        private void StartRotation()
        {
            if (_imgLoading == null)
                return;

            var rt = new RotateTransform();
            _imgLoading.RenderTransform = rt;

            var doubleAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };
            // Animates the angle from 0 to 360 degrees each second, repeating until StopRotation.
            rt.BeginAnimation(RotateTransform.AngleProperty, doubleAnimation);
        }

        private void StopRotation()
        {
            if (_imgLoading == null)
                return;

            // Detaching the animated RotateTransform stops the visible spin.
            _imgLoading.RenderTransform = null;
        }
    }
}
