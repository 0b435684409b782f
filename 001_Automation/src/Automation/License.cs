/*
 * Turns a licence record into a signed base32 code and back. ToPayload lays the fields out in a
 * fixed byte order, Sign appends a 64-byte ECDSA signature and encodes the result with the Base32
 * class below, and ParseVerified strips separators and prefix, checks the signature over all but
 * the last 64 bytes, then reads the fields back in the same order. Hardware ids travel as 10 raw
 * bytes in the payload but as grouped text elsewhere, so FormatGrouped and DecodeHardwareId must
 * stay inverses. GetMachineId derives this machine's id in the same form, so SameKey can compare
 * it with a licence's id.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Messages;
using Microsoft.Win32;
using Mode = DrataVel.Shared.LicenseKind;

namespace Automation;

/// <summary>
/// A license code describing one machine's entitlement. Payload layout:
///   0     version        (1)
///   1     edition        (1)
///   2-11  hardware id    (10 bytes, the decoded machine id)
///   12-15 issued         (uint32 minutes since 2025-01-01 UTC)
///   16-19 expiry         (uint32 minutes; 0xFFFFFFFF = never)
///   20+   licensee       (1 length byte + up to 24 UTF-8 bytes)
/// The code is a prefix followed by base32 of payload + 64-byte ECDSA/SHA-256 signature, with a group hyphen
/// every 5 chars.
/// </summary>
public sealed record License2(Mode Edition, string HardwareId, DateTime Issued, DateTime? Expiry, string Licensee)
{
    /// <summary>
    /// Written as the first payload byte; ParseVerified rejects any code whose first byte differs,
    /// so changing it invalidates every code already issued.
    /// </summary>
    private const byte Version = 2;

    /// <summary>
    /// Issued and expiry are stored as whole minutes since this instant, so a uint32 spans roughly
    /// 8,000 years.
    /// </summary>
    private static readonly DateTime Epoch = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private const uint NeverExpires = uint.MaxValue;

    public bool IsPerpetual => Expiry is null;
    /// <summary>
    /// Expiry is exclusive: at exactly the expiry instant the licence is no longer valid, and with
    /// no expiry every time is valid.
    /// </summary>
    public bool IsValidAt(DateTime utc) => Expiry is not { } e || utc < e;
    public string Describe() => Edition == Mode.Developer ? Strings.LicenseFieldPerpetual :
        Expiry is { } e ? Strings.LicenseValidUntilPrefix + e.ToLocalTime().ToString(Strings.MachineListDateTimeFormat) : Strings.LicenseFieldNever;

    /// <summary>The exact bytes that get signed/verified.</summary>
    public byte[] ToPayload()
    {
        // The cut counts characters, not bytes, so a 24-character name with non-ASCII letters
        // encodes to more than 24 bytes; the reader relies only on the length byte written below.
        var nameBytes = Encoding.UTF8.GetBytes(Licensee.Length > 24 ? Licensee[..24] : Licensee);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Version);
        w.Write((byte)Edition);
        // Throws FormatException when the id does not decode to exactly 10 bytes, so an ill-formed
        // HardwareId makes both ToPayload and Sign fail.
        w.Write(DecodeHardwareId(HardwareId));
        w.Write(EncodeMinutes(Issued));
        // A null expiry is written as uint.MaxValue, which ParseVerified maps back to null.
        w.Write(Expiry is { } e ? EncodeMinutes(e) : NeverExpires);
        w.Write((byte)nameBytes.Length);
        w.Write(nameBytes);
        return ms.ToArray();
    }

    /// <summary>Prefix + payload followed by the raw r||s signature, as base32 in groups of five.</summary>
    public string Sign(ECDsa key)
    {
        var body = ToPayload();
        // The P1363 format gives r and s as fixed-width halves, 64 bytes for a 256-bit curve,
        // which is the length ParseVerified slices off the end.
        var sig = key.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Strings.LicenseCodePrefix + Hyphenate(Base32.Encode(body.Concat(sig).ToArray()));
    }

    /// <summary>
    /// Parses and verifies the code against each key in turn. The error string explains the failure
    /// (a verifier mismatch is only reported if no other error was seen).
    /// </summary>
    public static License2? ParseWithAnyKey(string rawCode, IEnumerable<string> verificationKeys, out string error)
    {
        error = "";
        foreach (var key in verificationKeys)
        {
            var license = ParseVerified(rawCode, key, out var e);
            if (license is not null)
            {
                error = "";
                return license;
            }
            // The first error is always kept; a later error replaces it only if it does not start
            // with VerifierMatchPrefix, so such messages never overwrite an earlier one.
            if (error.Length == 0 || !e.StartsWith(Strings.VerifierMatchPrefix)) error = e;
        }
        // An empty key list also ends here, with an empty error string.
        return null;
    }

    public static License2? ParseVerified(string rawCode, string publicKeyDer, out string error)
    {
        error = "";
        // Keeping only letters and digits drops hyphens and spaces, so a pasted code parses the
        // same whatever its grouping.
        var alnum = new string(rawCode.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // The slice always removes two characters when the text starts with
        // LicenseCodePrefixLetters.
        if (alnum.StartsWith(Strings.LicenseCodePrefixLetters)) alnum = alnum[2..];
        byte[] all;
        try { all = Base32.Decode(alnum); }
        catch { error = Strings.LicenseFormatDecodeFailed; return null; }
        // Requires the 64 signature bytes plus a body of at least 17 bytes before any cryptography
        // runs.
        if (all.Length < 64 + 17) { error = Strings.LicenseFormatTooShort; return null; }
        var body = all[..^64];
        var sig = all[^64..];
        using var key = ECDsa.Create();
        // Throws, rather than setting error, if publicKeyDer is not valid base64 or not a
        // SubjectPublicKeyInfo.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyDer), out _);
        // The signature is checked before any field is read, so an unsigned body never reaches the
        // reader.
        if (!key.VerifyData(body, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        { error = Strings.LicenseSignatureInvalid; return null; }
        try
        {
            using var r = new BinaryReader(new MemoryStream(body));
            if (r.ReadByte() != Version) { error = Strings.LicenseVersionUnknown; return null; }
            // The byte is cast without a range check, so an edition value the enum does not name
            // still parses.
            var edition = (Mode)r.ReadByte();
            var hardwareId = FormatGrouped(r.ReadBytes(10));
            var issued = Epoch.AddMinutes(r.ReadUInt32());
            var exp = r.ReadUInt32();
            DateTime? expiry = exp == NeverExpires ? null : Epoch.AddMinutes(exp);
            // The length byte is read first; ReadBytes returns fewer bytes at end of stream
            // instead of throwing, so a short name is taken as is.
            var licensee = Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
            return new License2(edition, hardwareId, issued, expiry, licensee);
        }
        catch (EndOfStreamException) { error = Strings.LicenseFormatTruncated; return null; }
    }

    /// <summary>
    /// Rounds to the nearest minute and clamps times before Epoch to 0; for example, Epoch plus
    /// 90.6 minutes encodes as 91.
    /// </summary>
    private static uint EncodeMinutes(DateTime utc) => (uint)Math.Max(0, Math.Round((utc.ToUniversalTime() - Epoch).TotalMinutes));

    /// <summary>A fingerprint of this machine: the Windows machine GUID (or the machine name if it can't be read), salted and hashed.</summary>
    public static string GetMachineId()
    {
        string machineGuid;
        try
        {
            // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same
            // value as a 64-bit one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Strings.MachineGuidKeyPath);
            machineGuid = key?.GetValue(Strings.MachineGuid) as string ?? Environment.MachineName;
        }
        catch { machineGuid = Environment.MachineName; }
        // Lower-casing before hashing makes the id independent of the GUID's case; only the first
        // 10 of the 32 hash bytes are kept, which is the length DecodeHardwareId requires.
        return FormatGrouped(SHA256.HashData(Encoding.UTF8.GetBytes(Strings.MachineIdSalt + machineGuid.ToLowerInvariant()))[..10]);
    }

    /// <summary>Bytes → upper base32 grouped in fours ("AXLX-FV36-T5IJ-5RJ6").</summary>
    public static string FormatGrouped(byte[] bytes) => Hyphenate(Base32.Encode(bytes), 4);

    /// <summary>Reverse of <see cref="FormatGrouped"/>: grouping and case are ignored. Throws on anything that isn't 10 bytes.</summary>
    public static byte[] DecodeHardwareId(string s)
    {
        // Uses the same character filter as ParseVerified, so separators are ignored, and I, L and
        // O are read as Base32.Decode maps them.
        var bytes = Base32.Decode(new string(s.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray()));
        // Sixteen or seventeen characters decode to 10 bytes, because leftover bits fewer than 8
        // are dropped.
        if (bytes.Length != 10) throw new FormatException(Strings.AuthKeyHashBytes);
        return bytes;
    }

    /// <summary>Whether two ids are the same — spacing, punctuation and case in them don't matter.</summary>
    public static bool SameKey(string a, string b) => string.Equals(new string(a.Where(char.IsLetterOrDigit).ToArray()), new string(b.Where(char.IsLetterOrDigit).ToArray()), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits the text into groups of n, with the last group possibly shorter; for example, 16
    /// characters with n = 5 give groups of 5, 5, 5 and 1.
    /// </summary>
    private static string Hyphenate(string s, int n = 5) =>
        string.Join(Strings.GroupSeparator, Enumerable.Range(0, (s.Length + n - 1) / n).Select(i => s.Substring(i * n, Math.Min(n, s.Length - i * n))));
}

/// <summary>Tiny base32 implementation (Crockford-style alphabet, no padding); I and L read as 1, O as 0.</summary>
public static class Base32
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Encode(byte[] b)
    {
        var sb = new StringBuilder();
        int v = 0, bits = 0;
        foreach (var x in b)
        {
            // v is never reset; shifting drops its old high bits, and only the low bits still
            // pending are read, so input of any length works.
            v = v << 8 | x;
            bits += 8;
            while (bits >= 5) { bits -= 5; sb.Append(Alphabet[(v >> bits) & 0x1F]); }
        }
        // Leftover bits are padded with zeros on the right to form one last symbol; for example,
        // one byte gives a 5-bit symbol and then a 3-bit one padded with two zeros.
        if (bits > 0) sb.Append(Alphabet[(v << (5 - bits)) & 0x1F]);
        return sb.ToString();
    }

    public static byte[] Decode(string s)
    {
        var bytes = new List<byte>();
        int v = 0, bits = 0;
        foreach (var ch in s)
        {
            var c = ch switch { 'I' or 'L' => '1', 'O' => '0', _ => ch };
            // Lower-case letters are rejected too, so callers upper-case the text first.
            var i = Alphabet.IndexOf(c); if (i < 0) throw new FormatException(Strings.LicenseInvalidCharacterPrefix + ch + Strings.LicenseInvalidCharacterSuffix);
            v = v << 5 | i; bits += 5;
            // Trailing bits fewer than 8 are discarded, which undoes the zero padding that Encode
            // adds.
            if (bits >= 8) { bytes.Add((byte)((v >> (bits - 8)) & 0xFF)); bits -= 8; }
        }
        return bytes.ToArray();
    }
}
