/*
 * A profile's settings, read from settings.json in its data folder (StoragePaths.GetDataFolder,
 * so set the profile's BasePath first). A missing or unreadable file gives the defaults.
 */
using System.IO;
using System.Text.Json;
using Automation;

namespace DrataVel.Services;

public sealed class Settings
{
    public static string FilePath => Path.Combine(StoragePaths.GetDataFolder(), "settings.json");

    /// <summary>The game's address, opened in the profile's browser.</summary>
    public string GameAddress { get; set; } = "about:blank";
    /// <summary>The key that mounts and dismounts, as a KeySpec.</summary>
    public string MountKey { get; set; } = "";
    public bool AlertCaptcha { get; set; } = true;
    public bool AlertDisconnect { get; set; } = true;
    public bool AlertDied { get; set; } = true;
    public string? DiscordWebhook { get; set; }

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch (Exception ex)
        {
            Logger.WriteWithPrefix("Settings: not readable — " + ex.Message);
        }
        return new();
    }
}
