/*
 * Keeps the installed Client current by reading a signed update list and comparing it with
 * installed.json, so that only the files that differ are downloaded, checked and installed.
 * CheckAsync fills Latest and records in _readFrom where the list came from. Resolve,
 * ChangedFiles, UpdateAppAsync and UpdateLauncherAsync all read that state, and the last three use
 * Latest with !, so a successful CheckAsync must come first. Every path from the list goes through
 * Inside, and every download through DownloadAsync followed by a HashMatches check. Progress
 * carries a message and a fraction from 0 to 1, or null when no amount is known.
 */
using DrataVel.Shared;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrataVel.Launcher;

/// <summary>Downloads, verifies and installs the update.</summary>
public sealed class Updater
{
    /// <summary>
    /// One client is shared by every list, news and part download in this class.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Case-insensitive so the list's JSON keys match regardless of case; indentation only affects
    /// what is written to installed.json and launcher.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public string LauncherDir { get; } = AppContext.BaseDirectory;
    /// <summary>
    /// The Client lives in an "app" folder under the launcher's own folder, and every list path is
    /// placed under it by Inside.
    /// </summary>
    public string AppDir => Path.Combine(LauncherDir, "app");
    public string AppExe => Path.Combine(AppDir, "DrataVel.exe");
    private string InstalledFile => Path.Combine(AppDir, "installed.json");

    /// <summary>
    /// Receives a message and a fraction of the work done from 0 to 1, or null when the amount is
    /// unknown.
    /// </summary>
    public event Action<string, double?>? Progress;

    /// <summary>Where the update list was last read from.</summary>
    private string _readFrom = "";

    public InstalledState Installed()
    {
        try
        {
            // A missing, unreadable or malformed installed.json all give an empty state, so
            // ChangedFiles then has no recorded hashes and reports every listed file.
            if (File.Exists(InstalledFile))
                return JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(InstalledFile), Json) ?? new();
        }
        catch { /* treat as empty */ }
        return new InstalledState();
    }

    private string LauncherJson => Path.Combine(LauncherDir, "launcher.json");

    /// <summary>Where the update list lives: the one remembered from the last run if there is one, otherwise the built-in.</summary>
    public string ManifestUrl()
    {
        try
        {
            // Only a non-empty string under manifestUrl counts; any read or parse error falls
            // through to the built-in address.
            if (File.Exists(LauncherJson))
                if (JsonDocument.Parse(File.ReadAllText(LauncherJson)).RootElement.TryGetProperty("manifestUrl", out var u))
                    if (u.GetString() is { Length: > 0 } remembered) return remembered;
        }
        catch { /* no memory: the built-in will do */ }
        return BuiltInManifestUrl;
    }

    /// <summary>
    /// Where the update list lives by default: the assembly's UpdateManifestUrl metadata, or empty
    /// if it has none.
    /// </summary>
    private static string BuiltInManifestUrl
    {
        get => typeof(Updater).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateManifestUrl")?.Value ?? "";
    }

    /// <summary>When reading the update list, what the internet says the time is (from its Date header), or null if it didn't say.</summary>
    public DateTime? InternetTime { get; private set; }

    /// <summary>The update list last read: the current version and every download listed with its size and checksum.</summary>
    public UpdateManifest? Latest { get; private set; }

    /// <summary>
    /// Checks for updates without changing anything: true if the update list could be read, false if
    /// not — nothing here raises except a cancellation. If the list says it has moved to another https
    /// address, it is read over there instead, and that address is remembered for the next run.
    /// </summary>
    public async Task<bool> CheckAsync(CancellationToken ct)
    {
        var url = ManifestUrl();
        // Without a remembered or built-in address there is nowhere to look, so the check reports
        // failure without trying.
        if (url.Length == 0) return false;
        try
        {
            Progress?.Invoke("Checking for updates…", null);
            Latest = await ReadManifestAsync(url, ct);
            _readFrom = url;
            // The list pattern only matches a non-empty MovedTo. The move is followed only to
            // another https address, and only one hop: the list read there is not checked for a
            // further move.
            if (Latest?.MovedTo is [_, ..] moved && moved.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !moved.Equals(url, StringComparison.OrdinalIgnoreCase))
            {
                UpdateManifest? there = null;
                try { there = await ReadManifestAsync(moved, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException) { Trace.WriteLine("moved update list: " + ex.Message); }
                // If the new address yields no list or can't be read, the first list and its
                // address are kept and nothing is remembered.
                if (there is not null)
                {
                    Latest = there;
                    _readFrom = moved;
                    // Saving the address makes ManifestUrl return it on the next run; failing to
                    // save only loses that.
                    try { File.WriteAllText(LauncherJson, JsonSerializer.Serialize(new Dictionary<string, string> { ["manifestUrl"] = moved }, Json)); }
                    catch (Exception ex) { Trace.WriteLine("couldn't save the new update address: " + ex.Message); }
                }
            }
            return Latest is not null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.WriteLine("update check failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Reads one update list: from the web it must carry a valid signature, a copy on disk isn't checked.</summary>
    private async Task<UpdateManifest?> ReadManifestAsync(string url, CancellationToken ct)
    {
        byte[] bytes;
        if (IsWeb(url))
        {
            using (HttpResponseMessage res = await Http.GetAsync(url, ct))
            {
                res.EnsureSuccessStatusCode();
                // Only web reads set InternetTime, so after a read from disk it keeps whatever an
                // earlier read set.
                if (res.Headers.Date is { } when) InternetTime = when.UtcDateTime;
                bytes = await res.Content.ReadAsByteArrayAsync(ct);
            }
            // The signature sits beside the list at the same address plus ".sig" and is checked
            // against the exact bytes received, before any parsing.
            string signature = await Http.GetStringAsync(url + ".sig", ct);
            if (!UpdateSignature.Verify(bytes, signature, UpdatePublicKey.Base64))
                throw new InvalidDataException("the update list isn't signed by DrataVel's developer");
        }
        else bytes = await File.ReadAllBytesAsync(url, ct);
        return Parse(bytes);
    }

    /// <summary>Reads an update list, skipping the UTF-8 marker some programs leave at the front (it isn't JSON).</summary>
    private static UpdateManifest? Parse(byte[] bytes)
    {
        ReadOnlySpan<byte> span = bytes;
        // The marker is stripped only for parsing; the signature check above ran on the bytes as
        // received.
        if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) span = span.Slice(3);
        return JsonSerializer.Deserialize<UpdateManifest>(span, Json);
    }

    /// <summary>The news published beside the update list (news.json), if there is any.</summary>
    public async Task<NewsFeed?> NewsAsync(CancellationToken ct)
    {
        try
        {
            // Resolved against where the list was read from, or the remembered/built-in address if
            // no list has been read yet.
            var url = Resolve("news.json");
            var bytes = IsWeb(url) ? await Http.GetByteArrayAsync(url, ct) : await File.ReadAllBytesAsync(url, ct);
            return ParseNews(bytes);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.WriteLine("news: " + ex.Message);
            return null;
        }
    }

    private static NewsFeed? ParseNews(byte[] bytes)
    {
        ReadOnlySpan<byte> span = bytes;
        if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) span = span.Slice(3);
        return JsonSerializer.Deserialize<NewsFeed>(span, Json);
    }

    /// <summary>A news picture onto disk (it's shown from there) — null if it can't be had.</summary>
    public async Task<string?> NewsImageAsync(string relative, string cacheDir, CancellationToken ct)
    {
        // Only a plain relative path is accepted, so a picture is always looked up beside the
        // update list and never elsewhere on disk or the web.
        if (relative.Length == 0 || IsWeb(relative) || Path.IsPathRooted(relative) || relative.Contains("..")) return null;
        try
        {
            Directory.CreateDirectory(cacheDir);
            // The cache name is the first 16 hex digits of the SHA-256 of the relative path plus
            // its extension, so the same path always maps to the same file and, once it is there,
            // is not fetched again.
            var file = Path.Combine(cacheDir, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(relative))).Substring(0, 16) + Path.GetExtension(relative));
            // Size 0 is harmless because DownloadAsync only uses it for progress, and none is
            // asked for here. The picture takes its cache name only once it is whole.
            if (!File.Exists(file))
            {
                await DownloadAsync(Resolve(relative), file + ".part", 0, ct);
                File.Move(file + ".part", file, true);
            }
            return file;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.WriteLine("news picture: " + ex.Message);
            return null;
        }
    }

    /// <summary>This Launcher's own assembly version.</summary>
    public static Version OwnVersion => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>Whether the update list names a newer Launcher.</summary>
    public bool LauncherUpdateAvailable
    {
        get
        {
            var launcher = Latest?.Launcher;
            // Needs a parseable version strictly above this one and a download address. A list
            // naming 1.2.0 against an own version of 1.1.0 gives true.
            return launcher is not null && Version.TryParse(launcher.Version, out Version? v) && v > OwnVersion && launcher.Url.Length > 0;
        }
    }

    /// <summary>
    /// Puts the new Launcher in place of this one and returns where to start it — this process can't
    /// be overwritten while it's running, but a running program can be moved out of the way.
    /// </summary>
    public async Task<string> UpdateLauncherAsync(CancellationToken ct)
    {
        // Callers must have checked LauncherUpdateAvailable, since Latest and its Launcher are
        // taken as non-null.
        var launcher = Latest!.Launcher!;
        var exe = Environment.ProcessPath!;
        var download = exe + ".new";
        Progress?.Invoke("Updating the Launcher…", 0);
        await DownloadAsync(Resolve(launcher.Url), download, launcher.Size, ct);
        // A file that fails the check is deleted, so a bad download never reaches the swap below.
        if (!HashMatches(download, launcher.Sha256))
        {
            File.Delete(download);
            throw new IOException("The new Launcher didn't download correctly.");
        }
        var old = exe + ".old";
        // File.Move won't overwrite, so a leftover copy from an earlier update has to go first.
        if (File.Exists(old)) File.Delete(old);
        // The running file is renamed rather than overwritten, then the verified download takes
        // its name. The returned path is the same as before but now holds the new Launcher.
        File.Move(exe, old);
        File.Move(download, exe);
        return exe;
    }

    /// <summary>Cleans up after the last launcher update (its older copy of itself), if there was one.</summary>
    public static void CleanOldLauncher()
    {
        var old = Environment.ProcessPath + ".old";
        // At most five tries with 300 ms pauses after failures. If the file is still locked it
        // stays until the next start.
        for (int i = 0; i < 5 && File.Exists(old); i++)  // the old launcher may not have finished exiting yet
        {
            try { File.Delete(old); }
            catch { Thread.Sleep(300); }
        }
    }

    /// <summary>Which of the update list's files aren't on this computer yet: missing, not the right size, or not the same as listed there.</summary>
    public List<UpdateManifest.FileEntry> ChangedFiles()
    {
        var installed = Installed();
        return Latest!.Bundles.SelectMany(b => b.Files)
            .Where(f =>
            {
                var path = Inside(AppDir, f.Path);
                // A missing file or a size mismatch is decided from the disk alone. Otherwise only
                // the hash recorded in installed.json is compared with the list, so the file's
                // contents are not read here.
                if (!File.Exists(path) || new FileInfo(path).Length != f.Size) return true;
                return !installed.Files.TryGetValue(f.Path, out var have)
                    || !have.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();
    }

    /// <summary>
    /// Downloads the changed parts of the new version and puts them in place. On an error nothing has
    /// been replaced: each part is fetched, checked and unpacked into a staging folder first, one after
    /// the other, and only then are the changed files copied into the program.
    /// </summary>
    public async Task UpdateAppAsync(List<UpdateManifest.FileEntry> changed, CancellationToken ct)
    {
        var latest = Latest!;
        var need = changed.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);   // the file paths that actually need to go in

        // A part is downloaded if any one of its files is needed, but below only the needed files
        // are unpacked from it.
        var bundles = latest.Bundles.Where(b => b.Files.Any(f => need.Contains(f.Path))).ToList();   // only the parts being downloaded

        // Where everything lands before it replaces the program — removed at the end.
        var temp = Path.Combine(Path.GetTempPath(), "DrataVelUpdate");
        Directory.CreateDirectory(temp);
        var staging = Path.Combine(temp, "staging");
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        var total = bundles.Sum(b => b.Size);
        var done = 0L;   // bytes from parts already finished
        foreach (var b in bundles)
        {
            var zip = Inside(temp, b.Name + ".zip");
            // A part already on disk is reused only if its hash still matches, which lets a
            // retried update skip what it already fetched.
            if (!(File.Exists(zip) && HashMatches(zip, b.Sha256)))   // keep it on an interrupted update if it downloaded correctly
            {
                // Copied per part so the progress callback adds to a fixed starting point. With
                // parts of 40 MB and 60 MB, 30 MB into the second shows 70 of 100 MB, or 0.7.
                var start = done;
                await DownloadAsync(Resolve(b.Url), zip, b.Size, ct, (got, _) =>
                    Progress?.Invoke("Downloading the update — " + Mb(start + got) + " of " + Mb(total), total > 0 ? (double)(start + got) / total : null));
                if (!HashMatches(zip, b.Sha256))
                {
                    File.Delete(zip);
                    throw new IOException("Part of the update (" + b.Name + ") didn't download correctly — try again.");
                }
            }
            // Also counts parts reused from disk, so the total still reaches the sum of all part
            // sizes.
            done += b.Size;   // counts before the unpacking so the bar doesn't stall
            Progress?.Invoke("Unpacking…", total > 0 ? (double)done / total : null);
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Only what's needed.
                foreach (var f in b.Files.Where(f => need.Contains(f.Path)))
                {
                    // The archive entry must carry exactly the list's path; a part without it
                    // aborts the whole update before anything is installed.
                    var entry = archive.GetEntry(f.Path) ?? throw new IOException("The update is missing " + f.Path + ".");
                    var to = Inside(staging, f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    entry.ExtractToFile(to, true);
                    // Each file is checked on its own after unpacking, in addition to the
                    // whole-part check above.
                    if (!HashMatches(to, f.Sha256)) throw new IOException(f.Path + " in the update is damaged — try again.");
                }
            }
        }

        // Only now, with all of it checked and unpacked, does the program get touched.
        Progress?.Invoke("Installing…", null);
        Directory.CreateDirectory(AppDir);
        foreach (var f in changed)
        {
            var from = Inside(staging, f.Path);
            var to = Inside(AppDir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to, true);
        }
        var keep = latest.Bundles.SelectMany(b => b.Files).Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Read before installed.json is rewritten below, because this step needs the previous
        // version's file list.
        foreach (var path in Installed().Files.Keys.Where(p => !keep.Contains(p)))   // older versions' files that this one no longer has
            try { File.Delete(Inside(AppDir, path)); } catch { /* in use — picked up next time */ }

        var state = new InstalledState { Version = latest.Version };
        // Records every file in the list, not only the changed ones, so the next ChangedFiles
        // compares each file against this version's hashes.
        foreach (var f in latest.Bundles.SelectMany(b => b.Files)) state.Files[f.Path] = f.Sha256;
        // Written only after every copy has succeeded, so an error during copying leaves the
        // previous record in place.
        File.WriteAllText(InstalledFile, JsonSerializer.Serialize(state, Json));
        try { Directory.Delete(temp, true); } catch { /* not fatal */ }
    }

    /// <summary>Whether the Client is running — launching it then would just fail, since it's the same file being updated.</summary>
    public bool AppRunning() => Process.GetProcessesByName("DrataVel").Any(p =>
    {
        // Matching by full path means a same-named program elsewhere on disk does not count as
        // running.
        try { return string.Equals(Path.GetFullPath(p.MainModule?.FileName ?? ""), Path.GetFullPath(AppExe), StringComparison.OrdinalIgnoreCase); }
        catch { return true; }   // can't look at it? assume it's ours rather than launching a second copy
    });

    /// <summary>Starts the installed Client, handing it a launch pass.</summary>
    public void StartApp()
    {
        // Shell execution is turned off because ProcessStartInfo only passes Environment entries
        // to the child when UseShellExecute is false.
        var start = new ProcessStartInfo(AppExe) { WorkingDirectory = AppDir, UseShellExecute = false };
        start.Environment["DRATAVEL_LAUNCH_PASS"] = Automation.LaunchToken.Create();
        Process.Start(start);
    }

    /// <summary>A download's address: as given if it's written out in full, otherwise relative to where the update list was read from.</summary>
    private string Resolve(string url)
    {
        if (IsWeb(url) || Path.IsPathRooted(url)) return url;
        var read = _readFrom.Length > 0 ? _readFrom : ManifestUrl();
        // A list read from disk resolves against its folder with Path.Combine.
        if (!IsWeb(read)) return Path.Combine(Path.GetDirectoryName(read)!, url);
        // With the list at an address ending in /updates/list.json, "parts/a.zip" becomes the same
        // address ending in /updates/parts/a.zip.
        return new Uri(new Uri(read), url).ToString();
    }

    /// <summary>A path from the update list, under the given folder — it may not lead out of it.</summary>
    private static string Inside(string baseDir, string relative)
    {
        var root = Path.GetFullPath(baseDir);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator matters: without it a base folder "app" would also accept a
        // sibling folder "app2". A path like "..\x" resolves outside the base folder and is
        // rejected.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The update names a file outside its folder: " + relative);
        return full;
    }

    /// <summary>
    /// Only these two prefixes count as web; anything else is treated as a path on disk.
    /// </summary>
    private static bool IsWeb(string url) => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                          || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private static async Task DownloadAsync(string url, string to, long size, CancellationToken ct,
                                            Action<long, long>? progress = null)
    {
        // A local copy reports the expected size as done in one step, since no byte count is
        // taken.
        if (!IsWeb(url))   // a copy from somewhere on disk (the update list can point at local folders)
        {
            File.Copy(url, to, true);
            progress?.Invoke(size, size);
            return;
        }
        using HttpResponseMessage res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        await using Stream src = await res.Content.ReadAsStreamAsync(ct);
        // Creates or truncates the target, so a partial file from an earlier try is overwritten.
        // The size is only used for progress, and callers check the hash afterwards.
        await using FileStream dst = File.Create(to);
        var buf = new byte[64 * 1024];
        long got = 0;
        var last = Stopwatch.StartNew();
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            got += n;
            // Progress is sent at most about every 150 ms, plus once after the last read.
            if (last.ElapsedMilliseconds > 150) { progress?.Invoke(got, size); last.Restart(); }   // not on every read — the bar doesn't need that
        }
        progress?.Invoke(got, size);
    }

    /// <summary>Whether a file's SHA-256 is the one the update list gives for it.</summary>
    public static bool HashMatches(string file, string sha256)
    {
        using var s = File.OpenRead(file);
        // Hex output is upper case, and the comparison below ignores case so a list may use
        // either.
        var hash = Convert.ToHexString(SHA256.HashData(s));
        return hash.Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bytes divided by 1,048,576 with one decimal: 5,242,880 bytes shows as "5.0 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1_048_576.0:0.0} MB";
}
