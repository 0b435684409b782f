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
    using Messages;

    /// <summary>
    /// Lets the user drag a rectangle over a screenshot to pick a screen region. The image is scaled
    /// down to fit the work area but never upscaled. The chosen region is reported as its centre,
    /// relative to the image size.
    /// </summary>
    public sealed class RegionSelectWindow : System.Windows.Window
    {
        /// <summary>
        /// Transparent overlay that receives the mouse events. Its Width and Height equal the
        /// displayed image size and are the divisors for the relative centre.
        /// </summary>
        private readonly System.Windows.Controls.Canvas canvas;
        /// <summary>
        /// Shown selection in canvas units, through Canvas.Left/Top plus Width/Height. It stays
        /// collapsed until the first mouse down.
        /// </summary>
        private readonly System.Windows.Shapes.Rectangle selection;
        private readonly System.Windows.Controls.Button useButton;
        /// <summary>
        /// Anchor corner of the current drag in canvas coordinates. The opposite corner follows the
        /// pointer.
        /// </summary>
        private System.Windows.Point dragStart;
        /// <summary>
        /// True only between mouse down and mouse up, so moves without a pressed button are
        /// ignored.
        /// </summary>
        private bool dragging;

        /// <summary>Gets the centre of the selected region, relative to the image size.</summary>
        public System.Nullable<System.Windows.Point> SelectionCenter { get; private set; }

        /// <summary>Initializes a new instance of the <see cref="RegionSelectWindow"/> class.</summary>
        /// <param name="imageBytes">Encoded image bytes of the screenshot.</param>
        public RegionSelectWindow(byte[] imageBytes)
        {
            base.Title = Strings.eT();
            base.Width = 1180.0;
            base.Height = 780.0;
            base.MinWidth = 700.0;
            base.MinHeight = 500.0;
            base.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            base.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 27, 34));
            var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageBytes))
            {
                bitmapImage.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends. Freeze then makes the bitmap immutable.
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
            }
            // Scale that fits the image into the work area minus 80 by 170, capped at 1 so small
            // images are never enlarged. Example: a 1920x1040 work area and a 2560x1440 image give
            // min(1840/2560=0.719, 870/1440=0.604) = 0.604, so the image shows at about 1547x870.
            double num = System.Math.Min(1.0, System.Math.Min((System.Windows.SystemParameters.WorkArea.Width - 80.0) / (double)bitmapImage.PixelWidth, (System.Windows.SystemParameters.WorkArea.Height - 170.0) / (double)bitmapImage.PixelHeight));
            double num2 = (double)bitmapImage.PixelWidth * num;
            double num3 = (double)bitmapImage.PixelHeight * num;
            // Fill at exactly the scaled size makes image pixels and canvas coordinates line up
            // one to one.
            System.Windows.Controls.Image element = new System.Windows.Controls.Image
            {
                Source = bitmapImage,
                Width = num2,
                Height = num3,
                Stretch = System.Windows.Media.Stretch.Fill
            };
            // A Transparent background, unlike a null one, makes the whole canvas hit-testable, so
            // clicks anywhere over the image start a drag.
            System.Windows.Controls.Canvas canvas = new System.Windows.Controls.Canvas
            {
                Width = num2,
                Height = num3,
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Cross
            };
            this.canvas = canvas;
            System.Windows.Shapes.Rectangle rectangle = new System.Windows.Shapes.Rectangle
            {
                Stroke = System.Windows.Media.Brushes.Gold,
                StrokeThickness = 2.0,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(48, byte.MaxValue, 214, 64)),
                Visibility = System.Windows.Visibility.Collapsed
            };
            this.selection = rectangle;
            // The rectangle is the canvas's only child.
            this.canvas.Children.Add(rectangle);
            this.canvas.MouseLeftButtonDown += OnMouseDown;
            this.canvas.MouseMove += OnMouseMove;
            this.canvas.MouseLeftButtonUp += OnMouseUp;
            // Both children share this Grid cell at the same size. The canvas is added after the
            // image, so it sits on top and gets the mouse.
            System.Windows.Controls.Grid obj = new System.Windows.Controls.Grid
            {
                Width = num2,
                Height = num3,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            obj.Children.Add(element);
            obj.Children.Add(this.canvas);
            // Scroll bars appear only when the window is smaller than the scaled image.
            var control = new System.Windows.Controls.ScrollViewer
            {
                Content = obj,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            };
            System.Windows.Controls.TextBlock element2 = new System.Windows.Controls.TextBlock
            {
                Text = Strings.et(),
                Foreground = System.Windows.Media.Brushes.White,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(14.0, 12.0, 14.0, 10.0)
            };
            // Disabled until a drag of at least 2 by 2 sets SelectionCenter.
            System.Windows.Controls.Button button = new System.Windows.Controls.Button
            {
                Content = Strings.eU(),
                IsEnabled = false,
                MinWidth = 120.0,
                Padding = new System.Windows.Thickness(12.0, 6.0, 12.0, 6.0),
                Margin = new System.Windows.Thickness(6.0)
            };
            this.useButton = button;
            button.Click += OnUseClick;
            System.Windows.Controls.Button button2 = new System.Windows.Controls.Button
            {
                Content = Strings.eH(),
                MinWidth = 90.0,
                Padding = new System.Windows.Thickness(12.0, 6.0, 12.0, 6.0),
                Margin = new System.Windows.Thickness(6.0)
            };
            button2.Click += OnCancelClick;
            System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(8.0)
            };
            // Cancel is added first, so the confirm button ends up rightmost.
            stackPanel.Children.Add(button2);
            stackPanel.Children.Add(this.useButton);
            System.Windows.Controls.DockPanel dockPanel = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(element2, System.Windows.Controls.Dock.Top);
            System.Windows.Controls.DockPanel.SetDock(stackPanel, System.Windows.Controls.Dock.Bottom);
            // With DockPanel's default LastChildFill, the scroll viewer is added last so it fills
            // the space between the top text and the bottom buttons.
            dockPanel.Children.Add(element2);
            dockPanel.Children.Add(stackPanel);
            dockPanel.Children.Add(control);
            base.Content = dockPanel;
        }

        /// <summary>Raised for mouse down.</summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e.</param>
        private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and up events arriving when the pointer leaves the
            // canvas. Calling UpdateSelection with the press point collapses any earlier rectangle
            // to zero size at the click.
            this.dragStart = e.GetPosition(this.canvas);
            this.dragging = true;
            this.canvas.CaptureMouse();
            this.selection.Visibility = System.Windows.Visibility.Visible;
            this.UpdateSelection(e.GetPosition(this.canvas));
            e.Handled = true;
        }

        /// <summary>Raised for mouse move.</summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e.</param>
        private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this.dragging)
            {
                this.UpdateSelection(e.GetPosition(this.canvas));
            }
        }

        /// <summary>Raised for mouse up.</summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e.</param>
        private void OnMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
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
                double num = System.Windows.Controls.Canvas.GetLeft(this.selection) + width / 2.0;
                double num2 = System.Windows.Controls.Canvas.GetTop(this.selection) + height / 2.0;
                this.SelectionCenter = new System.Windows.Point(num / this.canvas.Width, num2 / this.canvas.Height);
                this.useButton.IsEnabled = true;
            }

            e.Handled = true;
        }

        /// <summary>Stretches the selection rectangle from the drag start to the given point, kept inside the image.</summary>
        /// <param name="point">point.</param>
        private void UpdateSelection(System.Windows.Point point)
        {
            // Taking the smaller of anchor and pointer gives the top-left corner for any drag
            // direction. Clamping keeps it on the canvas, since captured positions can fall
            // outside.
            double num = System.Math.Clamp(System.Math.Min(this.dragStart.X, point.X), 0.0, this.canvas.Width);
            double num2 = System.Math.Clamp(System.Math.Min(this.dragStart.Y, point.Y), 0.0, this.canvas.Height);
            System.Windows.Controls.Canvas.SetLeft(this.selection, num);
            System.Windows.Controls.Canvas.SetTop(this.selection, num2);
            // The right edge is the larger of anchor and pointer, kept on the canvas too, so the
            // rectangle never passes the image or the anchor. Example: on an 800-wide canvas,
            // anchor 700 and pointer 950 give left 700 and width 800 - 700 = 100; anchor 100 and
            // pointer -50 give left 0 and width 100.
            this.selection.Width = System.Math.Clamp(System.Math.Max(this.dragStart.X, point.X), 0.0, this.canvas.Width) - num;
            this.selection.Height = System.Math.Clamp(System.Math.Max(this.dragStart.Y, point.Y), 0.0, this.canvas.Height) - num2;
        }

        /// <summary>Invoked when the selection is confirmed by the user.</summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e.</param>
        private void OnUseClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult to true makes ShowDialog return true, which tells the caller to
            // read SelectionCenter.
            base.DialogResult = true;
            base.Close();
        }

        /// <summary>Invoked when the selection is cancelled by the user.</summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e.</param>
        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // No DialogResult is set, so ShowDialog returns false.
            base.Close();
        }
    }
}
