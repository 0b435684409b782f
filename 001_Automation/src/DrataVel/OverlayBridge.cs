/*
 * The game page's reports to the program. The page posts JSON through the browser's
 * JavascriptMessageReceived; a report may carry the game canvas's rectangle ("canvas": left, top,
 * width, height) and the game view ("status", "riding", "rideWhy"). The last of each is kept,
 * the view with the time it arrived, and SendIdleState asks the page for a fresh view.
 */
using System.Text.Json;
using Automation;
using CefSharp;

namespace DrataVel;

/// <summary>The game view as the page last reported it; At is when it arrived (UTC).</summary>
public sealed record GameView(string Status, bool? Riding, double[]? RideWhy, DateTime At);

/// <summary>The game canvas's rectangle: left, top, width, height.</summary>
public sealed record CanvasReport(double[] Canvas);

public sealed class OverlayBridge
{
    /// <summary>Asks the page's reporter, in the main frame, to report the game view again.</summary>
    private const string IdleScript = "window.dispatchEvent(new Event('dratavel-report'))";

    private readonly IWebBrowser browser;

    public OverlayBridge(IWebBrowser browser)
    {
        this.browser = browser;
        browser.JavascriptMessageReceived += (_, e) => Receive(e.Message as string);
    }

    /// <summary>The last canvas rectangle reported, or null before the first.</summary>
    public CanvasReport? CanvasReport { get; private set; }

    public GameView? GameView { get; private set; }

    public void SendIdleState() => _ = browser.GetBrowser()?.MainFrame.EvaluateScriptAsync(IdleScript);

    private void Receive(string? json)
    {
        if (json is null)
            return;
        try
        {
            using var report = JsonDocument.Parse(json);
            var root = report.RootElement;
            if (root.TryGetProperty("canvas", out var canvas))
                CanvasReport = new CanvasReport(canvas.EnumerateArray().Select(v => v.GetDouble()).ToArray());
            if (root.TryGetProperty("status", out var status))
                GameView = new GameView(status.GetString() ?? "",
                    root.TryGetProperty("riding", out var riding) && riding.ValueKind != JsonValueKind.Null ? riding.GetBoolean() : null,
                    root.TryGetProperty("rideWhy", out var why) ? why.EnumerateArray().Select(v => v.GetDouble()).ToArray() : null,
                    DateTime.UtcNow);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            Logger.WriteWithPrefix("Page report not understood: " + ex.Message);
        }
    }
}
