/*
 * The JSON records the Updater reads and writes: the signed update list, installed.json and the
 * news published beside the list. Every member has a non-null default, so a list that leaves a
 * field out still reads.
 */
namespace DrataVel.Launcher;

/// <summary>The update list: the current version, where the list has moved to, the Launcher and the parts of the Client.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string MovedTo { get; set; } = "";
    public LauncherEntry? Launcher { get; set; }
    public List<Bundle> Bundles { get; set; } = new();

    public sealed class LauncherEntry
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>One downloadable part: a zip holding the listed files under their paths.</summary>
    public sealed class Bundle
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
        public List<FileEntry> Files { get; set; } = new();
    }

    public sealed class FileEntry
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }
}

/// <summary>installed.json: the version installed and each file's SHA-256 by its path.</summary>
public sealed class InstalledState
{
    public string Version { get; set; } = "";
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>news.json: items shown by the Launcher, each with an optional picture beside the list.</summary>
public sealed class NewsFeed
{
    public List<NewsItem> Items { get; set; } = new();

    public sealed class NewsItem
    {
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string Image { get; set; } = "";
    }
}
