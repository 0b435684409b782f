/*
 * Shows ten toggle buttons for the digits 0 to 9 and keeps them in step with the comma-separated
 * Keys string. A click reads the selection from Keys, changes it, writes the new string back, and
 * then Show sets each button from it. The Keys property callback also runs Show, so a change the
 * host makes to the bound value updates the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DrataVel.Controls;

/// <summary>Toggle buttons for keys 0–9 — the game only presses number keys, so that is all the
/// settings offer. Multi lets a user build a list ("2, 4, 8"); otherwise picking a digit replaces
/// the selection, with the same digit again clearing it.</summary>
public sealed class DigitKeys : UserControl
{
    /// <summary>The selection, comma-separated (bound two-way by its host). Raw — as given.</summary>
    public string Keys
    {
        get => (string)GetValue(KeysProperty);
        set => SetValue(KeysProperty, value);
    }

    public bool Multi { get; set; }

    public static readonly DependencyProperty KeysProperty = DependencyProperty.Register(
        nameof(Keys), typeof(string), typeof(DigitKeys),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((DigitKeys)d).Show()));

    private readonly ToggleButton[] digits = new ToggleButton[10];

    public DigitKeys()
    {
        UniformGrid grid = new() { Columns = 10 };
        for (int i = 0; i < 10; i++)
        {
            // Each click handler captures its own copy of the digit.
            int digit = i;
            // FindResource throws if the application's resources hold no "Tag" style.
            ToggleButton button = digits[i] = new ToggleButton
            {
                Content = i.ToString(),
                Style = (Style)Application.Current.FindResource("Tag"),
            };
            button.Click += (_, _) => Toggle(digit.ToString());
            grid.Children.Add(button);
        }
        Content = grid;
        Show();
    }

    /// <summary>
    /// Splits on commas and trims each entry, so "2,4" and "2, 4" give the same set, and null or ""
    /// gives an empty one.
    /// </summary>
    private HashSet<string> On() => (Keys ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToHashSet();

    private void Toggle(string digit)
    {
        HashSet<string> on = On();
        // In single mode, a click on 3 turns any selection containing 3 into "" and any other
        // selection into "3".
        if (Multi)
        {
            if (!on.Remove(digit)) on.Add(digit);
            // Single characters sort in digit order, so "4, 2" plus a click on 8 becomes "2, 4,
            // 8", the comma-and-space form HotbarKey accepts.
            Keys = string.Join(", ", on.OrderBy(d => d));
        }
        else
            Keys = on.Contains(digit) ? "" : digit;
        // Show runs again here because the property callback fires only when Keys actually
        // changes, while the click has already flipped the button itself.
        Show();
    }

    private void Show()
    {
        HashSet<string> on = On();
        for (int i = 0; i < 10; i++)
            digits[i].IsChecked = on.Contains(i.ToString());
    }
}
