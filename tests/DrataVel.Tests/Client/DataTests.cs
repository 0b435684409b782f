/*
 * What the client keeps on disk: its folders and the move of legacy data, the webhook alerts'
 * rules, the names cache, timed-key files, the skill catalogue, the profiles and the monster book.
 * All of it lives in the one application-data folder, so these tests run one after the other.
 */
using System.Text.Json;
using Automation;
using Automation2;
using DrataVel.Services;
using Messages;

namespace DrataVel.Tests.Client;

[Collection("app data")]
public sealed class DataTests
{
    private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    [Fact]
    public void A_profile_moves_every_folder_but_the_backups_under_its_own()
    {
        var root = StoragePaths.GetBasePath();
        try
        {
            StoragePaths.BasePath = "p1";
            Assert.Equal(Path.Combine(root, Strings.fG(), "p1"), StoragePaths.ResolvedBasePath());
            Assert.Equal(Path.Combine(root, Strings.fG(), "p1", Strings.fg()), StoragePaths.GetDataFolder());
            Assert.Equal(Path.Combine(root, Strings.fG(), "p1", Strings.fH()), StoragePaths.GetLogFolder());
            Assert.Equal(Path.Combine(root, Strings.fI()), StoragePaths.GetBackupFolder());
        }
        finally { StoragePaths.BasePath = null!; }
        Assert.Equal(Path.Combine(root, Strings.fh()), StoragePaths.GetTempFolder());
    }

    [Fact]
    public void Legacy_data_moves_in_once_and_a_failed_move_leaves_a_note()
    {
        var root = StoragePaths.GetBasePath();
        if (Directory.Exists(root)) Directory.Delete(root, true);
        var legacy = Directory.CreateDirectory(Path.Combine(AppData, Strings.fJ())).FullName;
        File.WriteAllText(Path.Combine(legacy, "old.txt"), "old");
        StoragePaths.MigrateLegacyData();
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "old.txt")));
        Assert.False(Directory.Exists(legacy));

        // A legacy folder on another file system (/dev/shm) can't be renamed into place.
        Directory.Delete(root, true);
        var elsewhere = Path.Combine("/dev/shm", Guid.NewGuid().ToString("N"));
        var stranded = Directory.CreateDirectory(Path.Combine(elsewhere, Strings.fJ())).FullName;
        var appDataVariable = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", elsewhere);
        try { StoragePaths.MigrateLegacyData(); }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appDataVariable);
            Directory.Delete(elsewhere, true);
        }
        Assert.StartsWith(Strings.fj() + stranded + Strings.cR(), File.ReadAllText(Path.Combine(root, Strings.CJ())));
    }

    [Fact]
    public async Task Webhook_alerts_go_only_to_discord_addresses_and_never_for_a_disabled_kind()
    {
        var hook = $"https://{Strings.fX()}{Strings.fZ()}1/token";
        Assert.True(WebhookNotifier.IsAllowedWebhookUrl(hook));
        Assert.True(WebhookNotifier.IsAllowedWebhookUrl($" https://{Strings.fy()}{Strings.fZ()}x "));
        Assert.False(WebhookNotifier.IsAllowedWebhookUrl(hook.Replace("https", "http")));
        Assert.False(WebhookNotifier.IsAllowedWebhookUrl($"https://example.invalid{Strings.fZ()}1"));
        Assert.False(WebhookNotifier.IsAllowedWebhookUrl($"https://{Strings.fX()}/other"));
        Assert.False(WebhookNotifier.IsAllowedWebhookUrl(null!));

        var notifier = new WebhookNotifier(new Settings { DiscordWebhook = hook, AlertCaptcha = false, AlertDied = true });
        int Attempts() => Directory.GetFiles(StoragePaths.GetLogFolder()).Sum(f => File.ReadLines(f).Count(l => l.Contains(Strings.mk() + "HttpRequestException")));
        Directory.CreateDirectory(StoragePaths.GetLogFolder());
        var before = Attempts();
        Assert.False(await notifier.SendAsync(WebhookNotifier.AlertKind.Captcha, "captcha"));
        Assert.Equal(before, Attempts());
        Assert.False(await notifier.SendAsync(WebhookNotifier.AlertKind.Died, "died"));   // sent, and no such host here
        Assert.Equal(before + 1, Attempts());
        Assert.False(await notifier.SendAsync(WebhookNotifier.AlertKind.Died, "again"));   // within the cooldown
        Assert.Equal(before + 1, Attempts());
    }

    [Fact]
    public void The_names_cache_keeps_five_field_cards_once_each_and_saves_every_change()
    {
        PageCache.ClearAll();
        Assert.True(PageCache.AddEntry(["k", "a", "b", "c", "d"]));
        Assert.False(PageCache.AddEntry(["k", "e", "f", "g", "h"]));
        Assert.False(PageCache.AddEntry(["short", "a"]));
        Assert.False(PageCache.AddEntry(["", "a", "b", "c", "d"]));
        Assert.True(PageCache.AddEntry(["j", "a", "b", "c", "d"]));
        Assert.True(PageCache.RemoveEntry("j"));
        Assert.False(PageCache.RemoveEntry("j"));
        Assert.Equal("""{"k":["a","b","c","d"]}""", File.ReadAllText(PageCache.GetFilePath()));
        Assert.Equal(PageCache.ExportJson(), File.ReadAllText(PageCache.GetFilePath()));
        Assert.Equal(1, PageCache.ClearAll());
        Assert.Equal(0, PageCache.Count());
    }

    [Fact]
    public void A_full_names_cache_drops_its_oldest_cards_for_new_ones()
    {
        PageCache.ClearAll();
        for (var i = 0; i < 2000; i++) PageCache.AddEntry([$"k{i:0000}", "a", "b", "c", "d"]);
        foreach (var key in new[] { "n1", "n2", "n3" }) Assert.True(PageCache.AddEntry([key, "a", "b", "c", "d"]));
        var keys = JsonDocument.Parse(File.ReadAllText(PageCache.GetFilePath())).RootElement.EnumerateObject().Select(p => p.Name).ToList();
        Assert.Equal(2000, keys.Count);
        Assert.Equal(["k0003", "k0004"], keys.Take(2));
        Assert.Equal(["n1", "n2", "n3"], keys.TakeLast(3));
    }

    [Fact]
    public void Timed_keys_written_read_back_the_same()
    {
        var rows = new[] { new TimedKey { Name = " Buff ", Key = "2, 4", EveryMinutes = 500 }, new TimedKey { Name = "Food", Key = "9", EveryMinutes = 0 } };
        var read = TimedKeyFile.Read(TimedKeyFile.Write(rows), out var error);
        Assert.Equal("", error);
        Assert.Equal([("Buff", "2, 4", 180, true), ("Food", "9", 1, true)], read!.Select(k => (k.Name, k.Key, k.EveryMinutes, k.Ready)));
    }

    [Theory]
    [InlineData("{", "That file is not valid JSON.")]
    [InlineData("""{"format":"x"}""", "Not a timed-keys file")]
    [InlineData("""{"format":"DrataVel timed keys","version":1.5}""", "The file's version is missing")]
    [InlineData("""{"format":"DrataVel timed keys","version":2}""", "This file is version 2")]
    [InlineData("""{"format":"DrataVel timed keys","version":1}""", "The file has no \"keys\" list.")]
    [InlineData("""{"format":"DrataVel timed keys","version":1,"keys":[]}""", "The \"keys\" list is empty")]
    [InlineData("""{"format":"DrataVel timed keys","version":1,"keys":[1]}""", "Key 1 is not an object.")]
    [InlineData("""{"format":"DrataVel timed keys","version":1,"keys":[{"name":" "}]}""", "Key 1 has no name.")]
    [InlineData("""{"format":"DrataVel timed keys","version":1,"keys":[{"name":"a\u0001"}]}""", "Key 1's name")]
    [InlineData("""{"format":"DrataVel timed keys","version":1,"keys":[{"name":"a","key":"1,2"}]}""", "Key 1 (\"a\")'s key \"1,2\"")]
    [InlineData("""{"format":"DrataVel timed keys","version":1,"keys":[{"name":"a","key":"1","evermin":200}]}""", "Key 1 (\"a\")'s recast")]
    public void A_timed_keys_file_is_refused_whole_with_the_first_fault(string text, string error)
    {
        Assert.Null(TimedKeyFile.Read(text, out var message));
        Assert.StartsWith(error, message);
    }

    [Fact]
    public void A_timed_keys_file_over_the_row_cap_is_refused()
    {
        var rows = Enumerable.Range(0, TimedKeyFile.MaxRows + 1).Select(i => new TimedKey { Name = "k" + i, Key = "1" });
        Assert.Null(TimedKeyFile.Read(TimedKeyFile.Write(rows), out var error));
        Assert.Equal("The 21 keys is over the game's 20-key cap.", error);
    }

    [Fact]
    public void A_developer_edits_the_skill_catalogue_on_disk_and_a_user_gets_the_packed_one()
    {
        var wasDeveloper = App.IsDeveloper;
        try
        {
            App.IsDeveloper = true;
            if (File.Exists(SkillBook.FilePath)) File.Delete(SkillBook.FilePath);
            var book = new SkillBook();
            var changes = 0;
            book.Changed += () => changes++;
            book.Add(new SkillEntry { Job = "Novice", Name = "First Aid" });
            book.Add(new SkillEntry { Job = "Knight", Name = "Pierce" });
            book.Add(new SkillEntry { Job = "Swordman", Name = "Bash" });
            book.Add(new SkillEntry { Job = "Wizard", Name = "Storm" });
            book.Add(new SkillEntry { Job = "Gunslinger", Name = "Shot" });
            Assert.Equal(5, changes);

            var reloaded = new SkillBook();
            Assert.Equal(["First Aid", "Bash", "Pierce"], reloaded.SkillsFor("knight").Select(s => s.Name));
            Assert.Equal(book.Entries[1].Id, reloaded.Find(book.Entries[1].Id)!.Id);
            Assert.Equal(["Novice", "Swordman", "Knight", "Rune Knight"], SkillBook.Lineage("Rune Knight"));
            Assert.Equal(["Unknown"], SkillBook.Lineage("Unknown"));
            Assert.Equal([.. SkillBook.GameJobs, "Gunslinger"], reloaded.Jobs);

            App.IsDeveloper = false;
            var packed = new SkillBook();
            Assert.Empty(packed.Entries);
            packed.Add(new SkillEntry { Job = "Novice", Name = "Not saved" });
            App.IsDeveloper = true;
            Assert.Equal(5, new SkillBook().Entries.Count);
        }
        finally { App.IsDeveloper = wasDeveloper; }
    }

    [Fact]
    public void Profiles_are_saved_and_read_back_and_deleting_one_removes_its_folder()
    {
        var profile = new ProfileInfo { Name = "Alt", JobIcon = IconEntry.KnownEntries[0].GetName(), LastPlayed = new DateTime(2026, 5, 1) };
        ProfileStorage.SaveProfiles([profile]);
        var loaded = Assert.Single(ProfileStorage.LoadProfiles());
        Assert.Equal((profile.Id, "Alt", SkillBook.GameJobs[0], profile.LastPlayed), (loaded.Id, loaded.Name, loaded.JobIcon, loaded.LastPlayed));
        Assert.Equal(SkillBook.GameJobs, IconEntry.KnownEntries.Select(i => i.GetName()));

        Directory.CreateDirectory(StoragePaths.ResolvePath(profile.Id));
        Assert.False(ProfileStorage.IsRunning(profile.Id));
        ProfileStorage.DeleteProfileData(profile.Id);
        Assert.False(Directory.Exists(StoragePaths.ResolvePath(profile.Id)));
        File.WriteAllText(ProfileStorage.FilePath, "not json");
        Assert.Empty(ProfileStorage.LoadProfiles());
    }

    [Fact]
    public void A_monster_keeps_its_copied_picture_and_a_key_links_to_one_monster_across_a_reload()
    {
        if (File.Exists(MonsterBook.FilePath)) File.Delete(MonsterBook.FilePath);
        var book = new MonsterBook();
        var poring = new MonsterEntry { Name = "Poring", Level = 1, Tier = "Normal" };
        var drops = new MonsterEntry { Name = "Drops", Level = 3 };
        book.Add(poring);
        book.Add(drops);
        var source = Path.Combine(TestFiles.NewDir(), "poring.png");
        File.WriteAllBytes(source, [1, 2, 3]);
        book.SetPicture(poring, source);
        book.Link(poring, "F1");
        book.Link(drops, "F1");
        book.Link(drops, "F2");
        book.Save();

        var reloaded = new MonsterBook();
        Assert.Equal([("Poring", 1, "Normal", 0), ("Drops", 3, "", 2)], reloaded.Entries.Select(e => (e.Name, e.Level, e.Tier, e.Links.Count)));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(MonsterBook.PictureFolder, reloaded.Entries[0].Picture!)));
        reloaded.Unlink(reloaded.Entries[1]);
        Assert.Empty(reloaded.Entries[1].Links);
    }
}
