/*
 * The part of a profile window's start and end that is not WPF: the profile's folders
 * (StoragePaths.BasePath), its running lock (ProfileStorage.IsRunning), its name and settings,
 * and StartupCounter's count of starts that did not get the page up.
 */
using System.IO;
using Automation;
using DrataVel.Services;

namespace DrataVel;

public sealed class ProfileSession : IDisposable
{
    private readonly FileStream runningLock;

    private ProfileSession(FileStream runningLock, Settings settings, string? failureMessage)
    {
        this.runningLock = runningLock;
        Settings = settings;
        FailureMessage = failureMessage;
    }

    public Settings Settings { get; }

    /// <summary>StartupCounter's message when earlier starts kept failing, otherwise null.</summary>
    public string? FailureMessage { get; }

    /// <summary>Null when the profile is already open in another window, whose lock is held.</summary>
    public static ProfileSession? Start(string id)
    {
        App.ProfileName = ProfileStorage.LoadProfiles().FirstOrDefault(p => p.Id == id)?.Name ?? id;
        StoragePaths.BasePath = id;
        FileStream runningLock;
        try { runningLock = ProfileStorage.HoldRunningLock(id); }
        catch (IOException) { return null; }
        var failure = StartupCounter.TryBeginAttempt() ? null : StartupCounter.FailureMessage;
        return new ProfileSession(runningLock, Settings.Load(), failure);
    }

    /// <summary>The page is up: this start no longer counts as a failing one.</summary>
    public void PageUp() => StartupCounter.Checkpoint();

    /// <summary>A normal close: the count is cleared and the lock let go.</summary>
    public void Dispose()
    {
        StartupCounter.Cleanup();
        runningLock.Dispose();
    }
}
