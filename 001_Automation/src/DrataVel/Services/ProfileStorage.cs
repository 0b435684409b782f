/*
 * The saved profiles (profiles.json in the app's base folder) and each profile's own folder,
 * StoragePaths.ResolvePath(id). A profile's window holds a lock file in that folder while it is
 * open; IsRunning tells by trying to take that lock.
 */
using System.IO;
using System.Text.Json;
using Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DrataVel.Services;

public sealed class ProfileInfo : ObservableObject
{
    private string _name = "";

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Observable, so the profile list shows an edited name at once; written out here so
    /// profiles.json keeps its order of members.</summary>
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    /// <summary>The chosen IconEntry's name, or empty for none.</summary>
    public string JobIcon { get; set; } = "";
    public DateTime? LastPlayed { get; set; }
}

public static class ProfileStorage
{
    private const string LockFileName = "running.lock";

    public static string FilePath => Path.Combine(StoragePaths.GetBasePath(), "profiles.json");

    public static List<ProfileInfo> LoadProfiles()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<ProfileInfo>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex)
        {
            Logger.WriteWithPrefix("Profiles: not readable — " + ex.Message);
        }
        return new();
    }

    public static void SaveProfiles(IEnumerable<ProfileInfo> profiles)
    {
        try
        {
            Directory.CreateDirectory(StoragePaths.GetBasePath());
            File.WriteAllText(FilePath, JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Logger.WriteWithPrefix("Profiles: save failed — " + ex.Message);
        }
    }

    /// <summary>Taken by a profile's window for as long as it is open; disposing it lets go.</summary>
    public static FileStream HoldRunningLock(string id)
    {
        Directory.CreateDirectory(StoragePaths.ResolvePath(id));
        return new FileStream(LockPath(id), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public static bool IsRunning(string id)
    {
        if (!File.Exists(LockPath(id)))
            return false;
        try
        {
            using var probe = new FileStream(LockPath(id), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>Removes the profile's folder and everything in it.</summary>
    public static void DeleteProfileData(string id)
    {
        try
        {
            if (Directory.Exists(StoragePaths.ResolvePath(id)))
                Directory.Delete(StoragePaths.ResolvePath(id), true);
        }
        catch (Exception ex)
        {
            Logger.WriteWithPrefix("Profiles: couldn't delete a profile's data — " + ex.Message);
        }
    }

    private static string LockPath(string id) => Path.Combine(StoragePaths.ResolvePath(id), LockFileName);
}
