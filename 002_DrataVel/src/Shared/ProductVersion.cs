namespace DrataVel.Shared;

/// <summary>
/// The product's version.
/// </summary>
public static class ProductVersion
{
    /// <summary>What the product version reads as.</summary>
    public const string Shown = "1.0.0";
}
