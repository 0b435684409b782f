/*
 * Holds the regions the minimap tracker last measured (x1, y1, x2, y2 relative to the game
 * canvas), for readers on other threads.
 */
namespace Automation;

public static class HitTestHelper
{
    private static readonly object Lock = new();
    private static double[]? cachedRegions;

    /// <summary>Null until a region has been published.</summary>
    public static double[]? GetCachedRegions()
    {
        lock (Lock) return cachedRegions;
    }

    public static void SetCachedRegions(double[] regions)
    {
        lock (Lock) cachedRegions = regions;
    }
}
