/*
 * Driving the game page: keys and the mouse through BrowserInput (with the user32 stand-in's scan
 * codes), the mount key and its watcher, the page's frame statistics, the display's refresh rate,
 * and KeySpecs. The browser is the test's own FakePage.
 */
using System.Runtime.InteropServices;
using Automation;
using CefSharp;
using DrataVel;
using DrataVel.Services;
using Messages;

namespace DrataVel.Tests.Client;

public sealed class InputTests
{
    private static KeyEvent Key(KeyEventType type, int code, CefEventFlags flags = CefEventFlags.None, int scan = 0) =>
        new() { Type = type, WindowsKeyCode = code, Modifiers = flags, NativeKeyCode = scan == 0 ? 0 : (int)(0x04000001u | (uint)scan << 16 | (type == KeyEventType.KeyUp ? 0xC0000000u : 0)) };

    private static KeyEvent[] WithoutNative(IEnumerable<KeyEvent> keys) => keys.Select(k => k with { NativeKeyCode = 0 }).ToArray();

    [Fact]
    public async Task Keys_go_down_and_up_in_order_with_their_scan_codes()
    {
        var page = new FakePage();
        var input = new BrowserInput(() => page);
        Assert.True(await input.PressKeyAsync("5", 0, default, alsoKey: "Q"));
        Assert.Equal([Key(KeyEventType.RawKeyDown, '5', scan: 0x06), Key(KeyEventType.RawKeyDown, 'Q', scan: 0x10),
                      Key(KeyEventType.KeyUp, 'Q', scan: 0x10), Key(KeyEventType.KeyUp, '5', scan: 0x06)], page.Keys);
        Assert.False(await input.PressKeyAsync("F1", 0, default));
        Assert.False(await new BrowserInput(() => null).TypeKeyAsync("5", default));
    }

    [Fact]
    public async Task A_chord_presses_its_modifiers_in_order_releases_them_in_reverse_and_types_only_without_ctrl_or_alt()
    {
        var page = new FakePage();
        var input = new BrowserInput(() => page);
        await input.TypeKeyAsync("Shift+a", default);
        var shift = CefEventFlags.ShiftDown;
        Assert.Equal([Key(KeyEventType.RawKeyDown, 16, shift, 0x2A), Key(KeyEventType.RawKeyDown, 'A', shift, 0x1E), Key(KeyEventType.Char, 'A', shift, 0x1E),
                      Key(KeyEventType.KeyUp, 'A', shift, 0x1E), Key(KeyEventType.KeyUp, 16, scan: 0x2A)], page.Keys);

        page = new FakePage();
        input = new BrowserInput(() => page);
        await input.TypeKeyAsync("Alt+Ctrl+5", default);
        var both = CefEventFlags.ControlDown | CefEventFlags.AltDown;
        Assert.Equal([Key(KeyEventType.RawKeyDown, 17, CefEventFlags.ControlDown), Key(KeyEventType.RawKeyDown, 18, both), Key(KeyEventType.RawKeyDown, '5', both),
                      Key(KeyEventType.KeyUp, '5', both), Key(KeyEventType.KeyUp, 18), Key(KeyEventType.KeyUp, 17)], WithoutNative(page.Keys));
    }

    [Fact]
    public async Task A_cancelled_press_or_drag_still_lets_go_and_a_click_cancelled_early_presses_nothing()
    {
        var page = new FakePage();
        var input = new BrowserInput(() => page);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => input.PressKeyAsync("5", 5000, new CancellationTokenSource(50).Token));
        Assert.Equal(KeyEventType.KeyUp, page.Keys[^1].Type);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => input.SmoothDragAsync(0, 0, 100, 100, 5000, new CancellationTokenSource(500).Token));
        Assert.Equal("up", (((string, MouseButtonType, MouseEvent))page.Sent[^1]).Item1);
        var sent = page.Sent.Length;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => input.ClickAtAsync(1, 1, new CancellationToken(true)));
        Assert.DoesNotContain(page.Sent[sent..], e => e is (string, MouseButtonType, MouseEvent));
    }

    [Fact]
    public async Task Clicks_drags_and_the_wheel_reach_the_page_where_asked()
    {
        var page = new FakePage();
        var input = new BrowserInput(() => page, () => page);
        (string, MouseButtonType, MouseEvent)[] Buttons() => page.Sent.OfType<(string, MouseButtonType, MouseEvent)>().ToArray();
        MouseEvent[] Moves() => page.Sent.OfType<(string, MouseEvent)>().Select(m => m.Item2).ToArray();

        await input.ClickAtAsync(10.4, 20.6, default);
        Assert.Equal([("down", MouseButtonType.Left, new MouseEvent(10, 21, CefEventFlags.LeftMouseButton)), ("up", MouseButtonType.Left, new MouseEvent(10, 21, CefEventFlags.None))], Buttons());

        page = new FakePage();
        input = new BrowserInput(() => page, () => page);
        await input.SmoothDragAsync(0, 0, 120, 60, 96, default);
        Assert.Equal(7, Moves().Length);
        Assert.Equal(new MouseEvent(120, 60, CefEventFlags.LeftMouseButton), Moves()[^1]);
        Assert.Equal(("up", MouseButtonType.Left, new MouseEvent(120, 60, CefEventFlags.None)), Buttons()[^1]);

        page = new FakePage();
        input = new BrowserInput(() => page, () => page);
        await input.HorizontalDragAsync(200, 64, (100, 0, 400, 100), default);
        Assert.Equal([200, 250, 300, 350, 400], Moves().Select(m => m.X));
        Assert.All(Buttons(), b => Assert.Equal(MouseButtonType.Right, b.Item2));
        Assert.Equal(new MouseEvent(400, 20, CefEventFlags.None), Buttons()[^1].Item3);

        page = new FakePage();
        input = new BrowserInput(() => page, () => page);
        await input.VerticalDragAsync(-100, 64, (0, 0, 200, 600), default);
        Assert.Equal([320, 295, 270, 245, 220], Moves().Select(m => m.Y));
        Assert.Equal(new MouseEvent(100, 220, CefEventFlags.None), Buttons()[^1].Item3);

        await input.ScrollWheelAsync(-2, (0, 0, 200, 100), default);
        Assert.Equal(2, page.DevTools.Count);
        Assert.All(page.DevTools, d => Assert.Equal(120, d.Parameters![Strings.mX()]));
        await new BrowserInput(() => page).ScrollWheelAsync(1, (0, 0, 200, 100), default);
        Assert.Equal(2, page.DevTools.Count);
    }

    [Fact]
    public void ReleaseKeys_lets_go_of_the_modifiers_and_each_key_and_sent_keys_are_recognised_twice_within_a_second()
    {
        var page = new FakePage();
        new BrowserInput(() => page).ReleaseKeys("Z", "not a key");
        Assert.Equal([17, 18, 16, 'Z'], page.Keys.Select(k => k.WindowsKeyCode));
        Assert.All(page.Keys, k => Assert.Equal(KeyEventType.KeyUp, k.Type));
        Assert.True(BrowserInput.TryConsumeRecentKey('Z'));
        Assert.False(BrowserInput.TryConsumeRecentKey('Z'));
        Assert.False(BrowserInput.TryConsumeRecentKey('W'));
    }

    [Fact]
    public void KeySpecs_parse_to_keys_and_top_row_digits_give_theirs()
    {
        Assert.Equal(new KeyStroke('5', false, false, false, '5'), KeyStrokeParser.Parse("5"));
        Assert.Equal(new KeyStroke('A', true, false, false, 'A'), KeyStrokeParser.Parse("shift+a"));
        Assert.Equal(new KeyStroke('1', true, true, true, '!'), KeyStrokeParser.Parse(" Ctrl+Alt+Shift+1 "));
        Assert.All(new[] { null, "", "F1", "Ctrl+", "55", "Win+5", "é" }, spec => Assert.Null(KeyStrokeParser.Parse(spec)));
        Assert.Equal("Ctrl+5", PageScripts.GetDigitText(0x35, true, false));
        Assert.Equal(new KeyStroke('0', false, false, true, '0'), KeyStrokeParser.Parse(PageScripts.GetDigitText(0x30, false, true)));
        Assert.Null(PageScripts.GetDigitText(0x41, false, false));
    }

    [Fact]
    public async Task The_page_is_ready_once_its_main_frame_has_a_canvas()
    {
        var page = new FakePage();
        Assert.False(await PageScripts.CheckPageReadyAsync(page));
        page.Answer = script => script.Contains("canvas") ? true : null;
        Assert.True(await PageScripts.CheckPageReadyAsync(page));
    }

    [Fact]
    public async Task Frame_statistics_come_from_what_the_page_script_returns()
    {
        var awake = new FakePage { Answer = _ => "58,1.50,2.5,1.0/2.0,0.5/0.5" };
        var asleep = new FakePage { Answer = _ => "30,-1.00,-1.0,," };
        Action? paint = null;
        var busy = new FrameStatsReporter(awake, p => paint = p, () => "extra");
        var idle = new FrameStatsReporter(asleep, null, null);
        for (int i = 0; i < 10; i++) paint!();
        using var stop = new CancellationTokenSource();
        busy.StartPolling(stop.Token);
        idle.StartPolling(stop.Token);
        for (int i = 0; i < 50 && (busy.GetFps() == 0 || idle.GetFps() == 0); i++) await Task.Delay(100);
        stop.Cancel();

        Assert.InRange(busy.GetFps(), 25, 58);
        Assert.InRange(busy.GetPaintRate(), 4, 10);
        Assert.Equal(1.5, busy.GetCost());
        Assert.EndsWith(Strings.mq() + "2.5" + Strings.cR() + "1.0/2.0" + Strings.de() + Strings.mR() + "0.5/0.5" + Strings.Cx() + "extra", busy.GetDetail());
        Assert.Equal(-1, idle.GetPaintRate());
        Assert.Equal(Strings.mn() + idle.GetFps() + Strings.mO() + Strings.mP(), idle.GetDetail());
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeVariable(string name, string value, int overwrite);
    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetNativeVariable(string name);

    [Fact]
    public void The_refresh_rate_snaps_to_a_common_one_when_near_and_is_clamped_otherwise()
    {
        int RateAt(int hz, IntPtr window)
        {
            SetNativeVariable("USER32_STUB_REFRESH_RATE", hz.ToString(), 1);
            return RefreshRateDetector.GetRefreshRate(window);
        }
        try
        {
            Assert.Equal(144, RateAt(143, IntPtr.Zero));
            Assert.Equal(60, RateAt(61, 1));
            Assert.Equal(360, RateAt(500, IntPtr.Zero));
            Assert.Equal(30, RateAt(25, IntPtr.Zero));
        }
        finally { UnsetNativeVariable("USER32_STUB_REFRESH_RATE"); }
        Assert.Equal(60, RefreshRateDetector.GetRefreshRate(IntPtr.Zero));
    }
}

/// <summary>The mount key and its watcher, against game views the page reports.</summary>
public sealed class MountTests
{
    private static string View(bool riding) => $$"""{"status":"{{Strings.DV()}}","riding":{{(riding ? "true" : "false")}}}""";

    private static (FakePage, OverlayBridge, BrowserInput) Game()
    {
        var page = new FakePage();
        return (page, new OverlayBridge(page), new BrowserInput(() => page));
    }

    [Fact]
    public async Task The_mount_key_is_pressed_while_riding_and_the_sync_ends_once_a_newer_view_shows_riding_false()
    {
        var (page, overlay, input) = Game();
        page.Post(View(false));
        Assert.True(await MountSync.SyncMountAsync(overlay, input, new Settings { MountKey = "5" }, "5", default));
        Assert.Empty(page.Keys);

        page.Post(View(true));
        page.Answer = script => { if (script.Contains("dratavel-report")) page.Post(View(false)); return null; };
        Assert.True(await MountSync.SyncMountAsync(overlay, input, new Settings { MountKey = "5" }, "5", default));
        Assert.Contains(page.Keys, k => k.Type == KeyEventType.RawKeyDown && k.WindowsKeyCode == '5');
    }

    [Fact]
    public async Task An_unparsable_key_or_a_view_that_never_changes_raises_MountFailed()
    {
        var failures = new List<(string, string?)>();
        void Record(string key, string? configured) => failures.Add((key, configured));
        MountSync.MountFailed += Record;
        try
        {
            var (page, overlay, input) = Game();
            page.Post(View(true));
            Assert.False(await MountSync.SyncMountAsync(overlay, input, new Settings { MountKey = "F13" }, "m", default));
            Assert.Empty(page.Keys);
            page.Post(View(true));
            Assert.False(await MountSync.SyncMountAsync(overlay, input, new Settings { MountKey = "5" }, "m", default));
            Assert.Equal([("m", null), ("m", "5")], failures);
        }
        finally { MountSync.MountFailed -= Record; }
    }

    [Fact]
    public async Task The_watcher_reports_a_change_of_riding_once_and_nothing_while_suppressed_or_for_a_stale_view()
    {
        var (page, overlay, _) = Game();
        var watcher = new MountWatcher(overlay, new Settings { MountKey = "m" });
        var denied = new List<string>();
        watcher.Denied += denied.Add;

        page.Post(View(true));
        watcher.SuppressUntil = DateTime.UtcNow.AddSeconds(1);
        watcher.StartPolling("m");
        await Task.Delay(800);
        watcher.SuppressUntil = DateTime.MinValue;
        watcher.StartPolling("m");
        page.Post(View(false));
        await Task.Delay(400);
        Assert.Empty(denied);

        page.Post(View(true));
        watcher.StartPolling("m");
        await Task.Delay(150);
        page.Post(View(false));
        for (int i = 0; i < 50 && denied.Count == 0; i++) await Task.Delay(100);
        page.Post(View(true));
        await Task.Delay(300);
        Assert.Equal(["m"], denied);
    }
}
