/*
 * Mutable rectangle within a captured frame, holding the bar hue chosen for it and the learned
 * full-bar end that RegionScanner reads and updates between frames.
 */
namespace Automation;

public class ScanRegion
{
    private int left;
    private int top;
    private int width;
    private int height;
    private double? hue;
    /// <summary>
    /// Null until MeasureRegion first sees a near-full bar: a column count from the region's left
    /// edge.
    /// </summary>
    private int? fullBarEnd;

    public int GetLeft() => this.left;

    public void SetLeft(int value) => this.left = value;

    public int GetTop() => this.top;

    public void SetTop(int value) => this.top = value;

    public int GetWidth() => this.width;

    public void SetWidth(int value) => this.width = value;

    public int GetHeight() => this.height;

    public void SetHeight(int value) => this.height = value;

    public double? GetHue() => this.hue;

    public void SetHue(double? value) => this.hue = value;

    public int? GetFullBarEnd() => this.fullBarEnd;

    public void SetFullBarEnd(int? value) => this.fullBarEnd = value;

    /// <summary>
    /// Requires height 2, stricter than ClampRegion, which accepts a single row.
    /// </summary>
    public bool IsValid() => this.GetWidth() >= 2 && this.GetHeight() >= 2;
}
