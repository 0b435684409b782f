/*
 * Measures a horizontal coloured bar in raw frames with four bytes per pixel, rows packed with no
 * padding, and red, green and blue at offsets 2, 1 and 0. EstimateHue picks the bar's colour from
 * a region. FitRegion shrinks a region to the pixels of that colour. MeasureRegion then reports
 * how far the bar extends. Each region object carries learned state: its hue, plus the column
 * where a full bar ends. That column is adopted only once a near-full reading repeats, so later
 * percentages are scaled against the real bar length rather than the region width.
 */
using System;
using System.Runtime.CompilerServices;

namespace Automation;

public static class RegionScanner
{
    private const double PixelHueTolerance = 22;
    private const double MinSaturation = .35;
    private const double MinBrightness = .22;
    private const int StableFramesRequired = 3;
    public const double HueMaxDegrees = 355;
    public const double HueMidDegrees = 215;
    public const double HueMinDegrees = 120;
    private const double HueMatchTolerance = 45;

    /// <summary>
    /// Keyed weakly by region instance, so tracking lives as long as that object. A fresh region,
    /// such as one returned by FitRegion, starts tracking from nothing.
    /// </summary>
    private static readonly ConditionalWeakTable<ScanRegion, TrackingState> trackingStates = new();

    public static DetectionResult MeasureRegion(ReadOnlySpan<byte> frame, int frameWidth, int frameHeight, ScanRegion region)
    {
        if (!region.GetHue().HasValue ||
            !ClampRegion(region, frameWidth, frameHeight, out var left, out var top, out var width, out var height))
        {
            return new DetectionResult(0, false);
        }

        var hue = region.GetHue()!.Value;
        var stride = frameWidth * 4;
        int firstColumn = -1;
        int lastColumn = -1;
        int hitColumns = 0;
        // A column counts as filled if any single pixel in it matches. One stray pixel can
        // therefore extend firstColumn or lastColumn.
        for (int column = 0; column < width; column++)
        {
            if (ColumnHasHit(frame, stride, left + column, top, height, hue))
            {
                if (firstColumn < 0)
                {
                    firstColumn = column;
                }

                lastColumn = column;
                hitColumns++;
            }
        }

        if (firstColumn < 0)
        {
            return new DetectionResult(0, false);
        }

        var filledEnd = lastColumn + 1;
        // Only a reading that reaches within EdgeMargin of the right side and beyond the stored
        // end is considered as a new full-bar end.
        if (filledEnd >= width - EdgeMargin(width) && filledEnd > (region.GetFullBarEnd() ?? 0))
        {
            var state = trackingStates.GetOrCreateValue(region);
            // Within one column counts as the same candidate. Otherwise the count restarts at this
            // new position.
            if (Math.Abs(state.Column - filledEnd) <= 1)
            {
                state.Hits++;
            }
            else
            {
                state.Column = filledEnd;
                state.Hits = 1;
            }

            // The first candidate is adopted at once. Later ones must repeat for
            // StableFramesRequired frames (3) before they replace the stored end.
            if (region.GetFullBarEnd() == null || state.Hits >= StableFramesRequired)
            {
                region.SetFullBarEnd(filledEnd);
            }
        }

        // Width 200, firstColumn 10, lastColumn 99, stored end 190: filledEnd is 100 and fullEnd
        // is 190. The result is 90*100/180, so percent is 50. The divisor is always positive
        // because fullEnd exceeds firstColumn.
        var fullEnd = region.GetFullBarEnd() is { } storedEnd && storedEnd > firstColumn ? Math.Min(storedEnd, width) : width;
        var percent = (int)Math.Round((filledEnd - firstColumn) * 100.0 / (fullEnd - firstColumn));
        // With width 200 the limit is max(3, 6) = 6, so the bar counts as starting near the edge
        // if it begins in columns 0 to 6.
        var startsNearEdge = firstColumn <= Math.Max(3, width / 30);
        // Dense means at least 40% of the columns between the first and last hit contain a match.
        var isDense = hitColumns >= (lastColumn - firstColumn + 1) * .4;
        // The clamp caps readings where filledEnd passes a smaller stored end.
        return new DetectionResult(Math.Clamp(percent, 0, 100), startsNearEdge, isDense);
    }

    public static ScanRegion FitRegion(ReadOnlySpan<byte> frame, int frameWidth, int frameHeight, ScanRegion region)
    {
        if (!region.GetHue().HasValue ||
            !ClampRegion(region, frameWidth, frameHeight, out var left, out var top, out var width, out var height))
        {
            return region;
        }

        var hue = region.GetHue()!.Value;
        var stride = frameWidth * 4;
        int firstColumn = -1;
        int lastColumn = -1;
        int firstRow = -1;
        int lastRow = -1;
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                // Same addressing as ColumnHasHit: row times stride plus column times four.
                var index = ((top + row) * stride) + ((left + column) * 4);
                if (IsPixelMatch(frame[index + 2], frame[index + 1], frame[index], hue))
                {
                    if (firstColumn < 0 || column < firstColumn)
                    {
                        firstColumn = column;
                    }

                    if (column > lastColumn)
                    {
                        lastColumn = column;
                    }

                    if (firstRow < 0)
                    {
                        firstRow = row;
                    }

                    lastRow = row;
                }
            }
        }

        if (firstColumn < 0)
        {
            return region;
        }

        // A bar that reaches near the right edge is trimmed to its last coloured column. A shorter
        // bar keeps the original right edge, leaving room for it to grow.
        var reachesEnd = lastColumn + 1 >= width - EdgeMargin(width);
        // The new region copies only the bounds and hue, so the bar end and tracking state start
        // empty.
        var fitted = new ScanRegion();
        fitted.SetLeft(left + firstColumn);
        fitted.SetTop(top + firstRow);
        fitted.SetWidth((reachesEnd ? lastColumn + 1 : width) - firstColumn);
        fitted.SetHeight(lastRow - firstRow + 1);
        fitted.SetHue(hue);
        return fitted;
    }

    /// <summary>
    /// For width 200 the margin is 20; for width 30 it is 4.
    /// </summary>
    private static int EdgeMargin(int width) => Math.Max(4, width / 10);

    private static bool ColumnHasHit(
        ReadOnlySpan<byte> frame,
        int stride,
        int column,
        int top,
        int height,
        double hue)
    {
        int hits = 0;
        for (int row = 0; row < height; row++)
        {
            var index = ((top + row) * stride) + (column * 4);
            if (IsPixelMatch(frame[index + 2], frame[index + 1], frame[index], hue))
            {
                hits++;
            }
        }

        return hits >= 1;
    }

    /// <summary>
    /// Uses circular distance: 350 and 10 differ by 20, so they match within the 45-degree
    /// tolerance.
    /// </summary>
    public static bool IsHueMatch(double first, double second) => Math.Min(Math.Abs(first - second), 360 - Math.Abs(first - second)) <= HueMatchTolerance;

    public static double? EstimateHue(
        ReadOnlySpan<byte> frame,
        int frameWidth,
        int frameHeight,
        ScanRegion region,
        double? preferredHue = null)
    {
        if (!ClampRegion(region, frameWidth, frameHeight, out var left, out var top, out var width, out var height))
        {
            return null;
        }

        var stride = frameWidth * 4;
        // There are 36 buckets, each covering 10 degrees. Each bucket keeps a pixel count and a
        // hue sum, so the value returned is a bucket's mean hue rather than its centre. Red can
        // split across buckets 35 and 0.
        Span<int> bucketCounts = stackalloc int[36];
        Span<double> bucketSums = stackalloc double[36];
        int counted = 0;
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                var index = ((top + row) * stride) + ((left + column) * 4);
                RgbToHsv(frame[index + 2], frame[index + 1], frame[index], out var hue, out var saturation, out var brightness);
                // Weak or dark pixels are skipped before bucketing.
                if (saturation < MinSaturation || brightness < MinBrightness)
                {
                    continue;
                }

                int bucket = (int)(hue / 10) % 36;
                bucketCounts[bucket]++;
                bucketSums[bucket] += hue;
                counted++;
            }
        }

        if (preferredHue is { } preferred)
        {
            int bestPreferred = -1;
            for (int bucket = 0; bucket < 36; bucket++)
            {
                if (bucketCounts[bucket] > 0 && IsHueMatch(bucketSums[bucket] / bucketCounts[bucket], preferred) &&
                    (bestPreferred < 0 || bucketCounts[bucket] > bucketCounts[bestPreferred]))
                {
                    bestPreferred = bucket;
                }
            }

            // For a 100x10 region, the preferred-colour bucket needs at least max(6, 40) = 40
            // pixels to win.
            if (bestPreferred >= 0 && bucketCounts[bestPreferred] >= Math.Max(6, width * height / 25))
            {
                return bucketSums[bestPreferred] / bucketCounts[bestPreferred];
            }
        }

        // Without a preferred match, at least a twentieth of the area must be coloured (50 pixels
        // for 100x10), otherwise the result is null.
        if (counted == 0 || counted < width * height / 20)
        {
            return null;
        }

        int best = 0;
        // Ties go to the lower bucket because only a strictly larger count replaces the current
        // best.
        for (int bucket = 1; bucket < 36; bucket++)
        {
            if (bucketCounts[bucket] > bucketCounts[best])
            {
                best = bucket;
            }
        }

        return bucketSums[best] / bucketCounts[best];
    }

    public static bool ClampRegion(ScanRegion region, int frameWidth, int frameHeight, out int left, out int top, out int width, out int height)
    {
        // Left and top are clamped into the frame. Width and height are then shortened so the
        // region ends at the frame's right and bottom edges. Non-positive sizes fail the final
        // check.
        left = Math.Clamp(region.GetLeft(), 0, frameWidth);
        top = Math.Clamp(region.GetTop(), 0, frameHeight);
        width = Math.Min(region.GetWidth(), frameWidth - left);
        height = Math.Min(region.GetHeight(), frameHeight - top);
        return width >= 2 && height >= 1;
    }

    /// <summary>
    /// Gives '#' for a matching pixel and '.' otherwise, for text dumps of a region.
    /// </summary>
    public static char PixelGlyph(byte red, byte green, byte blue, double hue) => IsPixelMatch(red, green, blue, hue) ? '#' : '.';

    private static bool IsPixelMatch(byte red, byte green, byte blue, double hue)
    {
        RgbToHsv(red, green, blue, out var pixelHue, out var saturation, out var brightness);
        if (saturation < MinSaturation || brightness < MinBrightness)
        {
            return false;
        }

        var difference = Math.Abs(pixelHue - hue);
        // Per-pixel matching uses 22 degrees, tighter than the 45 used by IsHueMatch.
        return Math.Min(difference, 360 - difference) <= PixelHueTolerance;
    }

    private static void RgbToHsv(
        byte red,
        byte green,
        byte blue,
        out double hue,
        out double saturation,
        out double brightness)
    {
        int max = Math.Max(red, Math.Max(green, blue));
        int min = Math.Min(red, Math.Min(green, blue));
        int delta = max - min;
        brightness = max / 255.0;
        saturation = max == 0 ? 0 : delta / (double)max;
        // Grey pixels get hue 0, but their saturation is 0, so the saturation check already
        // rejects them.
        if (delta == 0)
        {
            hue = 0;
            return;
        }

        if (max == red)
        {
            hue = 60 * (((green - blue) / (double)delta) % 6);
        }
        else if (max == green)
        {
            hue = 60 * (((blue - red) / (double)delta) + 2);
        }
        else
        {
            hue = 60 * (((red - green) / (double)delta) + 4);
        }

        // The red case can go negative. For (255, 0, 128) it gives about -30, which becomes about
        // 330.
        if (hue < 0)
        {
            hue += 360;
        }
    }

    /// <summary>
    /// Column holds the candidate full-bar end and Hits holds how many consecutive frames have
    /// been within one column of it.
    /// </summary>
    private sealed class TrackingState
    {
        public int Column;

        public int Hits;
    }
}
