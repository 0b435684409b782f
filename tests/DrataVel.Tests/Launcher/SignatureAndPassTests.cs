/*
 * The update list's signature check and the launch pass the Launcher hands the client.
 */
extern alias launcher;
using System.Security.Cryptography;
using DrataVel.Shared;
using launcher::Automation;

namespace DrataVel.Tests.Launcher;

public sealed class SignatureAndPassTests
{
    [Fact]
    public void UpdateSignature_accepts_only_the_signed_bytes_and_never_throws()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var data = "list"u8.ToArray();
        var signature = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        Assert.True(UpdateSignature.Verify(data, signature, publicKey));
        Assert.False(UpdateSignature.Verify("List"u8.ToArray(), signature, publicKey));
        Assert.False(UpdateSignature.Verify(data, signature, UpdatePublicKey.Base64));
        Assert.False(UpdateSignature.Verify(data, "not base64", publicKey));
        Assert.False(UpdateSignature.Verify(data, signature[..20], publicKey));
        Assert.False(UpdateSignature.Verify(data, signature, "AAAA"));
    }

    [Fact]
    public void A_launch_pass_is_accepted_fresh_and_refused_when_too_old_or_altered()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var pass = LaunchToken.Create();

        Assert.True(LaunchToken.Verify(pass));
        Assert.True(LaunchToken.Verify(TestFiles.PassAt(now - 1_000)));
        Assert.False(LaunchToken.Verify(TestFiles.PassAt(now - 61_000)));
        Assert.False(LaunchToken.Verify(TestFiles.PassAt(now + 10_000)));
        Assert.False(LaunchToken.Verify(pass[..^1] + (pass[^1] == '0' ? '1' : '0')));
        Assert.False(LaunchToken.Verify((long.Parse(pass.Split('.')[0]) + 1) + pass[pass.IndexOf('.')..]));
        Assert.False(LaunchToken.Verify(null));
    }
}
