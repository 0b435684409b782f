/*
 * Samples a page once a second from a background task. It runs a script in the main frame that
 * returns a comma-separated string, and turns the fields into frames per second, cost and a detail
 * text. The detail is logged every 30 seconds, or at most every 5 seconds while frames per second
 * are below 45. When a paint hook is passed in, paints are counted with Interlocked and converted
 * to a paint rate on each sample. The polling task writes the fields and the getters read them
 * without locking.
 */
using System.Globalization;
using System.Threading;
using CefSharp;
using Messages;

namespace Automation;

public sealed class FrameStatsReporter
{
  /// <summary>
  /// On first run it installs a requestAnimationFrame counter on the window. Each call returns that
  /// counter and resets it, then adds cost, peak and slash-joined part figures from window.__bh
  /// when it reports awake. Values of -1 stand for not awake, and peak is reset to -1 once read.
  /// </summary>
  private const string FrameScript = "(() => { const w = window; if (!w.__bhFrames) { w.__bhFrames = { n: 0 }; (function t() { w.__bhFrames.n++; requestAnimationFrame(t); })(); } const n = w.__bhFrames.n; w.__bhFrames.n = 0; const b = w.__bh, awake = b && b.asleep === false; const c = awake ? (b.cost || 0) : -1, p = awake && b.peak >= 0 ? b.peak : -1, q = awake && b.peakParts ? b.peakParts.map(v => v.toFixed(1)).join('/') : ''; const a = awake && b.avgParts ? b.avgParts.map(v => v.toFixed(1)).join('/') : ''; if (b) b.peak = -1; return n + ',' + c.toFixed(2) + ',' + p.toFixed(1) + ',' + q + ',' + a; })()";
  
  private readonly IWebBrowser webBrowser;
  private readonly Func<string>? extraInfo;

  private DateTime lastSummaryLog   = DateTime.UtcNow;
  private DateTime lastSlowLog   = DateTime.MinValue;
  /// <summary>
  /// Start of the current sampling interval; each sample divides its counts by the time since this.
  /// </summary>
  private    DateTime lastSample   = DateTime.UtcNow;
  private    int      paintCount;
  private    int      fps;
  
  public int GetFps() { return fps; }
  private void SetFps( int value ) { fps = value; }
  
  /// <summary>
  /// -1 means no paint hook was given; the constructor sets 0 when one is.
  /// </summary>
  private    int    paintRate    = -1;
  public int GetPaintRate() { return paintRate; }
  private void SetPaintRate( int value ) { paintRate = value; }

  private    double cost        = -1;
  public double GetCost() { return cost; }
  private void SetCost( double value ) { cost = value; }
  
  private    string detail        = Strings.GT();
  public string GetDetail() { return detail; }
  private void SetDetail( string value ) { detail = value; }

  public FrameStatsReporter( IWebBrowser browser, Action<Action>? paintCounter, Func<string>? extra )
  {
    webBrowser  = browser;
    extraInfo = extra;

    // paintCounter receives OnPaint so that the caller can invoke it on every paint; without it
    // the paint rate stays -1 and is left out of the detail text.
    if ( paintCounter != null ) { SetPaintRate( 0 ); paintCounter( OnPaint ); }
  }

  public void StartPolling( CancellationToken token )
  {
    // The task is not awaited and ends only through the token.
    _ = Task.Run( RunAsync );

    return;

    async Task RunAsync()
    {
      // Any error other than cancellation is written into the detail text and the loop keeps
      // going.
      while ( !token.IsCancellationRequested ) try
      {
        await Task.Delay( 1000, token );
        await SampleAsync();
      }
      catch ( OperationCanceledException ) { return; }
      catch ( Exception ex ) { SetDetail( string.Concat( Strings.qn(), ex.Message ) ); }
    }
  }

  private async Task SampleAsync()
  {
    // When the browser is not ready, lastSample is not moved, so the next sample spans the longer
    // interval.
    if ( !webBrowser.IsBrowserInitialized || webBrowser.GetBrowser() is not { } browser )
      return;

    Task<JavascriptResponse?>? task = browser.MainFrame.EvaluateScriptAsync( FrameScript, Strings.CX() );

    // Waits at most 800 ms. A slower or failed evaluation is dropped and the previous figures
    // remain.
    if ( await Task.WhenAny( task, Task.Delay( 800 ) ) != task || task.Result is not { Success: true, Result: string data } )
      return;

    DateTime now = DateTime.UtcNow;
    // Clamped to at least half a second so that a short interval cannot inflate rates. Example: 58
    // frames over 0.97 s gives 60, while over 0.3 s they are divided by 0.5 and give 116.
    double   elapsedSeconds = Math.Max( 0.5, ( now - lastSample ).TotalSeconds );
    lastSample = now;

    string[] parts = data.Split( ',' );
    // The first field is a frame count since the script's previous call, so dividing by elapsed
    // time gives frames per second.
    SetFps( (int) Math.Round( int.Parse( parts[ 0 ] ) / elapsedSeconds ) );

    SetCost( double.Parse( parts[ 1 ], CultureInfo.InvariantCulture ) );

    // The third field is read only when a fourth exists, because the detail text pairs it with
    // parts[3].
    double peak = parts.Length > 3 ? double.Parse( parts[ 2 ], CultureInfo.InvariantCulture ) : -1;
    
    if ( GetPaintRate() >= 0 )
      SetPaintRate( (int) Math.Round( Interlocked.Exchange( ref paintCount, 0 ) / elapsedSeconds ) );
    
    SetDetail( string.Concat( $"{Strings.mn()}{GetFps()}{Strings.mO()}",
                      GetPaintRate() < 0 ? Strings.CM() : $"{Strings.mo()}{GetPaintRate()}{Strings.mO()}",
                      GetCost() < 0 ? Strings.mP() : $"{Strings.mp()}{GetCost().ToString( Strings.GN() )}{Strings.mQ()}",
                      peak < 0 ? Strings.CM() : $"{Strings.mq()}{peak.ToString( Strings.GN() )}{Strings.cR()}{parts[ 3 ]}{Strings.de()}",
                      parts.Length > 4 && parts[ 4 ].Length > 0 ? Strings.mR() + parts[ 4 ] : Strings.CM(),
                      extraInfo?.Invoke() is { Length: > 0 } extra ? Strings.Cx() + extra : Strings.CM() ) );

    // The 30-second summary takes priority, so a sample that writes the summary writes no
    // slow-frame line.
    if ( now - lastSummaryLog >= TimeSpan.FromSeconds( 30 ) )
    {
      lastSummaryLog = now;

      Logger.Write( Strings.mr() + GetDetail() );
    }
    else if ( GetFps() < 45 && now - lastSlowLog >= TimeSpan.FromSeconds( 5 ) )
    {
      lastSlowLog = now;
      
      Logger.Write( Strings.mS() + GetDetail() );
    }
  }

  private void OnPaint()
  {
    _ = Interlocked.Increment( ref paintCount );
  }
}
