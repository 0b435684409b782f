/*
 * The client's start: moves legacy data, builds the WPF application with the theme its controls
 * look up, passes the licence gate, then opens the profile's window when started with
 * Strings.Fb() + an id (as the profile list launches one) unless it is open already, otherwise the
 * profile list. The rest of the program reads the licence's kind and the open profile's name from
 * here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Automation;
using DrataVel.Shared;
using Messages;

namespace DrataVel;

public static class App
{
    /// <summary>Whether the licence is a developer's.</summary>
    public static bool IsDeveloper { get; set; }

    /// <summary>The name of the profile this window shows, or null in the profile list.</summary>
    public static string? ProfileName { get; set; }

    [STAThread]
    public static int Main(string[] args)
    {
        StoragePaths.MigrateLegacyData();
        // Nothing ends the program while the gate's windows come and go; the first real window does.
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        application.Resources.MergedDictionaries.Add(Theme());
        if (LicenseGate.Pass() is not { } license)
            return 1;
        IsDeveloper = license.Edition == LicenseKind.Developer;
        application.ShutdownMode = ShutdownMode.OnMainWindowClose;
        if (ProfileIdFrom(args) is not { } id)
            return application.Run(new ProfileManagerWindow());
        // A profile that is already open is brought forward instead of opened twice.
        if (ProfileSession.Start(id) is not { } session)
        {
            StatusNotifier.BringToFront(MainWindow.TitleFor(ProfileName!));
            return 0;
        }
        return application.Run(new MainWindow(session));
    }

    /// <summary>The profile id the program was started for, or null for the profile list.</summary>
    public static string? ProfileIdFrom(string[] args) =>
        args.FirstOrDefault(a => a.StartsWith(Strings.Fb()) && a.Length > Strings.Fb().Length)?[Strings.Fb().Length..];

    /// <summary>The resources the windows and controls look up: the toggle styles and the accent brush.</summary>
    private static ResourceDictionary Theme()
    {
        var accent = new SolidColorBrush(Color.FromRgb(0x3D, 0x8B, 0xFD));
        var toggle = new Style(typeof(ToggleButton));
        toggle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2)));
        toggle.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 28.0));
        var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Control.BorderBrushProperty, accent));
        toggle.Triggers.Add(on);
        return new ResourceDictionary
        {
            ["Accent"] = accent,
            ["Tag"] = toggle,
            ["Chip"] = toggle,
            [Strings.ew()] = toggle,
        };
    }
}
