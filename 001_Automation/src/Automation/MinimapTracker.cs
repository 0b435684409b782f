/*
 * Every three seconds a background loop reads the overlay's canvas rectangle, captures a strip of
 * the game view just below the canvas top and asks RectMath for a rectangle in that image. The
 * rectangle's corners are mapped back to screen coordinates, made relative to the canvas and
 * stored through HitTestHelper as the cached regions, replacing whatever was there. A default
 * region is published until something has been measured. The first measurement is always logged,
 * and later ones are logged only in developer mode when a coordinate moves by 10 or more.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrataVel;

namespace Automation;

/// <summary>
/// Periodically captures a part of the game view, locates the map region in it
/// and publishes that region through <see cref="HitTestHelper.SetCachedRegions(double[])"/>.
/// </summary>
public sealed class MinimapTracker
{
    /// <summary>Time two successive samples are apart.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    /// <summary>Region published before the first measurement succeeds.</summary>
    private static readonly double[] DefaultRegions = [0, 175, 300, 600];
    /// <summary>Vertical offset of the captured area below the canvas top.</summary>
    private const double TopOffset = 100;
    /// <summary>Vertical room reserved when computing the captured height.</summary>
    private const double ReservedHeight = 208;
    /// <summary>The region has been logged once already.</summary>
    private bool hasLogged;
    /// <summary>Overlay that reports the canvas rectangle.</summary>
    private OverlayBridge overlay;
    /// <summary>Captures the game view. Receives (left, top, width, height).</summary>
    private Func<double, double, double, double, Task<ScreenImage>> captureImage;
    /// <summary>Returns true when a sample may be taken.</summary>
    private Func<bool> canPoll;

    /// <param name="overlay">Overlay that reports the canvas rectangle.</param>
    /// <param name="captureImage">Captures a <see cref="ScreenImage"/> of the game view.</param>
    /// <param name="canPoll">Returns true when a sample may be taken.</param>
    public MinimapTracker(OverlayBridge overlay, Func<double, double, double, double, Task<ScreenImage>> captureImage, Func<bool> canPoll)
    {
        this.overlay = overlay;
        this.captureImage = captureImage;
        this.canPoll = canPoll;
    }

    /// <summary>
    /// Starts the background poll loop until the token is cancelled.
    /// </summary>
    public void Start(CancellationToken cancellationToken)
    {
        // The loop runs on the thread pool and Start returns at once; calling Start twice runs two
        // loops that both write the cached regions.
        Task.Run(async () =>
               {
                   while (!cancellationToken.IsCancellationRequested)
                   {
                       try
                       {
                           // The wait comes first, so the first sample is taken one interval after
                           // Start; cancelling during the wait throws and ends the loop below.
                           await Task.Delay(MinimapTracker.PollInterval, cancellationToken);
                           if (canPoll())
                           {
                               await this.UpdateRegionAsync();
                           }
                       }
                       catch (OperationCanceledException)
                       {
                           break;
                       }
                       catch (Exception ex)
                       {
                           // Any other failure is logged and the loop keeps polling.
                           Logger.WriteWithPrefix(Messages.Strings.qL() + ex.Message);
                       }
                   }
               });
    }

    private async Task UpdateRegionAsync()
    {
        double[] canvas = this.overlay.CanvasReport?.Canvas;
        // The cycle is skipped unless the overlay reports exactly four values, read as left, top,
        // width and height.
        if (canvas is not { Length: 4 })
        {
            return;
        }

        double left = canvas[0];
        double top = canvas[1];
        double width = canvas[2];
        double height = canvas[3];

        if (width <= 0 || height <= 0)
        {
            return;
        }

        // The default goes in only while nothing is cached and nothing has been logged, so it
        // never overwrites an earlier result.
        if (!hasLogged && HitTestHelper.GetCachedRegions() == null)
        {
            HitTestHelper.SetCachedRegions(MinimapTracker.DefaultRegions);
        }

        double captureWidth = Math.Min(width, 360);
        // This leaves 100 above and 208 below the captured strip; a canvas 800 high gives 492, and
        // any canvas under 408 high is skipped.
        double captureHeight = height - ReservedHeight - TopOffset;
        if (captureHeight < 100)
        {
            return; // not enough vertical room — skip this cycle
        }

        // The strip starts 100 below the canvas top and is at most 360 wide.
        ScreenImage image = await this.captureImage(left, top + TopOffset, captureWidth, captureHeight);
        if (image == null)
        {
            return;
        }

        // When no rectangle is found, the previously cached regions stay in place.
        RectMath.ScreenRect? rect = RectMath.FindFramedRect(image.GetPixels(), image.GetWidth(), image.GetHeight(), image.Stride());
        if (rect == null)
        {
            return;
        }

        (double x1, double y1) = image.MapBack(rect.Value.Left(), rect.Value.Top()); // Top-left
        (double x2, double y2) = image.MapBack(rect.Value.Right(), rect.Value.Bottom()); // Bottom-right

        // This is read before the overwrite so that the change check below compares against the
        // last published value.
        double[] previous = HitTestHelper.GetCachedRegions();
        // The stored order is x1, y1, x2, y2, rounded and relative to the canvas; a corner at
        // screen x 1010 with canvas left 1000 gives 10.
        double[] current = [Math.Round(x1 - left), Math.Round(y1 - top), Math.Round(x2 - left), Math.Round(y2 - top)];
        HitTestHelper.SetCachedRegions(current);

        if (!hasLogged)
        {
            // The flag is set before writing, so this line is logged once per tracker; the message
            // lists the x pair before the y pair.
            hasLogged = true;
            Logger.Write(Messages.Strings.Mt() + current[0].ToString(Messages.Strings.cW()) + Messages.Strings.Cu() + current[2].ToString(Messages.Strings.cW()) + Messages.Strings.lV() + current[1].ToString(Messages.Strings.cW()) + Messages.Strings.Cu() + current[3].ToString(Messages.Strings.cW()) + Messages.Strings.MU());
        }
        else if (DrataVel.App.IsDeveloper && previous is { Length: 4 } && Enumerable.Range(0, 4).Any(i => Math.Abs(previous[i] - current[i]) >= 10))
        {
            // This is logged only when some coordinate moved by at least 10 from the previous
            // value.
            Logger.Write(Messages.Strings.Mu() + current[0].ToString(Messages.Strings.cW()) + Messages.Strings.Cu() + current[2].ToString(Messages.Strings.cW()) + Messages.Strings.lV() + current[1].ToString(Messages.Strings.cW()) + Messages.Strings.Cu() + current[3].ToString(Messages.Strings.cW()) + Messages.Strings.de());
        }
    }
}
