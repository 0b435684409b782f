/*
 * The Launcher's start: removes the copy left by its last self-update, checks the update list,
 * replaces itself when a newer Launcher is listed, otherwise installs the changed files of the
 * Client, or a new version that only drops files, unless it is running, shows the news with its
 * pictures and starts the Client with a launch pass. Progress goes to the console.
 */
using System.Diagnostics;
using DrataVel.Launcher;

Updater.CleanOldLauncher();
var updater = new Updater();
updater.Progress += (message, fraction) => Console.WriteLine(fraction is { } f ? $"{message} {f:P0}" : message);
using var cancel = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };

try
{
    if (await updater.CheckAsync(cancel.Token))
    {
        if (updater.LauncherUpdateAvailable)
        {
            // The new Launcher carries on from here: it cleans up this copy and installs the rest.
            Process.Start(new ProcessStartInfo(await updater.UpdateLauncherAsync(cancel.Token)) { UseShellExecute = false });
            return 0;
        }
        if (updater.AppRunning())
            Console.WriteLine("DrataVel is running: the update waits for the next start.");
        else if (updater.ChangedFiles() is var changed && (changed.Count > 0 || updater.Latest!.Version != updater.Installed().Version))
            await updater.UpdateAppAsync(changed, cancel.Token);
        else
            Console.WriteLine("DrataVel is up to date.");
    }
    else Console.WriteLine("No update list could be read.");

    if (await updater.NewsAsync(cancel.Token) is { } news)
        foreach (var item in news.Items)
        {
            Console.WriteLine($"== {item.Title}");
            if (item.Text.Length > 0) Console.WriteLine(item.Text);
            if (item.Image.Length > 0 && await updater.NewsImageAsync(item.Image, Path.Combine(updater.LauncherDir, "news"), cancel.Token) is { } picture)
                Console.WriteLine("Picture: " + picture);
        }
}
catch (Exception ex) when (ex is not OperationCanceledException)
{
    Console.Error.WriteLine("The update failed: " + ex.Message);
}

if (updater.AppRunning()) Console.WriteLine("DrataVel is already running.");
else if (!File.Exists(updater.AppExe)) { Console.Error.WriteLine("DrataVel isn't installed yet."); return 1; }
else updater.StartApp();
return 0;
