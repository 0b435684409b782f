/*
 * What the program asks of the game page: the KeySpec a top-row digit key stands for, and whether
 * the page's main frame has loaded its game canvas.
 */
using CefSharp;
using KeyInputs;

namespace Automation;

public static class PageScripts
{
    /// <summary>Virtual-key code of the top-row 0; 1 to 9 follow it.</summary>
    private const int VkD0 = 0x30;
    private const string CanvasReadyScript = "document.readyState === 'complete' && !!document.querySelector('canvas')";

    /// <summary>The KeySpec of a top-row digit key with its modifiers, or null for any other key.</summary>
    public static string? GetDigitText(int virtualKey, bool control, bool alt) =>
        virtualKey is < VkD0 or > VkD0 + 9 ? null
            : (control ? KeySpec.ControlPrefix : "") + (alt ? KeySpec.AltPrefix : "") + (char)virtualKey;

    public static async Task<bool> CheckPageReadyAsync(IWebBrowser browser)
    {
        if (!browser.IsBrowserInitialized || browser.GetBrowser() is not { } page)
            return false;
        var response = await page.MainFrame.EvaluateScriptAsync(CanvasReadyScript);
        return response is { Success: true, Result: true };
    }
}
