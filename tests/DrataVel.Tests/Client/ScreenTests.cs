/*
 * Reading the game's picture: the bar scanner, the signature matcher and the minimap tracker, on
 * BGRA frames the tests draw.
 */
using Automation;
using DrataVel;
using Messages;

namespace DrataVel.Tests.Client;

public sealed class ScreenTests
{
    private static readonly (byte R, byte G, byte B) Red = (230, 20, 20), Green = (20, 230, 20), Dark = (10, 10, 10);

    /// <summary>A BGRA frame, rows packed, each pixel the colour given for it.</summary>
    private static byte[] Frame(int width, int height, Func<int, int, (byte R, byte G, byte B)> colour)
    {
        var frame = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var (r, g, b) = colour(x, y);
                (frame[(y * width + x) * 4], frame[(y * width + x) * 4 + 1], frame[(y * width + x) * 4 + 2], frame[(y * width + x) * 4 + 3]) = (b, g, r, 255);
            }
        return frame;
    }

    private static ScanRegion Region(int left, int top, int width, int height, double? hue = null)
    {
        var region = new ScanRegion();
        region.SetLeft(left);
        region.SetTop(top);
        region.SetWidth(width);
        region.SetHeight(height);
        region.SetHue(hue);
        return region;
    }

    /// <summary>A dark 200x10 frame with a red bar from column 2 up to (not including) end; every step-th column only.</summary>
    private static byte[] Bar(int end, int step = 1) => Frame(200, 10, (x, _) => x >= 2 && x < end && (x - 2) % step == 0 ? Red : Dark);

    [Fact]
    public void EstimateHue_picks_the_bar_colour_or_a_preferred_one_present_enough()
    {
        var frame = Frame(100, 10, (x, _) => x < 60 ? Red : Green);
        Assert.Equal(0, RegionScanner.EstimateHue(frame, 100, 10, Region(0, 0, 100, 10))!.Value, 1);
        Assert.Equal(120, RegionScanner.EstimateHue(frame, 100, 10, Region(0, 0, 100, 10), preferredHue: 110)!.Value, 1);
        Assert.Null(RegionScanner.EstimateHue(Frame(100, 10, (_, _) => Dark), 100, 10, Region(0, 0, 100, 10)));
        Assert.Null(RegionScanner.EstimateHue(frame, 100, 10, Region(99, 0, 100, 10)));
    }

    [Fact]
    public void FitRegion_shrinks_to_the_bar_and_keeps_room_for_a_short_bar_to_grow()
    {
        var full = RegionScanner.FitRegion(Frame(200, 20, (x, y) => x >= 10 && x < 190 && y >= 5 && y < 15 ? Red : Dark), 200, 20, Region(0, 0, 200, 20, 0));
        Assert.Equal((10, 5, 180, 10, 0.0), (full.GetLeft(), full.GetTop(), full.GetWidth(), full.GetHeight(), full.GetHue()!.Value));
        var shortBar = RegionScanner.FitRegion(Frame(200, 20, (x, y) => x >= 10 && x < 100 && y >= 5 && y < 15 ? Red : Dark), 200, 20, Region(0, 0, 200, 20, 0));
        Assert.Equal(190, shortBar.GetWidth());
        var noHue = Region(0, 0, 200, 20);
        Assert.Same(noHue, RegionScanner.FitRegion(Bar(100), 200, 10, noHue));
    }

    [Fact]
    public void MeasureRegion_reports_percent_edge_and_density_and_adopts_a_new_full_end_only_once_it_repeats()
    {
        var region = Region(0, 0, 200, 10, 0);
        Assert.Equal(new DetectionResult(100, true, true), RegionScanner.MeasureRegion(Bar(190), 200, 10, region));
        Assert.Equal(190, region.GetFullBarEnd());
        Assert.Equal(new DetectionResult(50, true, true), RegionScanner.MeasureRegion(Bar(96), 200, 10, region));
        Assert.False(RegionScanner.MeasureRegion(Bar(96, step: 3), 200, 10, region).GetIsDense());
        Assert.Equal(new DetectionResult(0, false), RegionScanner.MeasureRegion(Bar(0), 200, 10, region));

        RegionScanner.MeasureRegion(Bar(199), 200, 10, region);
        RegionScanner.MeasureRegion(Bar(199), 200, 10, region);
        Assert.Equal(190, region.GetFullBarEnd());
        RegionScanner.MeasureRegion(Bar(199), 200, 10, region);
        Assert.Equal(199, region.GetFullBarEnd());
        Assert.Equal(48, RegionScanner.MeasureRegion(Bar(96), 200, 10, region).GetPercent());
        Assert.Equal(new DetectionResult(0, false), RegionScanner.MeasureRegion(Bar(96), 200, 10, Region(0, 0, 200, 10)));
    }

    [Fact]
    public void Detection_results_are_equal_only_when_every_field_is_and_print_each()
    {
        var result = new DetectionResult(50, true, true);
        Assert.True(result == new DetectionResult(50, true, true));
        Assert.Equal(result.GetHashCode(), new DetectionResult(50, true, true).GetHashCode());
        Assert.True(result != new DetectionResult(50, true));
        Assert.False(result.Equals((object)50));
        Assert.Equal(Strings.fK() + Strings.FW() + Strings.fk() + "50" + Strings.fL() + "True" + Strings.fl() + "True }", result.ToString());
        var (percent, edge, dense) = result;
        Assert.Equal((50, true, true), (percent, edge, dense));
    }

    [Fact]
    public void MatchScore_finds_the_signature_only_where_it_is()
    {
        var white = (byte.MaxValue, byte.MaxValue, byte.MaxValue);
        var blank = new ScreenImage(Frame(60, 60, (_, _) => white), 60, 60, 0, 0, 60, 60);
        // The signature here is blank art (all black): a black square holds it.
        var holding = new ScreenImage(Frame(60, 60, (x, y) => x is >= 12 and < 38 && y is >= 10 and < 36 ? ((byte)0, (byte)0, (byte)0) : white), 60, 60, 0, 0, 60, 60);
        Assert.Equal(0, PatternMatcher.MatchScore(blank));
        Assert.Equal(1, PatternMatcher.MatchScore(holding));
    }

    [Fact]
    public async Task The_minimap_tracker_publishes_the_framed_panel_relative_to_the_canvas_and_nothing_else()
    {
        var noise = new Random(7);
        var page = new FakePage();
        var overlay = new OverlayBridge(page);
        var captures = new List<(double, double, double, double)>();
        var snapshots = new List<double[]?>();
        var polls = 0;
        var done = new TaskCompletionSource();
        // Each poll sets up what the next update sees: no canvas, a canvas too low, a capture without a panel, one with a panel.
        bool NextPoll()
        {
            snapshots.Add(HitTestHelper.GetCachedRegions());
            switch (++polls)
            {
                case 2: page.Post("""{"canvas":[1000,50,800,400]}"""); break;
                case 3: page.Post("""{"canvas":[1000,50,800,800]}"""); break;
                case 5: done.SetResult(); break;
            }
            return polls < 5;
        }
        Task<ScreenImage> Capture(double left, double top, double width, double height)
        {
            captures.Add((left, top, width, height));
            var framed = polls == 4;
            var pixels = Frame((int)width, (int)height, (x, y) =>
                framed && x is >= 20 and <= 119 && y is >= 30 and <= 129 && (x is 20 or 119 || y is 30 or 129)
                    ? ((byte)200, (byte)180, (byte)40)
                    : ((byte)noise.Next(256), (byte)noise.Next(256), (byte)noise.Next(256)));
            return Task.FromResult(new ScreenImage(pixels, (int)width, (int)height, left, top, width, height));
        }
        HitTestHelper.SetCachedRegions([1, 2, 3, 4]);
        using var stop = new CancellationTokenSource();
        new MinimapTracker(overlay, Capture, NextPoll).Start(stop.Token);

        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        stop.Cancel();

        Assert.Equal([1, 2, 3, 4], snapshots[1]!);   // no canvas
        Assert.Equal([1, 2, 3, 4], snapshots[2]!);   // a canvas too low to capture
        Assert.Equal([1, 2, 3, 4], snapshots[3]!);   // no panel in the capture
        Assert.Equal([20, 130, 119, 229], snapshots[4]!);
        Assert.All(captures, c => Assert.Equal((1000, 150, 360, 492), c));
    }
}
