/*
 * Checks the detached signature of an update list: base64 of an ECDSA P-256/SHA-256 signature in
 * IEEE P1363 form (r||s, as License2 signs), against a base64 SubjectPublicKeyInfo key.
 */
using System.Security.Cryptography;

namespace DrataVel.Shared;

public static class UpdateSignature
{
    /// <summary>Whether the signature matches the data; anything malformed reads as false, never a throw.</summary>
    public static bool Verify(byte[] data, string signature, string publicKeyBase64)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return key.VerifyData(data, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
