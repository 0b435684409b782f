/*
 * Extends the WPF Chromium browser so that its windowless frame rate follows the refresh rate
 * reported for its window. The rate is checked again on load and on every window move, and pushed
 * to the browser host once the host exists. On load and on DPI changes it picks the render handler
 * by display scale. Keyboard input passes a suppress check: while the supplied predicate returns
 * true, keys and text are swallowed and a first key press runs the supplied action. Otherwise
 * digit keys become sequences for KeyCommand before normal handling.
 */
using CefSharp.Wpf.Rendering;
using CefSharp;
using CefSharp.Structs;
using CefSharp.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Automation;
using Messages;

namespace App.Browser;

public sealed class FrameRateBrowser : ChromiumWebBrowser, IBrowserHost2
{
  private int frameRate;
  
  public bool IsDisabled() => false;
  public string DisplayName => $"{RenderHandlerName}{Strings.ms()}{GetFrameRate()}{Strings.mO()}";

  public FrameRateBrowser( string address ) : base( address )
  {
    // No window exists yet, so a zero handle is used; OnLoaded checks again with the real window.
    SetFrameRate( RefreshRateDetector.GetRefreshRate( IntPtr.Zero ) );

    // These settings take effect when the browser is created; later rate changes go through the
    // host in ApplyFrameRate.
    BrowserSettings = new BrowserSettings( false ) { WindowlessFrameRate = GetFrameRate() };

    IsBrowserInitializedChanged += OnBrowserInitializedChanged;
    Loaded += OnLoaded;
  }

  public int GetFrameRate() { return frameRate; }
  private void SetFrameRate( int value ) { frameRate = value; }

  private void RefreshFrameRate()
  {
    if ( Window.GetWindow( this ) is not { } window )
      return;

    int rate = RefreshRateDetector.GetRefreshRate( new WindowInteropHelper( window ).Handle );

    // LocationChanged fires often, so the host is updated only when the rate actually differs.
    if ( rate == GetFrameRate() )
      return;

    SetFrameRate( rate );
    ApplyFrameRate();
  }

  private void ApplyFrameRate()
  {
    // Before initialisation there is no host; OnBrowserInitializedChanged calls this again once
    // there is.
    if ( IsBrowserInitialized && GetBrowser()?.GetHost() is { } host )
      host.WindowlessFrameRate = GetFrameRate();
  }

  /// <summary>
  /// Type name of the current handler with a fixed part removed, or a fallback text when no handler
  /// is set.
  /// </summary>
  public string RenderHandlerName => RenderHandler?.GetType().Name.Replace( Strings.mT(), Strings.CM() ) ?? Strings.Kv();

  private void UpdateRenderHandler( double scale )
  {
    // The interop bitmap handler is used only at a scale of 1, within 0.01, and when the
    // environment variable does not hold the given value. For example, 1.25 rules it out.
    bool needsNativeHandler = Math.Abs( scale - 1.0 ) < 0.01 && !string.Equals( Environment.GetEnvironmentVariable( Strings.mt() ), Strings.mU(),
                                                                            StringComparison.OrdinalIgnoreCase );

    // Handlers are replaced only on a change of kind, so repeated calls at the same scale keep the
    // existing one.
    if ( needsNativeHandler && RenderHandler is not InteropBitmapRenderHandler )
    {
      RenderHandler = new InteropBitmapRenderHandler();
      
      return;
    }

    if ( !needsNativeHandler && RenderHandler is InteropBitmapRenderHandler )
      RenderHandler = new WritableBitmapRenderHandler( scale * 96, scale * 96 );
  }

  protected override void OnDpiChanged( DpiScale dpi, DpiScale newDpi )
  {
    base.OnDpiChanged( dpi, newDpi );
    
    UpdateRenderHandler( newDpi.DpiScaleX );
  }

  private string? cursorName;
  public string? GetCursorName() { return cursorName; }
  private void SetCursorName( string? value ) { cursorName = value; }

  protected override void OnCursorChange( nint handle, CefSharp.Enums.CursorType type, CursorInfo info )
  {
    // Records the cursor type name before the base class handles the change.
    SetCursorName( type.ToString() );
    
    base.OnCursorChange( handle, type, info );
  }

  private Func<bool>? suppressKeys;
  public Func<bool>? GetSuppressKeys() { return suppressKeys; }
  public void SetSuppressKeys( Func<bool>? value ) { suppressKeys = value; }

  private Action? suppressedKeyAction;
  public Action? GetSuppressedKeyAction() { return suppressedKeyAction; }
  public void SetSuppressedKeyAction( Action? value ) { suppressedKeyAction = value; }

  /// <summary>
  /// A null predicate counts as not suppressing.
  /// </summary>
  private bool ShouldSuppressKeys() { return GetSuppressKeys()?.Invoke() == true; }

  private readonly HashSet<Key> pressedKeys = [ ];
  private    DateTime                   lastKeyUtc = DateTime.MinValue;
  public DateTime GetLastKeyUtc() { return lastKeyUtc; }
  private void SetLastKeyUtc( DateTime value ) { lastKeyUtc = value; }

  public Action<string>? KeyCommand { get; set; }

  protected override void OnPreviewKeyDown( KeyEventArgs e )
  {
    // When Alt is held, WPF reports Key.System, so the real key comes from SystemKey.
    Key   key  = e.Key == Key.System ? e.SystemKey : e.Key;

    if ( ShouldSuppressKeys() )
    {
      // Held keys auto-repeat, so only the first press runs the action, while every repeat is
      // still swallowed.
      if ( !e.IsRepeat )
        GetSuppressedKeyAction()?.Invoke();

      e.Handled = true;

      return;
    }

    SetLastKeyUtc( DateTime.UtcNow );
    // Records keys that got through, so their key up is still passed on if suppression starts in
    // the meantime.
    _ = pressedKeys.Add( key );

    ModifierKeys modifiers = Keyboard.Modifiers;

    // Only top-row digits on a first press are handled. The virtual-key code and Ctrl/Alt state go
    // to PageScripts, and a null result means no command.
    if ( !e.IsRepeat && key is >= Key.D0 and <= Key.D9 )
    {
      string? sequence = PageScripts.GetDigitText( KeyInterop.VirtualKeyFromKey( key ), modifiers.HasFlag( ModifierKeys.Control ), modifiers.HasFlag( ModifierKeys.Alt ) );

      if ( sequence is not null )
        KeyCommand?.Invoke( sequence );
    }

    // The key still reaches the browser after a command has been issued.
    base.OnPreviewKeyDown( e );
  }

  public Task<bool> TryConnectAsync()
  {
    return PageScripts.CheckPageReadyAsync( this );
  }

  protected override void OnPreviewKeyUp( KeyEventArgs e )
  {
    Key key  = e.Key == Key.System ? e.SystemKey : e.Key;

    // A key up is swallowed only when its key down was not let through and suppression is on.
    if ( !pressedKeys.Remove( key ) && ShouldSuppressKeys() )
    {
      e.Handled = true;

      return;
    }
    
    base.OnPreviewKeyUp( e );
  }

  protected override void OnPreviewTextInput( TextCompositionEventArgs e )
  {
    if ( ShouldSuppressKeys() )
    {
      e.Handled = true;

      return;
    }
    
    base.OnPreviewTextInput( e );
  }

  private void OnBrowserInitializedChanged( object sender, DependencyPropertyChangedEventArgs e )
  {
    ApplyFrameRate();
  }

  private void OnLoaded( object sender, RoutedEventArgs e )
  {
    // Loaded fires again after every unload, so the handler is taken off before it is added.
    if ( Window.GetWindow( this ) is { } window )
    {
      window.LocationChanged -= OnWindowLocationChanged;
      window.LocationChanged += OnWindowLocationChanged;
    }

    RefreshFrameRate();
    // The first handler choice uses the current DPI; later changes arrive through OnDpiChanged.
    UpdateRenderHandler( VisualTreeHelper.GetDpi( this ).DpiScaleX );
  }

  private void OnWindowLocationChanged( object? sender, EventArgs e )
  {
    RefreshFrameRate();
  }
}
