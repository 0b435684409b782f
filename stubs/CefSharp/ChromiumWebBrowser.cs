/*
 * Stand-in for CefSharp's WPF browser control and its two render handlers (CefSharp is not served
 * here). A plain WPF control that keeps its address and settings; with no browser engine behind
 * it, it never initialises a browser, so GetBrowser gives null.
 */
using System.Windows;
using System.Windows.Controls;
using CefSharp.Enums;
using CefSharp.Structs;

namespace CefSharp.Enums
{
    public enum CursorType { Pointer, Cross, Hand, IBeam, Wait, Help, None, Custom }
}

namespace CefSharp.Structs
{
    public readonly record struct CursorInfo(IntPtr Buffer, int Width, int Height);
}

namespace CefSharp.Wpf.Rendering
{
    public interface IRenderHandler { }

    /// <summary>Draws into an interop bitmap (the choice at a display scale of 1).</summary>
    public sealed class InteropBitmapRenderHandler : IRenderHandler { }

    /// <summary>Draws into a writable bitmap at the given resolution.</summary>
    public sealed class WritableBitmapRenderHandler(double dpiX, double dpiY) : IRenderHandler
    {
        public double DpiX { get; } = dpiX;
        public double DpiY { get; } = dpiY;
    }
}

namespace CefSharp.Wpf
{
    using CefSharp.Wpf.Rendering;

    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public ChromiumWebBrowser(string address) => Address = address;

        public string Address { get; set; }
        public BrowserSettings? BrowserSettings { get; set; }
        public IRenderHandler? RenderHandler { get; set; }
        public bool IsBrowserInitialized => false;
        public event DependencyPropertyChangedEventHandler? IsBrowserInitializedChanged;
        public event EventHandler<JavascriptMessageReceivedEventArgs>? JavascriptMessageReceived;

        public IBrowser? GetBrowser() => null;

        protected virtual void OnCursorChange(IntPtr handle, CursorType type, CursorInfo customCursorInfo) { }
    }
}
