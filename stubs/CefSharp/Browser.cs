/*
 * Stand-in for CefSharp's browser interfaces (CefSharp is not served here): a browser, its main
 * frame and its host, with only the members the client calls. There is no browser engine behind
 * them; the client's tests give their own small implementations.
 */
namespace CefSharp;

public interface IWebBrowser
{
    bool IsBrowserInitialized { get; }
    IBrowser? GetBrowser();
    /// <summary>Raised when the page posts a message to the program.</summary>
    event EventHandler<JavascriptMessageReceivedEventArgs>? JavascriptMessageReceived;
}

public interface IBrowser
{
    IFrame MainFrame { get; }
    IBrowserHost GetHost();
    Task<int> ExecuteDevToolsMethodAsync(int messageId, string method, IDictionary<string, object>? parameters = null);
}

public interface IFrame
{
    Task<JavascriptResponse> EvaluateScriptAsync(string script, string? scriptUrl = null);
}

public interface IBrowserHost
{
    int WindowlessFrameRate { get; set; }
    void SendFocusEvent(bool setFocus);
    void SendKeyEvent(KeyEvent keyEvent);
    void SendMouseMoveEvent(MouseEvent mouseEvent, bool mouseLeave);
    void SendMouseClickEvent(MouseEvent mouseEvent, MouseButtonType mouseButtonType, bool mouseUp, int clickCount);
}

/// <summary>What a script evaluated in a frame gave back.</summary>
public sealed class JavascriptResponse
{
    public bool Success { get; set; }
    public object? Result { get; set; }
    public string? Message { get; set; }
}

public sealed class JavascriptMessageReceivedEventArgs(object? message) : EventArgs
{
    public object? Message { get; } = message;
}

public sealed class BrowserSettings(bool autoDispose)
{
    public bool AutoDispose { get; } = autoDispose;
    public int WindowlessFrameRate { get; set; }
}
