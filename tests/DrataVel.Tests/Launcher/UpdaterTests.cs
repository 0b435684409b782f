/*
 * The Updater's jobs in this process: its folder (AppContext.BaseDirectory) is pointed at a fresh
 * temporary folder for each test, so these tests run alone, one after the other.
 */
extern alias launcher;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using launcher::DrataVel.Launcher;

namespace DrataVel.Tests.Launcher;

[CollectionDefinition("launcher folder", DisableParallelization = true)]
public sealed class LauncherFolderCollection { }

[Collection("launcher folder")]
public sealed class UpdaterTests : IDisposable
{
    private const string BaseDirectory = "APP_CONTEXT_BASE_DIRECTORY";
    private readonly object? before = AppContext.GetData(BaseDirectory);
    private readonly string home = TestFiles.NewDir();

    public UpdaterTests() => AppContext.SetData(BaseDirectory, home + Path.DirectorySeparatorChar);
    public void Dispose() => AppContext.SetData(BaseDirectory, before);

    private string App(string file = "") => Path.Combine(home, "app", file);

    private void Remember(string url) =>
        File.WriteAllText(Path.Combine(home, "launcher.json"), JsonSerializer.Serialize(new { manifestUrl = url }));

    private async Task<Updater> CheckedAsync(string url)
    {
        Remember(url);
        var updater = new Updater();
        Assert.True(await updater.CheckAsync(default));
        return updater;
    }

    [Fact]
    public async Task Check_reads_the_list_on_disk_that_launcher_json_names()
    {
        Assert.False(await new Updater().CheckAsync(default));   // no address at all: nowhere to look
        var list = new ListFolder();
        list.AddPart("core", ("a.txt", "a"));
        var updater = await CheckedAsync(list.Write());
        Assert.Equal("2.0", updater.Latest!.Version);
        Assert.Equal("a.txt", updater.Latest.Bundles[0].Files[0].Path);
    }

    [Fact]
    public async Task A_list_on_the_web_is_refused_when_its_signature_does_not_verify()
    {
        var list = new ListFolder();
        File.WriteAllText(list.Write() + ".sig", Convert.ToBase64String(new byte[64]));
        using var web = new WebFolder(list.Dir);
        Remember(web.Url + "list.json");
        var updater = new Updater();
        Assert.False(await updater.CheckAsync(default));
        Assert.Null(updater.Latest);
        Assert.Equal(["list.json", "list.json.sig"], web.Asked);
    }

    [Fact]
    public async Task A_moved_list_is_followed_only_to_https_and_when_unread_the_first_is_kept_and_nothing_remembered()
    {
        using var web = new WebFolder(TestFiles.NewDir());
        var list = new ListFolder();
        list.List.MovedTo = web.Url + "list.json";
        var updater = await CheckedAsync(list.Write());
        Assert.Equal("2.0", updater.Latest!.Version);
        Assert.Empty(web.Asked);

        // An https server here that hangs up at once: the move is followed, and nothing is read there.
        var https = new TcpListener(IPAddress.Loopback, 0);
        https.Start();
        var hungUp = https.AcceptTcpClientAsync().ContinueWith(t => t.Result.Close());
        list.List.MovedTo = $"https://127.0.0.1:{((IPEndPoint)https.LocalEndpoint).Port}/list.json";
        list.Write();
        Assert.Equal("2.0", (await CheckedAsync(list.ListPath)).Latest!.Version);
        await hungUp;
        https.Stop();
        Assert.Equal(list.ListPath, new Updater().ManifestUrl());
    }

    [Fact]
    public async Task Changed_files_are_the_missing_the_wrong_sized_and_those_whose_hash_differs_from_installed_json()
    {
        var list = new ListFolder();
        var files = list.AddPart("core", ("same.txt", "same"), ("missing.txt", "m"), ("size.txt", "size"), ("hash.txt", "hash")).Files;
        var updater = await CheckedAsync(list.Write());
        Directory.CreateDirectory(App());
        File.WriteAllText(App("same.txt"), "same");
        File.WriteAllText(App("size.txt"), "sized");
        File.WriteAllText(App("hash.txt"), "hash");
        var installed = new InstalledState();
        foreach (var f in files) installed.Files[f.Path] = f.Sha256;
        installed.Files["hash.txt"] = TestFiles.Sha("older"u8.ToArray());
        File.WriteAllText(App("installed.json"), JsonSerializer.Serialize(installed));
        Assert.Equal(["missing.txt", "size.txt", "hash.txt"], updater.ChangedFiles().Select(f => f.Path));
    }

    [Fact]
    public async Task Install_puts_parts_from_disk_and_http_in_place_drops_old_files_and_records_the_list()
    {
        var list = new ListFolder();
        list.AddPart("core", ("bin/a.txt", "new a"));
        list.AddPart("extra", ("b.txt", "b"));
        using var web = new WebFolder(list.Dir);
        list.List.Bundles[1].Url = web.Url + "extra.zip";
        Directory.CreateDirectory(App());
        File.WriteAllText(App("old.txt"), "old");
        File.WriteAllText(App("installed.json"), JsonSerializer.Serialize(new InstalledState { Files = { ["old.txt"] = "00" } }));
        var updater = await CheckedAsync(list.Write());
        var fractions = new List<double>();
        updater.Progress += (_, f) => { if (f is { } x) fractions.Add(x); };

        await updater.UpdateAppAsync(updater.ChangedFiles(), default);

        Assert.Equal("new a", File.ReadAllText(App("bin/a.txt")));
        Assert.Equal("b", File.ReadAllText(App("b.txt")));
        Assert.Contains("extra.zip", web.Asked);
        Assert.False(File.Exists(App("old.txt")));
        Assert.Equal(["bin/a.txt", "b.txt"], updater.Installed().Files.Keys);
        Assert.Empty(updater.ChangedFiles());
        Assert.Equal(fractions.Order(), fractions);
        Assert.InRange(fractions[0], 0, 1);
        Assert.Equal(1, fractions[^1]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_part_or_a_file_with_the_wrong_hash_is_refused_and_nothing_is_replaced(bool wrongPart)
    {
        var list = new ListFolder();
        var part = list.AddPart("core", ("a.txt", "new"), ("b.txt", "new"));
        if (wrongPart) part.Sha256 = TestFiles.Sha("other"u8.ToArray());
        else part.Files[1].Sha256 = TestFiles.Sha("other"u8.ToArray());
        Directory.CreateDirectory(App());
        File.WriteAllText(App("a.txt"), "old");
        var updater = await CheckedAsync(list.Write());

        await Assert.ThrowsAsync<IOException>(() => updater.UpdateAppAsync(updater.ChangedFiles(), default));

        Assert.Equal("old", File.ReadAllText(App("a.txt")));
        Assert.False(File.Exists(App("b.txt")));
        Assert.False(File.Exists(App("installed.json")));
    }

    [Fact]
    public async Task News_pictures_are_fetched_once_and_only_from_beside_the_list()
    {
        var list = new ListFolder();
        File.WriteAllText(Path.Combine(list.Dir, "news.json"), """{"items":[{"title":"New","text":"t","image":"pics/p.png"}]}""");
        var source = Path.Combine(list.Dir, "pics", "p.png");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.WriteAllBytes(source, [1, 2, 3]);
        var updater = await CheckedAsync(list.Write());
        var cache = TestFiles.NewDir();

        var news = await updater.NewsAsync(default);
        var picture = await updater.NewsImageAsync(news!.Items[0].Image, cache, default);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(picture!));
        File.Delete(source);
        Assert.Equal(picture, await updater.NewsImageAsync("pics/p.png", cache, default));
        Assert.Null(await updater.NewsImageAsync("../list.json", cache, default));
        Assert.Null(await updater.NewsImageAsync(list.ListPath, cache, default));
    }
}
