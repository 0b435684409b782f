/*
 * Holds the skill catalogue as an observable list of entries and answers which skills a job has by
 * walking the fixed parent map from that job up to the root. The constructor fills Entries once,
 * from the editable JSON file in a developer build or from the packed resource otherwise. Add and
 * Remove change the list and then call Save, which writes only in a developer build but always
 * raises Changed. Icons come from a folder on disk when developing and from a packed dictionary,
 * decoded on first use, otherwise; each entry's IconImage picks its source the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Automation;
using Automation2;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DrataVel.Services;

/// <summary>
/// One skill on a job's tree. Icon is the file name of its PNG;
/// IconImage displays it.
/// </summary>
public sealed partial class SkillEntry : ObservableObject {
    /// <summary>The skill icon as an image, or null when there is none
    /// or it won't load.</summary>
    [JsonIgnore]
    public ImageSource IconImage {
        // Rebuilt on every read with no caching, so each binding refresh decodes the file or
        // packed bytes again; the change notification raised for Icon is what prompts that
        // refresh.
        get {
            if (Icon == null)
                return null;
            try {
                // The shipped catalogue when not editing, since the edit copy
                // isn't shipped to the user's PC; the editor reads its own copy.
                var bytes = App.IsDeveloper
                    ? (File.Exists(Path.Combine(SkillBook.IconFolder, Icon))
                        ? File.ReadAllBytes(Path.Combine(SkillBook.IconFolder, Icon))
                        : null)
                    : SkillBook.ShippedIcon(Icon);
                return bytes == null ? null : SkillBook.Image(bytes);
            } catch {
                return null; // a broken icon is simply shown as none
            }
        }
    }

    /// <summary>
    /// A fresh GUID for each new entry; deserialization replaces it with the stored Id, and the Id
    /// both identifies the entry for Find and names its icon file in SetIcon.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    [ObservableProperty] private string _job = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IconImage))]
    private string _icon; // file name, or null for none
}

/// <summary>
/// The skill catalogue. In a developer build it is read from and saved to a
/// JSON file in the app's data folder; otherwise the packed catalogue is used
/// and nothing is written.
/// </summary>
public sealed class SkillBook {
    public static string FilePath => Path.Combine(StoragePaths.GetBasePath(), "skillbook.json");
    public static string IconFolder => Path.Combine(StoragePaths.GetBasePath(), "SkillIcons");

    /// <summary>
    /// Looks up the packed icon bytes by file name; returns null when the name is absent, including
    /// when the packed set failed to load.
    /// </summary>
    public static byte[] ShippedIcon(string name)
        => Shipped.Value.GetValueOrDefault(name);

    /// <summary>A decoded skill icon as a frozen bitmap.</summary>
    public static ImageSource Image(byte[] bytes) {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap no longer depends on the
        // MemoryStream afterward.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is set, so the height is scaled to keep the image's aspect ratio.
        bitmap.DecodePixelWidth = 64;
        bitmap.StreamSource = new MemoryStream(bytes);
        bitmap.EndInit();
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // created it.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Raised after every save.</summary>
    public event Action Changed;

    /// <summary>Every job of the tree, the highest class first and the root last.</summary>
    public static readonly string[] GameJobs = {
        // Third class
        "Rune Knight", "Royal Guard", "Arch Wizard", "Warlock",
        "Sniper", "Minstrel", "High Priest", "Champion",
        // Second class
        "Knight", "Crusader", "Wizard", "Sage", "Hunter", "Bard", "Priest", "Monk",
        // First class
        "Swordman", "Mage", "Archer", "Acolyte",
        "Novice",
    };

    /// <summary>Who each job evolves from, so the tree nests under the right
    /// branch instead of standing beside it. Names match Lineage()'s steps.</summary>
    private static readonly Dictionary<string, string> Parent = new(StringComparer.OrdinalIgnoreCase) {
        // first class under the root
        ["Swordman"] = "Novice", ["Mage"] = "Novice", ["Archer"] = "Novice", ["Acolyte"] = "Novice",
        // second class under the first
        ["Knight"] = "Swordman", ["Crusader"] = "Swordman",
        ["Wizard"] = "Mage", ["Sage"] = "Mage",
        ["Hunter"] = "Archer", ["Bard"] = "Archer",
        ["Priest"] = "Acolyte", ["Monk"] = "Acolyte",
        // third class under the second
        ["Rune Knight"] = "Knight", ["Royal Guard"] = "Crusader",
        ["Arch Wizard"] = "Wizard", ["Warlock"] = "Sage",
        ["Sniper"] = "Hunter", ["Minstrel"] = "Bard",
        ["High Priest"] = "Priest", ["Champion"] = "Monk",
    };

    /// <summary>The root first, then each first class followed by its second
    /// classes, each of those followed by its third class.</summary>
    public static readonly string[] TreeOrder = {
        "Novice",
        "Swordman", "Knight", "Rune Knight", "Crusader", "Royal Guard",
        "Mage", "Wizard", "Arch Wizard", "Sage", "Warlock",
        "Archer", "Hunter", "Sniper", "Bard", "Minstrel",
        "Acolyte", "Priest", "High Priest", "Monk", "Champion",
    };

    private static readonly JsonSerializerOptions Json = CatalogueJson.Options;
    /// <summary>
    /// Built once, on the first ShippedIcon call, into a map from icon file name to PNG bytes that
    /// are stored as base64 text; Lazy makes that first build thread-safe by default.
    /// </summary>
    private static readonly Lazy<Dictionary<string, byte[]>> Shipped = new(() => {
        try {
            var text = ResourceCrypto.DecryptResource("SkillIcons.json");
            if (text != null && JsonSerializer.Deserialize<Dictionary<string, string>>(text) is { } icons)
                return icons.ToDictionary(kv => kv.Key, kv => Convert.FromBase64String(kv.Value));
        } catch (Exception ex) {
            // Any failure, bad base64 included, is logged and leaves an empty map, so every packed
            // icon then reads as none.
            Logger.WriteWithPrefix("Skillbook: default catalogue isn't readable — " + ex.Message);
        }
        return new Dictionary<string, byte[]>();
    });

    public ObservableCollection<SkillEntry> Entries { get; } = new();

    public SkillBook() {
        try {
            // A developer without the file yet starts with no entries; a resource that yields null
            // text likewise gives none.
            var text = App.IsDeveloper
                ? (File.Exists(FilePath) ? File.ReadAllText(FilePath) : null)
                // the packed catalogue in a distributed build
                : ResourceCrypto.DecryptResource("skillbook.json");
            if (text != null)
                foreach (var entry in JsonSerializer.Deserialize<List<SkillEntry>>(text, Json) ?? new List<SkillEntry>())
                    Entries.Add(entry);
        } catch (Exception ex) {
            // Deserialization finishes before any entry is added, so a malformed catalogue leaves
            // Entries empty rather than partly filled.
            Logger.WriteWithPrefix("Skillbook: Import failed — " + ex.Message);
        }
    }

    /// <summary>The evolution chain from the root down to this job, at most 10 steps.</summary>
    public static List<string> Lineage(string job) {
        var chain = new List<string>();
        var current = job;
        // Walks upward from the job, inserting each step at the front so the root ends up first;
        // for example, "Rune Knight" gives Novice, Swordman, Knight, Rune Knight. A job absent
        // from Parent, an unknown one included, yields just itself, and the 10-step limit ends the
        // walk even if the map were to loop.
        while (current != null && chain.Count < 10) {
            chain.Insert(0, current);
            current = Parent.GetValueOrDefault(current);
        }
        return chain;
    }

    /// <summary>The skills for a job: every entry whose job is in the lineage,
    /// the root's first, each job's in catalogue order.</summary>
    public List<SkillEntry> SkillsFor(string job) {
        // For "Knight" the chain is Novice, Swordman, Knight, so Novice entries get depth 0,
        // Swordman 1 and Knight 2, while entries of any other job get -1 and are dropped. Jobs
        // match case-insensitively, and sorting by depth and then by original index keeps
        // catalogue order within each job.
        var chain = Lineage(job);
        return Entries
            .Select((e, index) => (entry: e, order: index, depth: chain.FindIndex(name =>
                string.Equals(name, e.Job, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.depth >= 0)
            .OrderBy(x => x.depth).ThenBy(x => x.order)
            .Select(x => x.entry)
            .ToList();
    }

    /// <summary>The game's jobs, then any other job the entries use.</summary>
    public List<string> Jobs
        => GameJobs.Concat(Entries.Select(e => e.Job)
            .Where(j => j.Length > 0 && !GameJobs.Contains(j, StringComparer.OrdinalIgnoreCase)))
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Ids are compared exactly, ordinal and case-sensitive; a null id or no match returns null.
    /// </summary>
    public SkillEntry Find(string id)
        => id == null ? null : Entries.FirstOrDefault(e => e.Id == id);

    public void Add(SkillEntry entry) {
        Entries.Add(entry);
        Save();
    }

    /// <summary>
    /// The entry's icon file is deleted with any error ignored, so a missing or locked file doesn't
    /// stop the save that follows.
    /// </summary>
    public void Remove(SkillEntry entry) {
        Entries.Remove(entry);
        if (entry.Icon != null)
            try { File.Delete(Path.Combine(IconFolder, entry.Icon)); } catch { }
        Save();
    }

    /// <summary>Stores the PNG under the entry's id and points the entry at it.
    /// The icon is cleared first, so IconImage is re-read even when the file
    /// name stays the same.</summary>
    public void SetIcon(SkillEntry entry, byte[] png) {
        Directory.CreateDirectory(IconFolder);
        // Named by the entry's Id, so a later icon for the same entry overwrites the earlier file.
        var name = entry.Id + ".png";
        File.WriteAllBytes(Path.Combine(IconFolder, name), png);
        entry.Icon = null;
        // SetIcon doesn't call Save; the new Icon name reaches the catalogue file only on the next
        // Save.
        entry.Icon = name;
    }

    public void Save() {
        if (!App.IsDeveloper) {  // a user's fixed catalogue; nothing on disk
            // Changed still fires here, so listeners refresh after in-memory edits.
            Changed?.Invoke();
            return;
        }

        try {
            Directory.CreateDirectory(StoragePaths.GetBasePath());
            // .tmp then Move, so a crash mid-write can't leave the catalogue half-written.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(Entries.ToList(), Json));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        } catch (Exception ex) {
            Logger.WriteWithPrefix("Skillbook: Save failed — " + ex.Message);  // a failed save is worth knowing about
        }
        // Raised after a failed save too, so listeners learn of the in-memory change either way.
        Changed?.Invoke();
    }
}
