/*
 * Kinds of licence, stored as a byte starting at 1.
 */
namespace DrataVel.Shared;

/// <summary>
/// The kind a licence represents.
///
/// - User: a user of the product.
/// - Developer: a developer.
/// </summary>
public enum LicenseKind : byte
{
    User = 1,
    Developer = 2,
}
