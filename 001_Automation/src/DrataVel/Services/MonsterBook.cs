/*
 * The monsters the user has described: each with a name, a level, a tier, a picture copied into
 * the book's picture folder, and the keys linked to it (a key belongs to one entry at a time).
 * Kept in monsterbook.json in the app's base folder, read when the book is made and written by
 * Save, after SkillBook's pattern.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DrataVel.Services;

public sealed partial class MonsterEntry : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private int _level;
    [ObservableProperty] private string _tier = "";
    /// <summary>The picture's file name in MonsterBook.PictureFolder, or null for none.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PictureImage))]
    private string? _picture;

    public List<string> Links { get; set; } = new();

    /// <summary>The picture as an image, or null when there is none or it won't load.</summary>
    [JsonIgnore]
    public ImageSource? PictureImage
    {
        get
        {
            try
            {
                var file = Picture is null ? null : Path.Combine(MonsterBook.PictureFolder, Picture);
                return file is not null && File.Exists(file) ? SkillBook.Image(File.ReadAllBytes(file)) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}

public sealed class MonsterBook
{
    public static string FilePath => Path.Combine(StoragePaths.GetBasePath(), "monsterbook.json");
    public static string PictureFolder => Path.Combine(StoragePaths.GetBasePath(), "MonsterPictures");

    private static readonly JsonSerializerOptions Json = CatalogueJson.Options;

    public ObservableCollection<MonsterEntry> Entries { get; } = new();

    public MonsterBook()
    {
        try
        {
            if (File.Exists(FilePath))
                foreach (var entry in JsonSerializer.Deserialize<List<MonsterEntry>>(File.ReadAllText(FilePath), Json) ?? new List<MonsterEntry>())
                    Entries.Add(entry);
        }
        catch (Exception ex)
        {
            Logger.WriteWithPrefix("Monster book: import failed — " + ex.Message);
        }
    }

    public void Add(MonsterEntry entry) => Entries.Add(entry);

    /// <summary>Copies the picture into PictureFolder under a new name and points the entry at it; its old picture file goes.</summary>
    public void SetPicture(MonsterEntry entry, string file)
    {
        Directory.CreateDirectory(PictureFolder);
        var name = Guid.NewGuid().ToString("N") + Path.GetExtension(file);
        File.Copy(file, Path.Combine(PictureFolder, name));
        var old = entry.Picture;
        entry.Picture = name;
        if (old is not null)
            try { File.Delete(Path.Combine(PictureFolder, old)); } catch { }
    }

    /// <summary>Links the key to this entry, taking it from any other.</summary>
    public void Link(MonsterEntry entry, string key)
    {
        foreach (var other in Entries)
            other.Links.Remove(key);
        entry.Links.Add(key);
    }

    public void Unlink(MonsterEntry entry) => entry.Links.Clear();

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(StoragePaths.GetBasePath());
            // .tmp then Move, so a crash mid-write can't leave the book half-written.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(Entries.ToList(), Json));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Logger.WriteWithPrefix("Monster book: save failed — " + ex.Message);
        }
    }
}
