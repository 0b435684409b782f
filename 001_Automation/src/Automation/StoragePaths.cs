/*
 * Works out where the app keeps its files: a default base folder under the user's roaming
 * application data, optionally redirected to a named subfolder below it. The data, log, temp and
 * export folders all follow ResolvedBasePath, so setting BasePath moves them together. The backup
 * folder stays under the default base. MigrateLegacyData moves an older application-data folder
 * into the default location once, and records a failed move in a text file inside that location.
 */
using System;
using System.IO;

namespace Automation;

public static class StoragePaths
{
    private static readonly string defaultBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Messages.Strings.bZ());
    /// <summary>
    /// Null until BasePath is set. The value is a folder name that ResolvePath nests under the
    /// default base, not a full path.
    /// </summary>
    private static string? basePathOverride;

    public static string GetBasePath()
    {
        return defaultBasePath;
    }

    public static string BasePath
    {
        // Returns null until a value is set, despite the non-nullable type. ResolvedBasePath
        // relies on that null check.
        get { return basePathOverride!; }
        set { basePathOverride = value; }
    }

    public static string ResolvedBasePath()
    {
        // With an override named n, the result is defaultBasePath/fG()/n; without one it is
        // defaultBasePath itself.
        if (BasePath != null)
        {
            return ResolvePath(BasePath);
        }

        return defaultBasePath;
    }

    public static string ResolvePath(string name)
    {
        return Path.Combine(defaultBasePath, Messages.Strings.fG(), name);
    }

    public static string GetDataFolder()
    {
        return Path.Combine(ResolvedBasePath(), Messages.Strings.fg());
    }

    public static string GetLogFolder()
    {
        return Path.Combine(ResolvedBasePath(), Messages.Strings.fH());
    }

    public static string GetTempFolder()
    {
        return Path.Combine(ResolvedBasePath(), Messages.Strings.fh());
    }

    public static string GetBackupFolder()
    {
        // Always built on defaultBasePath, so backups stay put when BasePath redirects everything
        // else.
        return Path.Combine(defaultBasePath, Messages.Strings.fI());
    }

    public static string GetExportFolder()
    {
        return Path.Combine(ResolvedBasePath(), Messages.Strings.fi());
    }

    public static void MigrateLegacyData()
    {
        string legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Messages.Strings.fJ());
        // Acts only when the new folder is absent and the legacy one exists, so it never merges
        // into an existing folder.
        if (Directory.Exists(defaultBasePath)||
            !Directory.Exists(legacyPath))
        {
            return;
        }

        try
        {
            Directory.Move(legacyPath, defaultBasePath);
        }
        catch (Exception ex)
        {
            // Any failure while writing the error note is swallowed, so migration never throws to
            // its caller.
            try
            {
                // Creating the folder here means later calls stop at the early return and will not
                // retry the move.
                Directory.CreateDirectory(defaultBasePath);
                var errorPath = Path.Combine(defaultBasePath, Messages.Strings.CJ());
                File.AppendAllText(errorPath, $"{Messages.Strings.fj()}{legacyPath}{Messages.Strings.cR()}{ex.Message}{Messages.Strings.Ci()}");
            }
            catch
            {
            }
        }
    }
}
