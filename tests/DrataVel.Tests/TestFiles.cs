/*
 * What the tests share: fresh temporary folders, SHA-256 in the update list's form, a folder
 * served over http on 127.0.0.1 that records what it was asked for, and a folder of update parts
 * with the list that names them.
 */
extern alias launcher;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using launcher::DrataVel.Launcher;

namespace DrataVel.Tests;

static class TestFiles
{
    public static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dratavel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A launch pass made at the given Unix time in milliseconds, as LaunchToken makes them.</summary>
    public static string PassAt(long ms) => ms + Messages.Strings.FullStop
        + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Messages.Strings.LaunchSecretUtf8), Encoding.UTF8.GetBytes(ms.ToString())));

    /// <summary>Writes an executable file (a stand-in program).</summary>
    public static void WriteScript(string path, string text)
    {
        File.WriteAllText(path, text);
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }
}

/// <summary>Serves the files of a folder on 127.0.0.1 and records every path asked for.</summary>
sealed class WebFolder : IDisposable
{
    private readonly HttpListener listener = new();
    public string Root { get; }
    public string Url { get; }
    public ConcurrentQueue<string> Asked { get; } = new();

    public WebFolder(string root)
    {
        Root = root;
        Url = $"http://127.0.0.1:{TestFiles.FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            Asked.Enqueue(path);
            var file = Path.Combine(Root, path);
            if (File.Exists(file))
            {
                var bytes = File.ReadAllBytes(file);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

/// <summary>A folder holding update parts (zips) and the list naming them.</summary>
sealed class ListFolder
{
    public string Dir { get; } = TestFiles.NewDir();
    public UpdateManifest List { get; } = new() { Version = "2.0" };
    public string ListPath => Path.Combine(Dir, "list.json");

    /// <summary>Adds a part holding these files; a file given as executable keeps its mode when unpacked.</summary>
    public UpdateManifest.Bundle AddPart(string name, params (string Path, string Text)[] files)
    {
        var zip = Path.Combine(Dir, name + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (path, text) in files)
            {
                var entry = archive.CreateEntry(path);
                entry.ExternalAttributes = 0b1000_000_111_101_101 << 16;   // a regular file, rwxr-xr-x
                using var s = entry.Open();
                s.Write(Encoding.UTF8.GetBytes(text));
            }
        var bytes = File.ReadAllBytes(zip);
        var part = new UpdateManifest.Bundle { Name = name, Url = name + ".zip", Size = bytes.Length, Sha256 = TestFiles.Sha(bytes) };
        foreach (var (path, text) in files)
        {
            var content = Encoding.UTF8.GetBytes(text);
            part.Files.Add(new() { Path = path, Size = content.Length, Sha256 = TestFiles.Sha(content) });
        }
        List.Bundles.Add(part);
        return part;
    }

    public string Write()
    {
        File.WriteAllText(ListPath, JsonSerializer.Serialize(List));
        return ListPath;
    }
}
