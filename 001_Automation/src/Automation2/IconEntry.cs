/*
 * The icons a profile can wear, one for each job the game has (SkillBook.GameJobs). The art is not
 * here: every icon is a blank picture.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrataVel.Services;

namespace Automation2;

public sealed class IconEntry
{
    private const int IconSize = 24;
    private readonly string job;

    private IconEntry(string job) => this.job = job;

    public static IReadOnlyList<IconEntry> KnownEntries { get; } = SkillBook.GameJobs.Select(job => new IconEntry(job)).ToArray();

    /// <summary>The key a profile saves as its JobIcon.</summary>
    public string GetName() => job;

    /// <summary>The label shown for the icon.</summary>
    public string GetImageKey() => job;

    public ImageSource GetIcon() =>
        BitmapSource.Create(IconSize, IconSize, 96, 96, PixelFormats.Bgra32, null, new byte[IconSize * IconSize * 4], IconSize * 4);
}
