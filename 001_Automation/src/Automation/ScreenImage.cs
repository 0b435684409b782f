/*
 * A picture captured from the game view: BGRA pixels with rows packed (as RegionScanner reads
 * frames), its size in pixels, and the rectangle it was captured at, so that a pixel of it can be
 * mapped back to those coordinates.
 */
namespace Automation;

public sealed class ScreenImage(byte[] pixels, int width, int height, double left, double top, double rectWidth, double rectHeight)
{
    public byte[] GetPixels() => pixels;

    public int GetWidth() => width;

    public int GetHeight() => height;

    /// <summary>Bytes per row, the step RectMath takes from one row to the next.</summary>
    public int Stride() => width * 4;

    /// <summary>An image pixel mapped back to the coordinates the picture was captured at.</summary>
    public (double X, double Y) MapBack(double x, double y) => (left + x * rectWidth / width, top + y * rectHeight / height);
}
