/*
 * Keeps a small integer in a file under the resolved storage path, so a run that starts but never
 * cleans up leaves the count raised for the next run. TryBeginAttempt reads the count and writes
 * it back one higher, or refuses once the stored count has reached the limit, which also makes
 * FailureMessage non-null. Cleanup deletes the file for good. Checkpoint, called early in a run,
 * writes back the count that was read before this attempt. All state is static and nothing here
 * locks it.
 */
using System.IO;
using Messages;

namespace Automation;

/// <summary>
/// Counts startup attempts in a file so that repeated failed starts can be noticed across runs.
/// </summary>
public static class StartupCounter
{
  /// <summary>After this many recorded attempts startup is treated as failing.</summary>
  private const int MaxAttempts = 2;

  /// <summary>
  /// Checkpoint acts only while less than this much time has passed since StartedUtc.
  /// </summary>
  private static readonly TimeSpan CheckpointWindow = TimeSpan.FromSeconds(90);

  /// <summary>
  /// Fixed once per process; Checkpoint measures its window from this moment.
  /// </summary>
  private static readonly DateTime StartedUtc = DateTime.UtcNow;

  /// <summary>Set once the counter file has been cleaned up.</summary>
  private static bool cleanedUp;

  /// <summary>Whether the increased count was written for this attempt.</summary>
  private static bool attemptRecorded;

  /// <summary>Count read at the start of this attempt, before it was increased.</summary>
  private static int attemptCount;

  /// <summary>Adds an attempt to the count.</summary>
  /// <returns>False once the count has reached <see cref="MaxAttempts"/>.</returns>
  public static bool TryBeginAttempt()
  {
    // A missing, unreadable or non-numeric file reads as 0, so a first run sees 0 and writes 1.
    attemptCount = ReadCount();

    // Example: with a stored 2 the limit is met, nothing is written and attemptRecorded stays
    // false, so Checkpoint will do nothing.
    if ( attemptCount >= MaxAttempts )
      return false;

    // A failed write still returns true from this method; only Checkpoint looks at the flag.
    attemptRecorded = WriteCount( attemptCount + 1 );
    return true;
  }

  /// <summary>Message for the user once the limit is reached, otherwise null.</summary>
  public static string? FailureMessage
  {
    get
    {
      // attemptCount is set only by TryBeginAttempt, so before that call it is 0 and this returns
      // null.
      if ( attemptCount < MaxAttempts )
        return null;

      return $"{Strings.GS()}{attemptCount}{Strings.Gs()}";
    }
  }

  /// <summary>Deletes the counter file, only once.</summary>
  public static void Cleanup()
  {
    if ( cleanedUp )
      return;

    // The flag is set before the delete, so a failing delete is never retried and Checkpoint stops
    // writing afterwards.
    cleanedUp = true;
    
    try { File.Delete( GetCounterPath() ); } catch { }
  }

  /// <summary>Within the first moments of the run, puts the count back to its value before this attempt.</summary>
  public static void Checkpoint()
  {
    if ( cleanedUp || !attemptRecorded || DateTime.UtcNow - StartedUtc >= CheckpointWindow )
      return;

    // A count of 0 means no usable file existed before this attempt, so the file is removed rather
    // than written as 0.
    if ( attemptCount == 0 ) { try { File.Delete( GetCounterPath() ); } catch { } }
    else WriteCount( count: attemptCount );
  }

  private static string GetCounterPath()
  {
    return Path.Combine( StoragePaths.ResolvedBasePath(), Strings.Gr() );
  }

  private static int ReadCount()
  {
    try { return File.Exists( GetCounterPath() ) && int.TryParse( File.ReadAllText( GetCounterPath() ).Trim(), out int count ) ? count : 0; }
    catch { return 0; }
  }

  private static bool WriteCount( int count )
  {
    try
    {
      Directory.CreateDirectory( StoragePaths.ResolvedBasePath() );
      File.WriteAllText( GetCounterPath(), count.ToString() );

      return true;
    }
    catch { return false; }
  }
}
