/*
 * Lets the user mark a region of a captured picture and a point inside it. The picture is shrunk
 * by one scale factor to fit the work area, and every mouse position is divided by that factor
 * before it is stored in SelectedRect or Anchor, so results are in image pixels. A drag draws the
 * band, a click without movement places the anchor, and every release refreshes the hint and the
 * Apply button. When a region is supplied, the band is fixed from the start and only anchor clicks
 * change anything.
 */
namespace Automation;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

/// <summary>
/// Shows a captured picture scaled to the screen. The user drags a selection
/// over it, clicks an anchor point inside the selection and names it. When
/// opened with an existing selection, the band is pre-drawn, only the anchor
/// can be set and the name cannot be changed.
/// </summary>
public sealed class CropWindow : Window
{
    private readonly BitmapSource _source;
    private readonly Canvas _canvas;
    private readonly Rectangle _selection;
    private readonly Ellipse _anchorMarker;
    private readonly TextBox _pictureName;
    private readonly Button _applyButton;
    private readonly TextBlock _hint;
    /// <summary>
    /// Display scale, at most 1 so the picture is never enlarged; an image pixel is a canvas unit
    /// divided by this value.
    /// </summary>
    private readonly double _scale;
    /// <summary>
    /// True when an existing region was passed in; the drag handlers then leave the band alone.
    /// </summary>
    private readonly bool _fixedRegion;
    private Point _dragStart;
    private bool _dragging;

    /// <summary>The selected region, in image pixels.</summary>
    public Int32Rect SelectedRect { get; private set; }

    /// <summary>
    /// The clicked point, in image pixels relative to the selection;
    /// <c>null</c> until a point inside the selection has been clicked.
    /// </summary>
    public Point? Anchor { get; private set; }

    /// <summary>The name typed for the picture, trimmed.</summary>
    public string EnteredName => _pictureName.Text.Trim();

    public CropWindow(BitmapSource image, Int32Rect? existing, string name)
    {
        _source = image;
        _fixedRegion = existing is not null;
        Title = existing is null ? Messages.Strings.ef() : Messages.Strings.eF() + name;
        Width = 1200;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(24, 27, 34));
        // Leaves 80 units across and 220 down for the frame, hint and bottom bar. Example: a 1920
        // by 1040 work area and a 2560 by 1440 image give min(1, 1840/2560 = 0.72, 820/1440 =
        // 0.57) = 0.57, so the canvas is about 1458 by 820.
        _scale = Math.Min(1.0, Math.Min((SystemParameters.WorkArea.Width - 80) / image.PixelWidth,
            (SystemParameters.WorkArea.Height - 220) / image.PixelHeight));
        var width = image.PixelWidth * _scale;
        var height = image.PixelHeight * _scale;

        _canvas = new Canvas
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            Cursor = Cursors.Cross,
        };
        _canvas.Children.Add(new Image { Source = image, Width = width, Height = height, Stretch = Stretch.Fill });
        _selection = new Rectangle
        {
            Stroke = Brushes.Gold,
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(30, 255, 214, 64)),
            Visibility = Visibility.Collapsed,
        };

        _anchorMarker = new Ellipse { Width = 14, Height = 14, Stroke = Brushes.Red, StrokeThickness = 3, Visibility = Visibility.Collapsed };
        _canvas.Children.Add(_selection);
        _canvas.Children.Add(_anchorMarker);
        // Capturing the mouse keeps move and release events coming to the canvas while the pointer
        // is outside it during a drag.
        _canvas.MouseLeftButtonDown += (_, e) => { _dragStart = e.GetPosition(_canvas); _dragging = true; _canvas.CaptureMouse(); e.Handled = true; };
        _canvas.MouseMove += (_, e) =>
        {
            if (!_dragging || _fixedRegion)
                return;
            var now = e.GetPosition(_canvas);
            if (Math.Abs(now.X - _dragStart.X) + Math.Abs(now.Y - _dragStart.Y) < 6)
                return; // not a drag yet: a single click is not a selection.
            // The corner takes the smaller of each coordinate, so dragging up or left draws the
            // band as well as dragging down or right.
            Canvas.SetLeft(_selection, Math.Min(_dragStart.X, now.X));
            Canvas.SetTop(_selection, Math.Min(_dragStart.Y, now.Y));
            _selection.Width = Math.Abs(now.X - _dragStart.X);
            _selection.Height = Math.Abs(now.Y - _dragStart.Y);
            _selection.Visibility = Visibility.Visible;

            // A redrawn band clears the anchor.
            Anchor = null; _anchorMarker.Visibility = Visibility.Collapsed;
        };
        _canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (!_dragging)
                return;

            _dragging = false;
            _canvas.ReleaseMouseCapture();
            // Uses the same 6-unit Manhattan threshold as the move handler to tell a drag from a
            // click.
            var moved = Math.Abs(e.GetPosition(_canvas).X - _dragStart.X)
                      + Math.Abs(e.GetPosition(_canvas).Y - _dragStart.Y) >= 6;
            if (moved && !_fixedRegion)
            {
                // Converts the band back to image pixels and rounds; with scale 0.5, a band at
                // left 100 and 300 wide becomes x 200, width 600. The origin is clamped inside the
                // image, the size loses what lay before the left or top edge, and it is cut so the
                // rectangle ends at the image edge.
                var x = (int)Math.Round(Canvas.GetLeft(_selection) / _scale);
                var y = (int)Math.Round(Canvas.GetTop(_selection) / _scale);
                var w = (int)Math.Round(_selection.Width / _scale) + Math.Min(x, 0);
                var h = (int)Math.Round(_selection.Height / _scale) + Math.Min(y, 0);
                x = Math.Clamp(x, 0, image.PixelWidth - 1);
                y = Math.Clamp(y, 0, image.PixelHeight - 1);
                SelectedRect = new Int32Rect(x, y, Math.Min(w, image.PixelWidth - x), Math.Min(h, image.PixelHeight - y));
            }
            else if (!moved && _selection.Visibility == Visibility.Visible)
            {
                // A single click inside the selection sets the anchor.
                var px = e.GetPosition(_canvas).X / _scale - SelectedRect.X;
                var py = e.GetPosition(_canvas).Y / _scale - SelectedRect.Y;

                // The anchor is kept in image pixels relative to the region's top-left corner, and
                // the edges count as inside. Example: with scale 0.5 and the region at x 200, a
                // click at canvas x 150 gives px = 300 − 200 = 100.
                if (px >= 0 && py >= 0 && px <= SelectedRect.Width && py <= SelectedRect.Height)
                {
                    Anchor = new Point(px, py);
                    // The 14-unit marker is shifted by half its size so that its centre sits on
                    // the click.
                    Canvas.SetLeft(_anchorMarker, e.GetPosition(_canvas).X - 7);
                    Canvas.SetTop(_anchorMarker, e.GetPosition(_canvas).Y - 7);
                    _anchorMarker.Visibility = Visibility.Visible;
                }
            }
            UpdateButtons();
            e.Handled = true;
        };

        if (existing is { } rect)
        {
            // A supplied region is taken as given and drawn at display scale; because the drag
            // handlers skip this mode, it stays fixed.
            SelectedRect = rect;
            Canvas.SetLeft(_selection, rect.X * _scale);
            Canvas.SetTop(_selection, rect.Y * _scale);
            _selection.Width = rect.Width * _scale;
            _selection.Height = rect.Height * _scale;
            _selection.Visibility = Visibility.Visible;
        }

        _hint = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 12, 14, 8) };
        _pictureName = new TextBox { Text = name ?? Messages.Strings.CM(), MinWidth = 200, Margin = new Thickness(6), Padding = new Thickness(6, 3, 6, 3), IsEnabled = existing is null };
        // Subscribed after the initial Text is set, so no update runs before _applyButton exists
        // on the next line.
        _pictureName.TextChanged += (_, _) => UpdateButtons();
        _applyButton = new Button { Content = existing is null ? Messages.Strings.eg() : Messages.Strings.eG(), IsEnabled = false, MinWidth = 130, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(6) };
        // DialogResult true tells the caller to read SelectedRect, Anchor and EnteredName; Cancel
        // only closes, so ShowDialog returns false.
        _applyButton.Click += (_, _) => { DialogResult = true; Close(); };
        var cancel = new Button { Content = Messages.Strings.eH(), MinWidth = 90, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(6) };
        cancel.Click += (_, _) => Close();

        var bottom = new DockPanel { Margin = new Thickness(8) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(cancel);
        buttons.Children.Add(_applyButton);
        // Docked right and added first, so the buttons keep their width and the name row takes the
        // space that is left.
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(new TextBlock { Text = Messages.Strings.eh(), Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6) });
        nameRow.Children.Add(_pictureName);
        bottom.Children.Add(nameRow);

        var layout = new DockPanel();
        DockPanel.SetDock(_hint, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        layout.Children.Add(_hint);
        layout.Children.Add(bottom);
        layout.Children.Add(new ScrollViewer { Content = _canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = layout;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // The 20-pixel minimum is in image pixels, so a region 20 or fewer pixels wide or high
        // counts as no selection.
        var selected = _selection.Visibility == Visibility.Visible && SelectedRect.Width > 20 && SelectedRect.Height > 20;
        _hint.Text = !selected
            ? Messages.Strings.ej()
            : !Anchor.HasValue
            ? Messages.Strings.eJ()
            : _fixedRegion ? Messages.Strings.ei()
            : Messages.Strings.eI();
        // Apply needs a region, an anchor and a non-empty trimmed name.
        _applyButton.IsEnabled = selected && Anchor.HasValue && EnteredName.Length > 0;
    }
}
