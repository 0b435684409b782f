/*
 * Builds a touch picker that keeps a hotkey in the Key string as an optional Control or Alt prefix
 * followed by one digit, and draws an animated connector between the chosen chips. Chip clicks
 * call Choose, which writes Key and calls ShowKey. Outside changes to Key reach ShowKey through
 * the property callback. ShowKey sets every chip's checked state and then calls PlaceLine.
 * PlaceLine measures the two chosen chips, stores the Y ends and sets the two private X
 * properties, whose change callbacks call DrawLine on each value and each animation frame.
 * _pendingModifier keeps a chosen modifier alive while Key holds no digit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DrataVel.Controls;

/// <summary>
/// A key choice made by touch instead of a keyboard: three toggle-buttons choose the modifier --
/// none, Control, Alt -- and ten more the digit, and a line links the two choices. The
/// value is a <see cref="KeyInputs.KeySpec"/> -- the string the whole framework already speaks.
/// </summary>
public sealed class KeyPicker : UserControl
{
    /// <summary>The picked key, as a <see cref="KeyInputs.KeySpec"/> string.</summary>
    public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(
            nameof(Key),
            typeof(string),
            typeof(KeyPicker),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (picker, _) => ((KeyPicker)picker).ShowKey())
    );

    /// <summary>
    /// When true, tapping the digit that is already lit clears Key instead of keeping it. The
    /// default is true.
    /// </summary>
    public static readonly DependencyProperty AllowEmptyProperty = DependencyProperty.Register(
            nameof(AllowEmpty),
            typeof(bool),
            typeof(KeyPicker),
            new PropertyMetadata(true)
    );

    /// <summary>
    /// X of the connector's top end, kept as a dependency property so it can be animated. Each
    /// change, including every animation frame, redraws the path.
    /// </summary>
    private static readonly DependencyProperty LineFromXProperty = DependencyProperty.Register(
            "LineFromX",
            typeof(double),
            typeof(KeyPicker),
            new PropertyMetadata(0d, (picker, _) => ((KeyPicker)picker).DrawLine())
    );

    private static readonly DependencyProperty LineToXProperty = DependencyProperty.Register(
            "LineToX",
            typeof(double),
            typeof(KeyPicker),
            new PropertyMetadata(0d, (picker, _) => ((KeyPicker)picker).DrawLine())
    );

    /// <summary>
    /// Array position is the modifier code used throughout: 0 for none, 1 for Control, 2 for Alt.
    /// </summary>
    private static readonly string[] Modifiers = { "-", "Ctrl", "Alt" };
    private static readonly Duration SlideTime = TimeSpan.FromMilliseconds(150);

    private readonly ToggleButton[] _mods = new ToggleButton[3];
    private readonly ToggleButton[] _digits = new ToggleButton[10];
    private readonly Grid _area = new();
    private readonly Path _line;
    /// <summary>
    /// Blocks a nested ShowKey while the chip states are being set.
    /// </summary>
    private bool _showing;
    /// <summary>
    /// Y ends of the line, measured by PlaceLine and read by DrawLine. Unlike the X ends, they are
    /// set directly and never animated.
    /// </summary>
    private double _lineTop;
    private double _lineBottom;
    private const double RowGap = 12d;
    private const double ButtonInset = 1.5d;
    private const double CornerRadius = 5d;
    // Which modifier is down without a digit too.
    private int _pendingModifier;

    /// <summary>The picked key, as a <see cref="KeyInputs.KeySpec"/> string.</summary>
    public string Key
    {
        get => (string)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public bool AllowEmpty
    {
        get => (bool)GetValue(AllowEmptyProperty);
        set => SetValue(AllowEmptyProperty, value);
    }

    public KeyPicker()
    {
        StackPanel stack = new();
        UniformGrid mods = new()
        {
            Columns = 3,
            Margin = new Thickness(0, 0, 0, RowGap)
        };
        for (int i = 0; i < _mods.Length; i++)
        {
            // A per-iteration copy, because a for loop shares its variable and every lambda would
            // otherwise see the final index.
            int modifier = i;
            ToggleButton mod = new()
            {
                Content = Modifiers[i],
                Style = (Style)Application.Current.FindResource("Chip")
            };
            // Passes the current digit along, so switching modifier with no digit chosen only
            // records the pending modifier and leaves Key empty.
            mod.Click += (_, _) => Choose(modifier, Digit());
            mods.Children.Add(mod);
            _mods[i] = mod;
        }

        UniformGrid digits = new() { Columns = 10 };
        for (int i = 0; i < _digits.Length; i++)
        {
            char digit = (char)('0' + i);
            ToggleButton button = new()
            {
                Content = i.ToString(),
                Style = (Style)Application.Current.FindResource("Chip")
            };
            // Tapping the lit digit again passes null when AllowEmpty is set. For example, if Key
            // ends in 5 and 5 is tapped, Key becomes empty while the modifier stays pending.
            button.Click += (_, _) => Choose(Modifier(), Digit() == digit && AllowEmpty ? null : digit);
            digits.Children.Add(button);
            _digits[i] = button;
        }

        stack.Children.Add(mods);
        stack.Children.Add(digits);

        // The path sits in the same Grid cell on top of the chips. It is not hit-testable, so taps
        // pass through to the buttons.
        _line = new Path
        {
            Stroke = (Brush)Application.Current.FindResource("Accent"),
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };

        _area.Children.Add(stack);
        _area.Children.Add(_line);
        // A resize moves the line to the new chip positions at once, without sliding.
        _area.SizeChanged += (_, _) => PlaceLine(false);
        Content = _area;
        ShowKey();
    }

    /// <summary>
    /// A prefix in Key wins over the pending modifier. For example, an empty Key after choosing Alt
    /// with no digit returns 2.
    /// </summary>
    private int Modifier()
    {
        if (Key?.StartsWith(KeyInputs.KeySpec.ControlPrefix, StringComparison.OrdinalIgnoreCase) == true)
        {
            return 1;
        }

        return Key?.StartsWith(KeyInputs.KeySpec.AltPrefix, StringComparison.OrdinalIgnoreCase) == true
                ? 2
                : _pendingModifier;
    }

    /// <summary>
    /// Yields the last character only when it is a digit, so a null or empty Key gives null.
    /// </summary>
    private char? Digit()
    {
        string value = Key;
        return value?.Length > 0 && char.IsDigit(value[^1])
                ? value[^1]
                : null;
    }

    /// <summary>
    /// A null digit empties Key even when a modifier is chosen, but the modifier survives in
    /// _pendingModifier. Choosing 2 and '7' gives AltPrefix followed by "7".
    /// </summary>
    private void Choose(int modifier, char? digit)
    {
        _pendingModifier = modifier;
        string prefix = modifier == 1
                ? KeyInputs.KeySpec.ControlPrefix
                : modifier == 2
                        ? KeyInputs.KeySpec.AltPrefix
                        : string.Empty;
        Key = digit == null
                ? string.Empty
                : prefix + digit;
        ShowKey();
    }

    private void ShowKey()
    {
        if (_showing)
        {
            return;
        }

        _showing = true;
        int modifier = Modifier();
        char? digit = Digit();
        for (int i = 0; i < _mods.Length; i++)
        {
            _mods[i].IsChecked = i == modifier;
        }

        for (int i = 0; i < _digits.Length; i++)
        {
            // Compares the char with an int code. A null digit matches nothing, so every digit
            // chip is turned off.
            _digits[i].IsChecked = digit == '0' + i;
        }

        _showing = false;
        // Chips that were not on screen have no measured height yet, so the picture comes later.
        PlaceLine(true);
    }

    /*
	 * The line runs from the bottom of the modifier down to the top of the digit.
	 */
    private void PlaceLine(bool slide)
    {
        if (_line == null)
        {
            return;
        }

        char? digit = Digit();
        // Hidden when there is no digit or before the area has been laid out.
        if (digit == null || _area.ActualWidth <= 0d)
        {
            _line.Visibility = Visibility.Collapsed;
            return;
        }

        ToggleButton modifier = _mods[Modifier()];
        ToggleButton key = _digits[digit.Value - '0'];
        // Chips not yet measured have zero width, so the line stays hidden until a later
        // SizeChanged.
        if (modifier.ActualWidth <= 0d || key.ActualWidth <= 0d)
        {
            _line.Visibility = Visibility.Collapsed;
            return;
        }

        // Points sit 1.5 units inside the modifier's bottom edge and the digit's top edge, in
        // _area coordinates.
        Point modifierCenter = modifier.TranslatePoint(new Point(modifier.ActualWidth / 2d, modifier.ActualHeight - ButtonInset), _area);
        Point digitCenter = key.TranslatePoint(new Point(key.ActualWidth / 2d, ButtonInset), _area);
        _lineTop = modifierCenter.Y;
        _lineBottom = digitCenter.Y;
        // Animate X only after the first position: the start point of an animation is its old end.
        bool moved = _line.Visibility == Visibility.Visible;
        // Slides only when asked and when the line was already visible.
        Slide(LineFromXProperty, modifierCenter.X, slide && moved);
        Slide(LineToXProperty, digitCenter.X, slide && moved);
        _line.Visibility = Visibility.Visible;
        DrawLine();
    }

    /// <summary>
    /// Without animation, clearing the running animation first lets the new base value show;
    /// otherwise the old animation would keep overriding it.
    /// </summary>
    private void Slide(DependencyProperty property, double to, bool animate)
    {
        if (!animate)
        {
            BeginAnimation(property, null);
            SetValue(property, to);
            return;
        }

        // With no From, the animation starts from the current, possibly mid-slide, value and eases
        // out over 150 ms.
        BeginAnimation(property, new DoubleAnimation(to, SlideTime)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    private void DrawLine()
    {
        if (_line == null)
        {
            return;
        }

        double fromX = (double)GetValue(LineFromXProperty);
        double toX = (double)GetValue(LineToXProperty);
        double top = _lineTop;
        double bottom = _lineBottom;
        double middle = (top + bottom) / 2d;
        double span = toX - fromX;
        // The corner radius is capped at 5 and at half the horizontal and vertical distances. For
        // top 40, bottom 52 and span 30 it is min(5, 15, 6) = 5; with a span of 4 it drops to 2.
        double bend = Math.Min(CornerRadius, Math.Min(Math.Abs(span) / 2d, (bottom - top) / 2d));

        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(new Point(fromX, top), false, false);
            // A nearly vertical run, or a corner too small to draw, becomes one straight segment.
            if (Math.Abs(span) < 1d || bend < 0.5)
            {
                context.LineTo(new Point(toX, bottom), true, true);
            }
            else
            {
                double direction = Math.Sign(span);
                // The path goes down to just above the midline, curves toward the digit side given
                // by direction, runs across, curves down, and ends at the digit.
                context.LineTo(new Point(fromX, middle - bend), true, true);
                context.QuadraticBezierTo(new Point(fromX, middle), new Point(fromX + direction * bend, middle), true, true);
                context.LineTo(new Point(toX - direction * bend, middle), true, true);
                context.QuadraticBezierTo(new Point(toX, middle), new Point(toX, middle + bend), true, true);
                context.LineTo(new Point(toX, bottom), true, true);
            }
        }

        // Frozen before it is assigned, so the geometry cannot change after it is drawn.
        geometry.Freeze();
        _line.Data = geometry;
    }
}
