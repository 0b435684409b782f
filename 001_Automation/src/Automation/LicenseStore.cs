/*
 * Keeps the accepted licence code and a last-seen UTC time in a JSON file, and checks the code
 * again on every Load. Activate verifies a newly entered code against the trusted keys and this
 * machine, then writes it to the file. Load reads the code back, runs the same checks, and judges
 * expiry against the later of the clock and the stored last-seen time, which it moves forward as
 * it goes. File read and write failures are swallowed, so a missing or unreadable file reads as no
 * licence.
 */
using System.IO;
using System.Text.Json.Serialization;
using Messages;

namespace Automation;

/// <summary>
/// Remembers the last accepted code in %AppData% so the user isn't re-prompted each launch. The
/// store caches no verification result — every launch re-parses the code and takes "now" as the later of
/// the local clock and the last-seen time recorded here, so winding the clock back can't get a
/// lapsed licence accepted (the file lives on the user's own machine, so this is only tamper-evident,
/// not tamper-proof).
/// </summary>
public static class LicenseStore
{
    /// <summary>
    /// The setter is internal so the location can be redirected; every read and write goes through
    /// this path.
    /// </summary>
    public static string FilePath { get; internal set; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.ApplicationDataVendorDir, Strings.LicenseFileName);
    /// <summary>
    /// Load and Activate try these keys in order through ParseWithAnyKey.
    /// </summary>
    internal static string[] TrustedKeys { get; set; } = LicenseKeys.KnownKeys;

    private sealed class StoredLicense
    {
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("lastSeen")] public string LastSeen { get; set; } = "";
    }

    /// <summary>
    /// Detail carries the stored code text whenever a code was found, so callers can show it even
    /// when the check fails.
    /// </summary>
    public sealed record LicenseCheckResult(License2? License, bool IsValid, string Message)
    {
        public string Detail { get; init; } = "";
    }

    /// <summary>Checks the stored code: it must verify, belong to this machine and not have expired.</summary>
    public static LicenseCheckResult Load(DateTime? now = null)
    {
        StoredLicense? stored = null;
        // Malformed JSON or an unreadable file leaves stored null, which is then reported as a
        // missing licence.
        try { if (File.Exists(FilePath)) stored = System.Text.Json.JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(FilePath)); }
        catch { }
        if (stored is null || stored.Key.Length == 0)
            return new(null, false, Strings.LicenseMissing);
        var license = License2.ParseWithAnyKey(stored.Key, TrustedKeys, out var error);
        if (license is null) return new(null, false, error) { Detail = stored.Key };
        // The machine check comes before any time handling, so a code for another machine never
        // updates last-seen.
        if (!License2.SameKey(license.HardwareId, License2.GetMachineId()))
            return new(license, false, Strings.LicenseWrongMachine) { Detail = stored.Key };
        // If the clock has been set two days behind the last-seen time, the last-seen time is used
        // instead, so a licence that lapsed in between stays lapsed.
        var nowUtc = EffectiveNow(stored, now);
        // Recorded before the expiry test, so even a failed check moves last-seen forward.
        Remember(stored, nowUtc);
        if (!license.IsValidAt(nowUtc))
        {
            // Expiry cannot be null here, because IsValidAt returns true whenever it is null.
            var message = Strings.StoredLicenseExpiredPrefix + license.Expiry!.Value.ToLocalTime().ToString(Strings.MachineListDateTimeFormat) + Strings.StoredLicenseExpiredSuffix;
            return new(license, false, message) { Detail = stored.Key };
        }
        return new(license, true, license.Describe()) { Detail = stored.Key };
    }

    /// <summary>For a freshly-entered code: it must verify, belong to this machine and be valid now; then it is saved.</summary>
    public static LicenseCheckResult Activate(string key, DateTime? now = null)
    {
        var license = License2.ParseWithAnyKey(key, TrustedKeys, out var error);
        if (license is null) return new(null, false, error);
        if (!License2.SameKey(license.HardwareId, License2.GetMachineId())) return new(license, false, Strings.LicenseOtherMachine);
        // Uses the raw clock and ignores any last-seen time in an existing file.
        var nowUtc = now ?? DateTime.UtcNow;
        if (!license.IsValidAt(nowUtc)) return new(license, false, Strings.LicenseExpiredPrefix + license.Expiry!.Value.ToLocalTime().ToString(Strings.MachineListDateTimeFormat) + Strings.FullStop);
        // Stores the trimmed text as entered, not the normalised form, and replaces any earlier
        // code and last-seen time.
        var stored = new StoredLicense { Key = key.Trim(), LastSeen = nowUtc.ToString(Strings.RoundTripDateFormat) };
        Save(stored);
        return new(license, true, license.Describe()) { Detail = stored.Key };
    }

    // A supplied time is used as is; otherwise "now" is the later of the clock and the last-seen time on disk.
    private static DateTime EffectiveNow(StoredLicense stored, DateTime? supplied)
    {
        // A caller-supplied time bypasses the last-seen floor entirely.
        if (supplied is { } given) return given.ToUniversalTime();
        var candidate = DateTime.UtcNow;
        var last = LastSeenUtc(stored);
        return last is null || last.Value < candidate ? candidate : last.Value;
    }

    /// <summary>
    /// An empty or unparseable value gives null, which EffectiveNow treats as having no floor.
    /// </summary>
    private static DateTime? LastSeenUtc(StoredLicense stored) =>
        DateTime.TryParse(stored.LastSeen, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    private static void Remember(StoredLicense stored, DateTime nowUtc)
    {
        var last = LastSeenUtc(stored);
        // Skips the write when last-seen is already within a minute of now, so repeated loads
        // don't rewrite the file; a later last-seen is never moved back.
        if (last is not null && last.Value >= nowUtc.AddMinutes(-1)) return;
        stored.LastSeen = nowUtc.ToString(Strings.RoundTripDateFormat);
        Save(stored);
    }

    private static void Save(StoredLicense stored)
    {
        try
        {
            // Creates the folder on first save; failures here or in the write are ignored, so
            // Activate can still report success without a file.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(stored, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
