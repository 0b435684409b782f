/*
 * Brings a window of this program, found by its title, to the front (a minimised one is restored).
 */
using System.Runtime.InteropServices;

namespace Automation;

public static class StatusNotifier
{
    private const int SwRestore = 9;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string windowName);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    public static void BringToFront(string title)
    {
        var window = FindWindow(null, title);
        if (window == IntPtr.Zero)
            return;
        if (IsIconic(window))
            ShowWindow(window, SwRestore);
        SetForegroundWindow(window);
    }
}
