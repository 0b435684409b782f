/*
 * Licence codes and the licence store, with the test's own signing key: the store is pointed at
 * it and at a fresh file for each test (LicenseStore's internal setters), so these tests run one
 * after the other.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Automation;
using DrataVel.Shared;
using Messages;

namespace DrataVel.Tests.Client;

[CollectionDefinition("licence store")]
public sealed class LicenceStoreCollection { }

/// <summary>Codes signed with the test's own key, which the store trusts while a test runs.</summary>
static class TestLicences
{
    public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    public static readonly DateTime Issued = new(2026, 3, 1, 12, 30, 0, DateTimeKind.Utc);

    public static string Code(DateTime? expiry, string? machine = null) =>
        new License2(LicenseKind.User, machine ?? License2.GetMachineId(), Issued, expiry, "Ann").Sign(Key);

    /// <summary>Trusts only the test key and stores the licence in a fresh file.</summary>
    public static void UseFreshStore()
    {
        LicenseStore.TrustedKeys = [PublicKey];
        LicenseStore.FilePath = Path.Combine(TestFiles.NewDir(), "licence.json");
    }

    public static void Store(string code, DateTime lastSeen) =>
        File.WriteAllText(LicenseStore.FilePath, JsonSerializer.Serialize(new { key = code, lastSeen = lastSeen.ToString("o") }));
}

[Collection("licence store")]
public sealed class LicenceTests
{
    private static readonly string OtherMachine = License2.FormatGrouped(new byte[10]);

    public LicenceTests() => TestLicences.UseFreshStore();

    [Fact]
    public void A_signed_code_parses_back_field_for_field_whatever_its_grouping_case_or_prefix()
    {
        var license = new License2(LicenseKind.Developer, License2.GetMachineId(), TestLicences.Issued, TestLicences.Issued.AddDays(30), "Ann Example");
        var code = license.Sign(TestLicences.Key);
        var bare = code[Strings.LicenseCodePrefix.Length..];
        foreach (var variant in new[] { code, code.ToLowerInvariant(), bare.Replace("-", ""), $" {bare.Replace('-', ' ')} " })
        {
            Assert.Equal(license, License2.ParseVerified(variant, TestLicences.PublicKey, out var error));
            Assert.Equal("", error);
        }
        Assert.True(License2.ParseVerified(TestLicences.Code(null), TestLicences.PublicKey, out _)!.IsPerpetual);
    }

    [Fact]
    public void Bad_codes_are_refused_and_with_several_keys_a_signature_mismatch_never_hides_another_error()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var otherPublic = Convert.ToBase64String(otherKey.ExportSubjectPublicKeyInfo());
        var payload = new License2(LicenseKind.User, License2.GetMachineId(), TestLicences.Issued, null, "Ann").ToPayload();
        string SignBody(byte[] body) => Base32.Encode([.. body, .. TestLicences.Key.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)]);
        var code = TestLicences.Code(null);
        var altered = code[..^3] + (code[^3] == '0' ? '1' : '0') + code[^2..];
        var truncated = SignBody(payload[..17]);
        string? Error(string text, params string[] keys) { License2.ParseWithAnyKey(text, keys, out var e); return e; }

        Assert.Equal(Strings.LicenseFormatDecodeFailed, Error(code + "U", TestLicences.PublicKey));
        Assert.Equal(Strings.LicenseFormatTooShort, Error(code[..40], TestLicences.PublicKey));
        Assert.Equal(Strings.LicenseSignatureInvalid, Error(altered, TestLicences.PublicKey));
        Assert.Equal(Strings.LicenseVersionUnknown, Error(SignBody([3, .. payload[1..]]), TestLicences.PublicKey));
        Assert.Equal(Strings.LicenseFormatTruncated, Error(truncated, TestLicences.PublicKey));
        Assert.Equal(Strings.LicenseFormatTruncated, Error(truncated, otherPublic, TestLicences.PublicKey));
        Assert.Equal(Strings.LicenseFormatTruncated, Error(truncated, TestLicences.PublicKey, otherPublic));
        Assert.Equal(Strings.LicenseSignatureInvalid, Error(code, otherPublic, otherPublic));
        Assert.Null(License2.ParseWithAnyKey(code, [], out var none));
        Assert.Equal("", none);
    }

    [Fact]
    public void Activate_saves_only_a_code_for_this_machine_that_is_valid_now()
    {
        Assert.Equal(Strings.LicenseOtherMachine, LicenseStore.Activate(TestLicences.Code(null, OtherMachine)).Message);
        Assert.False(LicenseStore.Activate(TestLicences.Code(DateTime.UtcNow.AddDays(-1))).IsValid);
        Assert.False(File.Exists(LicenseStore.FilePath));

        var code = TestLicences.Code(DateTime.UtcNow.AddDays(1));
        Assert.True(LicenseStore.Activate("  " + code + " ").IsValid);
        var loaded = LicenseStore.Load();
        Assert.True(loaded.IsValid);
        Assert.Equal(code, loaded.Detail);
    }

    [Fact]
    public void Load_refuses_no_file_another_machine_an_expired_code_and_a_clock_set_back_behind_the_last_seen_time()
    {
        Assert.Equal(Strings.LicenseMissing, LicenseStore.Load().Message);

        TestLicences.Store(TestLicences.Code(null, OtherMachine), DateTime.UtcNow);
        Assert.Equal(Strings.LicenseWrongMachine, LicenseStore.Load().Message);

        TestLicences.Store(TestLicences.Code(DateTime.UtcNow.AddDays(-1)), DateTime.UtcNow);
        Assert.StartsWith(Strings.StoredLicenseExpiredPrefix, LicenseStore.Load().Message);

        // Valid by the clock until tomorrow, but the program was last seen here in two days' time.
        TestLicences.Store(TestLicences.Code(DateTime.UtcNow.AddDays(1)), DateTime.UtcNow.AddDays(2));
        Assert.False(LicenseStore.Load().IsValid);
        Assert.True(LicenseStore.Load(DateTime.UtcNow).IsValid);
    }

    [Fact]
    public void Hardware_ids_format_and_decode_back_and_only_ten_bytes_make_one()
    {
        byte[] id = [1, 2, 3, 4, 5, 6, 7, 8, 9, 250];
        var text = License2.FormatGrouped(id);
        Assert.Equal(id, License2.DecodeHardwareId(text));
        Assert.Equal(id, License2.DecodeHardwareId(text.ToLowerInvariant().Replace("-", " ")));
        Assert.True(License2.SameKey(text, text.ToLowerInvariant().Replace("-", "")));
        Assert.Throws<FormatException>(() => License2.DecodeHardwareId(License2.FormatGrouped(new byte[9])));
        Assert.Throws<FormatException>(() => License2.DecodeHardwareId(License2.FormatGrouped(new byte[11])));
    }
}
