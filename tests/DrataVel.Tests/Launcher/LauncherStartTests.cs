/*
 * The built Launcher started as its own process in a temporary folder, against a list on disk:
 * the client is stood in for by small programs named DrataVel.exe.
 */
extern alias launcher;
using System.Diagnostics;
using System.Text.Json;
using launcher::Automation;

namespace DrataVel.Tests.Launcher;

public sealed class LauncherStartTests
{
    private static readonly string Bin = Path.GetDirectoryName(typeof(LauncherStartTests).Assembly.Location)!;

    private static string NewLauncher(string listPath)
    {
        var dir = TestFiles.NewDir();
        foreach (var file in Directory.GetFiles(Bin, "DrataVel.Launcher*").Append(Path.Combine(Bin, "DrataVel.Shared.dll")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(dir, "launcher.json"), JsonSerializer.Serialize(new { manifestUrl = listPath }));
        return dir;
    }

    private static string Run(string dir)
    {
        var start = new ProcessStartInfo(Path.Combine(dir, "DrataVel.Launcher")) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000));
        return output.Result + errors.Result;
    }

    private static void WaitFor(string file)
    {
        for (var i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
        Assert.True(File.Exists(file), file);
    }

    [Fact]
    public void The_launcher_installs_shows_the_news_and_starts_the_client_with_a_launch_pass()
    {
        var list = new ListFolder();
        var client = ("DrataVel.exe", "#!/bin/sh\nd=$(dirname \"$0\")\nenv > \"$d/env.tmp\" && mv \"$d/env.tmp\" \"$d/env.txt\"\n");
        list.AddPart("core", client, ("dropped.txt", "d"));
        File.WriteAllText(Path.Combine(list.Dir, "news.json"), """{"items":[{"title":"Hello","text":"","image":""}]}""");
        var dir = NewLauncher(list.Write());

        Assert.Contains("== Hello", Run(dir));

        var env = Path.Combine(dir, "app", "env.txt");
        WaitFor(env);
        var pass = File.ReadLines(env).Single(l => l.StartsWith(LaunchToken.LaunchPassVariable + "="))[(LaunchToken.LaunchPassVariable.Length + 1)..];
        Assert.True(LaunchToken.Verify(pass));

        // A new version that only drops a file is installed too.
        list.List.Version = "3.0";
        list.List.Bundles.Clear();
        list.AddPart("next", client);
        list.Write();
        Run(dir);
        Assert.False(File.Exists(Path.Combine(dir, "app", "dropped.txt")));
        Assert.Equal("3.0", JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "app", "installed.json"))).RootElement.GetProperty("Version").GetString());
    }

    [Fact]
    public void The_launcher_does_not_start_the_client_again_while_it_runs()
    {
        var dir = NewLauncher(Path.Combine(TestFiles.NewDir(), "none.json"));
        var app = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
        File.Copy("/bin/sleep", Path.Combine(app, "DrataVel.exe"));
        // Started through this link, the process is named DrataVel, as the client is on Windows.
        File.CreateSymbolicLink(Path.Combine(app, "DrataVel"), "DrataVel.exe");
        using var client = Process.Start(Path.Combine(app, "DrataVel"), "30");
        try
        {
            Assert.Contains("already running", Run(dir));
            Assert.Single(Process.GetProcessesByName("DrataVel"), p => p.MainModule?.FileName?.StartsWith(app) == true);
        }
        finally { client.Kill(); }
    }

    [Fact]
    public void The_launcher_replaces_itself_and_its_next_start_removes_the_old_copy()
    {
        var list = new ListFolder();
        var script = Path.Combine(list.Dir, "new-launcher");
        TestFiles.WriteScript(script, "#!/bin/sh\ntouch \"$(dirname \"$0\")/new-started\"\n");
        var bytes = File.ReadAllBytes(script);
        list.List.Launcher = new() { Version = "99.0", Url = "new-launcher", Size = bytes.Length, Sha256 = TestFiles.Sha(bytes) };
        var dir = NewLauncher(list.Write());
        var exe = Path.Combine(dir, "DrataVel.Launcher");

        Run(dir);
        Assert.Equal(bytes, File.ReadAllBytes(exe));
        Assert.True(File.Exists(exe + ".old"));
        WaitFor(Path.Combine(dir, "new-started"));

        File.Copy(Path.Combine(Bin, "DrataVel.Launcher"), exe, true);
        list.List.Launcher = null;
        list.Write();
        Run(dir);
        Assert.False(File.Exists(exe + ".old"));
    }
}
