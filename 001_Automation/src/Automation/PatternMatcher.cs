using System;
using System.Collections.Generic;
using Messages;
namespace Automation;

/// <summary>Finds a fixed pixel signature in screen captures.</summary>
public static class PatternMatcher
{
    public const double MinimumMatchRatio = 0.85;
    public const double MinShiftX = -7.0;
    public const double MinShiftY = -6.0;
    public const double MaxShiftX = 45.0;
    public const double MaxShiftY = 35.0;
    private const int SignatureSize = 26;
    private static (int, int, byte, byte, byte)[] BuildSignature()
    {
        var data = Convert.FromBase64String(Strings.fz());
        var points = new List<(int, int, byte, byte, byte)>();
        for (var row = 0; row < SignatureSize; row += 2)
        {
            for (var column = 0; column < SignatureSize; column += 2)
            {
                var offset = ((row * SignatureSize) + column) * 3;
                var red = data[offset];
                var green = data[offset + 1];
                var blue = data[offset + 2];
                if (IsSignificantPixel(red, green, blue))
                {
                    points.Add((row, column, red, green, blue));
                }
            }
        }

        return [.. points];
    }
    private static bool IsSignificantPixel(byte red, byte green, byte blue)
    {
        if (red <= 235 || green <= 235 || blue <= 235)
        {
            if (red >= 45 || green >= 45 || blue >= 45)
            {
                if (red <= 200 || green <= 140 || green >= 225 || blue >= 90 || red - blue <= 140)
                {
                    return red > 170 && green < 90 && blue < 70;
                }
            }
        }

        return true;
    }
    private static readonly (int, int, byte, byte, byte)[] Signature = BuildSignature();

    /// <summary>Returns the best fraction of signature pixels matched at any position in the image.</summary>
    public static double MatchScore(ScreenImage image)
    {
        var best = 0;
        var pixels = image.GetPixels();
        for (var top = 0; top + SignatureSize <= image.GetHeight(); top += 2)
        {
            for (var left = 0; left + SignatureSize <= image.GetWidth(); left += 2)
            {
                var matched = 0;
                foreach (var point in Signature)
                {
                    var (row, column, red, green, blue) = point;
                    var index = (((top + row) * image.GetWidth()) + left + column) * 4;
                    if (Math.Abs(pixels[index + 2] - red) + Math.Abs(pixels[index + 1] - green) + Math.Abs(pixels[index] - blue) < 110)
                    {
                        matched++;
                    }
                }

                if (matched > best)
                {
                    best = matched;
                }
            }
        }

        if (Signature.Length != 0)
        {
            return best / (double)Signature.Length;
        }

        return 0.0;
    }
}
