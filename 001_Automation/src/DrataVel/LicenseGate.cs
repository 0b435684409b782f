/*
 * The client's licence gate. A start needs the launch pass the Launcher hands over, then a valid
 * stored licence; with an invalid one a small window shows why and this machine's id and takes a
 * code for LicenseStore.Activate, until a code is accepted or the user gives up. Nothing passes
 * without a valid code.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Automation;
using Messages;

namespace DrataVel;

public static class LicenseGate
{
    /// <summary>Null when this start has no valid launch pass; otherwise the stored licence's check.</summary>
    public static LicenseStore.LicenseCheckResult? Check() =>
        LaunchToken.Verify(Environment.GetEnvironmentVariable(LaunchToken.LaunchPassVariable)) ? LicenseStore.Load() : null;

    /// <summary>Gives a child process of this program a fresh launch pass.</summary>
    public static void PassLicenseTo(ProcessStartInfo start) =>
        start.Environment[LaunchToken.LaunchPassVariable] = LaunchToken.Create();

    /// <summary>The valid licence, or null when the program must end.</summary>
    public static License2? Pass()
    {
        var check = Check();
        if (check is null)
        {
            MessageBox.Show("Start DrataVel from its Launcher.", Strings.bZ(), MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        while (!check.IsValid)
        {
            var window = new ActivationWindow(check.Message);
            if (window.ShowDialog() != true)
                return null;
            check = window.Accepted!;
        }
        return check.License;
    }

    /// <summary>Shows why the licence isn't valid and this machine's id, and takes a code.</summary>
    private sealed class ActivationWindow : Window
    {
        public LicenseStore.LicenseCheckResult? Accepted { get; private set; }

        public ActivationWindow(string message)
        {
            Title = Strings.bZ();
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var why = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new Thickness(0, 0, 0, 10) };
            var machine = new TextBox { Text = License2.GetMachineId(), IsReadOnly = true, Margin = new Thickness(0, 0, 0, 10) };
            var code = new TextBox { MinWidth = 420, Margin = new Thickness(0, 0, 0, 10) };
            var activate = new Button { Content = "Activate", IsDefault = true, MinWidth = 90, Margin = new Thickness(6, 0, 0, 0) };
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };
            activate.Click += (_, _) =>
            {
                var result = LicenseStore.Activate(code.Text);
                if (!result.IsValid)
                {
                    why.Text = result.Message;
                    return;
                }
                Accepted = result;
                DialogResult = true;
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(cancel);
            buttons.Children.Add(activate);
            var layout = new StackPanel { Margin = new Thickness(14) };
            layout.Children.Add(why);
            layout.Children.Add(new TextBlock { Text = "This machine's id:" });
            layout.Children.Add(machine);
            layout.Children.Add(new TextBlock { Text = "Licence code:" });
            layout.Children.Add(code);
            layout.Children.Add(buttons);
            Content = layout;
            Loaded += (_, _) => code.Focus();
        }
    }
}
