/*
 * Shows a borderless modal list of titled rows; the static Show method is the only way to build
 * one. It picks an owner or centres the window on screen, then blocks until OK closes it.
 */
namespace DrataVel;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

/// <summary>
/// Modal window listing titled rows under a heading, with an optional hint
/// and an OK button. The window can be dragged by its border.
/// </summary>
public partial class NoticeWindow : Window
{
    private NoticeWindow(string heading, IEnumerable<Item> items, string hint)
    {
        InitializeComponent();
        Heading.Text = heading;
        // The rows are copied to a list, so the sequence is enumerated only once.
        Items.ItemsSource = items.ToList();
        Hint.Text = hint;
        Hint.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows the list as a modal window: owned by the main window when it is
    /// visible, screen-centred otherwise, and returns after it is closed.
    /// </summary>
    public static void Show(string heading, IEnumerable<Item> items, string hint = "")
    {
        var view = new NoticeWindow(heading, items, hint);
        var owner = Application.Current?.MainWindow;
        // A main window that is not visible is not used as owner; the dialog centres on the screen
        // instead.
        if (owner is { IsVisible: true })
            view.Owner = owner;
        else
            view.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        view.ShowDialog();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so it is only called while the button is still
        // pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>One row: a title and a path.</summary>
    public sealed record Item(string Title, string Path);
}
