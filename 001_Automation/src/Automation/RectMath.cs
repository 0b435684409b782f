/*
 * Finds the map panel in a captured picture: the largest rectangle, at least 40 by 40 pixels,
 * whose four edges are each of one colour (the panel's frame). Two tables give, for every pixel,
 * how far its colour runs to the right and downwards, so each candidate corner is checked without
 * walking its edges again.
 */
namespace Automation;

public static class RectMath
{
    private const int MinSide = 40;

    /// <summary>A rectangle in image pixels: the top-left x and y and the bottom-right ones (inclusive).</summary>
    public readonly struct ScreenRect(int left, int top, int right, int bottom)
    {
        public int Left() => left;
        public int Top() => top;
        public int Right() => right;
        public int Bottom() => bottom;
    }

    /// <summary>The largest one-colour-framed rectangle in the BGRA picture, or null if there is none.</summary>
    public static ScreenRect? FindFramedRect(byte[] pixels, int width, int height, int stride)
    {
        int Colour(int x, int y) => pixels[y * stride + x * 4] | pixels[y * stride + x * 4 + 1] << 8 | pixels[y * stride + x * 4 + 2] << 16;

        var right = new int[height, width];
        var down = new int[height, width];
        for (int y = height - 1; y >= 0; y--)
            for (int x = width - 1; x >= 0; x--)
            {
                right[y, x] = x + 1 < width && Colour(x + 1, y) == Colour(x, y) ? right[y, x + 1] + 1 : 1;
                down[y, x] = y + 1 < height && Colour(x, y + 1) == Colour(x, y) ? down[y + 1, x] + 1 : 1;
            }

        ScreenRect? best = null;
        long bestArea = 0;
        for (int y = 0; y + MinSide <= height; y++)
            for (int x = 0; x + MinSide <= width; x++)
            {
                // The top edge runs right from the corner and the left edge down from it; the
                // right edge starts where the top one ends and must meet a bottom edge in the
                // corner's colour (the runs keep every edge in that one colour).
                for (int w = right[y, x]; w >= MinSide && (long)w * down[y, x] > bestArea; w--)
                {
                    int x2 = x + w - 1;
                    for (int h = Math.Min(down[y, x], down[y, x2]); h >= MinSide && (long)w * h > bestArea; h--)
                        if (right[y + h - 1, x] >= w)
                        {
                            best = new ScreenRect(x, y, x2, y + h - 1);
                            bestArea = (long)w * h;
                            break;
                        }
                }
            }
        return best;
    }
}
