/*
 * A profile's window: the game in a FrameRateBrowser on the address in the profile's settings,
 * and the parts that read and drive it (the page's reports, keyboard and mouse input, frame
 * statistics and the minimap tracker), all stopped when the window closes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Browser;
using Automation;
using Messages;

namespace DrataVel;

public sealed class MainWindow : Window
{
    private readonly ProfileSession session;
    private readonly FrameRateBrowser browser;
    private readonly CancellationTokenSource stop = new();

    public MainWindow(ProfileSession session)
    {
        this.session = session;
        Title = TitleFor(DrataVel.App.ProfileName!);
        Width = 1280;
        Height = 800;
        browser = new FrameRateBrowser(session.Settings.GameAddress);
        Content = browser;
        var overlay = new OverlayBridge(browser);
        Input = new BrowserInput(() => browser.GetBrowser()?.GetHost(), browser.GetBrowser);
        new FrameStatsReporter(browser, null, null).StartPolling(stop.Token);
        new MinimapTracker(overlay, CaptureAsync, () => browser.IsBrowserInitialized).Start(stop.Token);
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            stop.Cancel();
            session.Dispose();
        };
    }

    /// <summary>Keys and clicks for the game page.</summary>
    public BrowserInput Input { get; }

    /// <summary>The title of a profile's window, by which the profile list finds it.</summary>
    public static string TitleFor(string name) => name + " — " + Strings.bZ();

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (session.FailureMessage is { } message)
            MessageBox.Show(this, message, Strings.bZ());
        try
        {
            while (!await browser.TryConnectAsync())
                await Task.Delay(1000, stop.Token);
            session.PageUp();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>A part of the browser's picture, given in its own coordinates, as BGRA pixels.</summary>
    private Task<ScreenImage> CaptureAsync(double left, double top, double width, double height) =>
        Dispatcher.InvokeAsync(() =>
        {
            var dpi = VisualTreeHelper.GetDpi(browser);
            var picture = new RenderTargetBitmap((int)Math.Ceiling(browser.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(browser.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            picture.Render(browser);
            var x = Math.Clamp((int)(left * dpi.DpiScaleX), 0, picture.PixelWidth);
            var y = Math.Clamp((int)(top * dpi.DpiScaleY), 0, picture.PixelHeight);
            var region = new Int32Rect(x, y, Math.Min((int)(width * dpi.DpiScaleX), picture.PixelWidth - x), Math.Min((int)(height * dpi.DpiScaleY), picture.PixelHeight - y));
            var pixels = new byte[region.Width * region.Height * 4];
            if (pixels.Length > 0)
                picture.CopyPixels(region, pixels, region.Width * 4, 0);
            return new ScreenImage(pixels, region.Width, region.Height, x / dpi.DpiScaleX, y / dpi.DpiScaleY, region.Width / dpi.DpiScaleX, region.Height / dpi.DpiScaleY);
        }).Task;
}
