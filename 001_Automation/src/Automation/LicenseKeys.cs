/*
 * Holds the verification keys that LicenseStore passes to ParseWithAnyKey; only the entries of
 * KnownKeys are ever tried.
 */
using Messages;

namespace Automation;

/// <summary>
/// Build-time constants: the ECDsa public keys (SubjectPublicKeyInfo, base64 DER) that verify licence codes.
/// </summary>
public static class LicenseKeys
{
    public const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEGvWR+QkOpPNPgSjcoiUI8Dp5oWFKLUqObXZE1FxDdKX1NIqH8SDqWTsQGcNza0OTAqWJWdhftIaQYHypro4/7A==";

    /// <summary>Every key the app treats as valid verifier material.</summary>
    public static readonly string[] KnownKeys = { PublicKeyBase64 };
}
