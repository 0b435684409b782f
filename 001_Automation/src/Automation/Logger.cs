/*
 * Appends time-stamped lines to the day's log file in StoragePaths.GetLogFolder(); a line that
 * marks a problem carries a prefix. Writing never throws: a line that can't be written is dropped.
 */
using System.IO;

namespace Automation;

public static class Logger
{
    private const string ProblemPrefix = "[!] ";
    private static readonly object Lock = new();

    public static void Write(string line) => Append(line);

    /// <summary>A line that marks a problem.</summary>
    public static void WriteWithPrefix(string line) => Append(ProblemPrefix + line);

    private static void Append(string line)
    {
        try
        {
            var now = DateTime.Now;
            var folder = StoragePaths.GetLogFolder();
            lock (Lock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyy-MM-dd") + ".log"),
                    now.ToString("HH:mm:ss.fff ") + line + Environment.NewLine);
            }
        }
        catch { }
    }
}
