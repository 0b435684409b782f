/*
 * The test's own browser: one small class standing in for the page, its main frame and its host.
 * It records every input event and script it receives, answers scripts through Answer, and posts
 * the page's JSON reports as the browser's JavascriptMessageReceived.
 */
using CefSharp;

namespace DrataVel.Tests.Client;

sealed class FakePage : IWebBrowser, IBrowser, IFrame, IBrowserHost
{
    private readonly List<object> sent = [];
    public Func<string, object?> Answer { get; set; } = _ => null;
    public List<(string Method, IDictionary<string, object>? Parameters)> DevTools { get; } = [];

    public object[] Sent { get { lock (sent) return [.. sent]; } }
    public KeyEvent[] Keys => Sent.OfType<KeyEvent>().ToArray();

    public void Post(string json) => JavascriptMessageReceived?.Invoke(this, new JavascriptMessageReceivedEventArgs(json));

    private void Record(object e) { lock (sent) sent.Add(e); }

    public bool IsBrowserInitialized => true;
    public IBrowser GetBrowser() => this;
    public event EventHandler<JavascriptMessageReceivedEventArgs>? JavascriptMessageReceived;
    public IFrame MainFrame => this;
    public IBrowserHost GetHost() => this;
    public int WindowlessFrameRate { get; set; }

    public Task<int> ExecuteDevToolsMethodAsync(int messageId, string method, IDictionary<string, object>? parameters = null)
    {
        lock (sent) DevTools.Add((method, parameters));
        return Task.FromResult(messageId);
    }

    public Task<JavascriptResponse> EvaluateScriptAsync(string script, string? scriptUrl = null) =>
        Task.FromResult(Answer(script) is { } result ? new JavascriptResponse { Success = true, Result = result } : new JavascriptResponse());

    public void SendFocusEvent(bool setFocus) => Record("focus");
    public void SendKeyEvent(KeyEvent keyEvent) => Record(keyEvent);
    public void SendMouseMoveEvent(MouseEvent mouseEvent, bool mouseLeave) => Record(("move", mouseEvent));
    public void SendMouseClickEvent(MouseEvent mouseEvent, MouseButtonType button, bool mouseUp, int clickCount) =>
        Record((mouseUp ? "up" : "down", button, mouseEvent));
}
