/*
 * Holds the public key that Updater passes to UpdateSignature.Verify when checking update lists
 * read from the web.
 */
namespace DrataVel.Shared;

/// <summary>
/// The public half of the update signing key: update lists downloaded from the web are checked
/// against it.
/// </summary>
public static class UpdatePublicKey
{
    public const string Base64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3XE4XgiAnTOXHUrSQt2kmCkcYX++Dm6PcbIJzimH2dbZKVtAfYDXn0WGN3OkZC7sbVCLZzzArs4fDrIaZcQ6gw==";
}
