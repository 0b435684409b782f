/*
 * Decodes the screenshot bytes into a bitmap and stacks an Image and a transparent Canvas of the
 * same scaled size in a Grid, so canvas coordinates match displayed image pixels. A left-button
 * drag on the canvas goes from OnMouseDown through OnMouseMove to OnMouseUp, and each step calls
 * UpdateSelection to stretch a rectangle that stays inside the canvas. On mouse up a rectangle of
 * at least 2 by 2 stores its centre divided by the canvas size and enables the confirm button.
 * Confirming closes with DialogResult true. Cancelling closes without it, so ShowDialog returns
 * false while SelectionCenter may still hold an earlier drag.
 */
namespace Automation
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Shapes;
    using Messages;

    /// <summary>
    /// Lets the user drag a rectangle over a screenshot to pick a screen region. The image is scaled
    /// down to fit the work area but never upscaled. The chosen region is reported as its centre,
    /// relative to the image size.
    /// </summary>
    public sealed class RegionSelectWindow : Window
    {
        /// <summary>
        /// Transparent overlay that receives the mouse events. Its Width and Height equal the
        /// displayed image size and are the divisors for the relative centre.
        /// </summary>
        private readonly Canvas canvas;
        /// <summary>
        /// Shown selection in canvas units, through Canvas.Left/Top plus Width/Height. It stays
        /// collapsed until the first mouse down.
        /// </summary>
        private readonly Rectangle selection;
        private readonly Button useButton;
        /// <summary>
        /// Anchor corner of the current drag in canvas coordinates. The opposite corner follows the
        /// pointer.
        /// </summary>
        private Point dragStart;
        /// <summary>
        /// True only between mouse down and mouse up, so moves without a pressed button are
        /// ignored.
        /// </summary>
        private bool dragging;

        /// <summary>Gets the centre of the selected region, relative to the image size.</summary>
        public Point? SelectionCenter { get; private set; }

        /// <summary>Initializes a new instance of the <see cref="RegionSelectWindow"/> class.</summary>
        /// <param name="imageBytes">Encoded image bytes of the screenshot.</param>
        public RegionSelectWindow(byte[] imageBytes)
        {
            Title = Strings.eT();
            Width = 1180.0;
            Height = 780.0;
            MinWidth = 700.0;
            MinHeight = 500.0;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(24, 27, 34));
            var bitmapImage = new BitmapImage();
            using (var stream = new MemoryStream(imageBytes))
            {
                bitmapImage.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends. Freeze then makes the bitmap immutable.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
            }
            // Scale that fits the image into the work area minus 80 by 170, capped at 1 so small
            // images are never enlarged. Example: a 1920x1040 work area and a 2560x1440 image give
            // min(1840/2560=0.719, 870/1440=0.604) = 0.604, so the image shows at about 1547x870.
            double scale = Math.Min(1.0, Math.Min((SystemParameters.WorkArea.Width - 80.0) / bitmapImage.PixelWidth, (SystemParameters.WorkArea.Height - 170.0) / bitmapImage.PixelHeight));
            double width = bitmapImage.PixelWidth * scale;
            double height = bitmapImage.PixelHeight * scale;
            // Fill at exactly the scaled size makes image pixels and canvas coordinates line up
            // one to one.
            var image = new Image
            {
                Source = bitmapImage,
                Width = width,
                Height = height,
                Stretch = Stretch.Fill
            };
            // A Transparent background, unlike a null one, makes the whole canvas hit-testable, so
            // clicks anywhere over the image start a drag.
            this.canvas = new Canvas
            {
                Width = width,
                Height = height,
                Background = Brushes.Transparent,
                Cursor = Cursors.Cross
            };
            this.selection = new Rectangle
            {
                Stroke = Brushes.Gold,
                StrokeThickness = 2.0,
                Fill = new SolidColorBrush(Color.FromArgb(48, byte.MaxValue, 214, 64)),
                Visibility = Visibility.Collapsed
            };
            // The rectangle is the canvas's only child.
            this.canvas.Children.Add(this.selection);
            this.canvas.MouseLeftButtonDown += OnMouseDown;
            this.canvas.MouseMove += OnMouseMove;
            this.canvas.MouseLeftButtonUp += OnMouseUp;
            // Both children share this Grid cell at the same size. The canvas is added after the
            // image, so it sits on top and gets the mouse.
            var grid = new Grid
            {
                Width = width,
                Height = height,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(image);
            grid.Children.Add(this.canvas);
            // Scroll bars appear only when the window is smaller than the scaled image.
            var scrollViewer = new ScrollViewer
            {
                Content = grid,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var hint = new TextBlock
            {
                Text = Strings.et(),
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(14.0, 12.0, 14.0, 10.0)
            };
            // Disabled until a drag of at least 2 by 2 sets SelectionCenter.
            this.useButton = new Button
            {
                Content = Strings.eU(),
                IsEnabled = false,
                MinWidth = 120.0,
                Padding = new Thickness(12.0, 6.0, 12.0, 6.0),
                Margin = new Thickness(6.0)
            };
            this.useButton.Click += OnUseClick;
            var cancelButton = new Button
            {
                Content = Strings.eH(),
                MinWidth = 90.0,
                Padding = new Thickness(12.0, 6.0, 12.0, 6.0),
                Margin = new Thickness(6.0)
            };
            cancelButton.Click += OnCancelClick;
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(8.0)
            };
            // Cancel is added first, so the confirm button ends up rightmost.
            buttons.Children.Add(cancelButton);
            buttons.Children.Add(this.useButton);
            var dockPanel = new DockPanel();
            DockPanel.SetDock(hint, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            // With DockPanel's default LastChildFill, the scroll viewer is added last so it fills
            // the space between the top text and the bottom buttons.
            dockPanel.Children.Add(hint);
            dockPanel.Children.Add(buttons);
            dockPanel.Children.Add(scrollViewer);
            Content = dockPanel;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and up events arriving when the pointer leaves the
            // canvas. Calling UpdateSelection with the press point collapses any earlier rectangle
            // to zero size at the click.
            this.dragStart = e.GetPosition(this.canvas);
            this.dragging = true;
            this.canvas.CaptureMouse();
            this.selection.Visibility = Visibility.Visible;
            this.UpdateSelection(e.GetPosition(this.canvas));
            e.Handled = true;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (this.dragging)
            {
                this.UpdateSelection(e.GetPosition(this.canvas));
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // An up event without a matching down on the canvas is ignored.
            if (!this.dragging)
            {
                return;
            }

            // The release point is applied before the size is measured.
            this.UpdateSelection(e.GetPosition(this.canvas));
            this.dragging = false;
            this.canvas.ReleaseMouseCapture();
            double width = this.selection.Width;
            double height = this.selection.Height;
            // Smaller drags count as clicks: the rectangle stays drawn, but SelectionCenter and
            // the button keep their earlier values. Example: Left 100 and Width 200 on an 800-wide
            // canvas give a centre X of 200 and a relative X of 0.25.
            if (width >= 2.0 && height >= 2.0)
            {
                double centerX = Canvas.GetLeft(this.selection) + width / 2.0;
                double centerY = Canvas.GetTop(this.selection) + height / 2.0;
                this.SelectionCenter = new Point(centerX / this.canvas.Width, centerY / this.canvas.Height);
                this.useButton.IsEnabled = true;
            }

            e.Handled = true;
        }

        /// <summary>Stretches the selection rectangle from the drag start to the given point, kept inside the image.</summary>
        private void UpdateSelection(Point point)
        {
            // Taking the smaller of anchor and pointer gives the top-left corner for any drag
            // direction. Clamping keeps it on the canvas, since captured positions can fall
            // outside.
            double left = Math.Clamp(Math.Min(this.dragStart.X, point.X), 0.0, this.canvas.Width);
            double top = Math.Clamp(Math.Min(this.dragStart.Y, point.Y), 0.0, this.canvas.Height);
            Canvas.SetLeft(this.selection, left);
            Canvas.SetTop(this.selection, top);
            // The right edge is the larger of anchor and pointer, kept on the canvas too, so the
            // rectangle never passes the image or the anchor. Example: on an 800-wide canvas,
            // anchor 700 and pointer 950 give left 700 and width 800 - 700 = 100; anchor 100 and
            // pointer -50 give left 0 and width 100.
            this.selection.Width = Math.Clamp(Math.Max(this.dragStart.X, point.X), 0.0, this.canvas.Width) - left;
            this.selection.Height = Math.Clamp(Math.Max(this.dragStart.Y, point.Y), 0.0, this.canvas.Height) - top;
        }

        /// <summary>Invoked when the selection is confirmed by the user.</summary>
        private void OnUseClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true makes ShowDialog return true, which tells the caller to
            // read SelectionCenter.
            DialogResult = true;
            Close();
        }

        /// <summary>Invoked when the selection is cancelled by the user.</summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // No DialogResult is set, so ShowDialog returns false.
            Close();
        }
    }
}
