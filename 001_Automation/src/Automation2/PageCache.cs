/*
 * Keeps string records keyed by their first element, loaded from names.json on first use and
 * rewritten whole after every change. All public methods take one static lock, so the lazy load,
 * eviction and save never interleave across threads. A failed read starts the cache empty and a
 * failed write keeps the change in memory only, so callers see success either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Automation;

namespace Automation2;

/// <summary>
/// A persisted cache of entries keyed by their first field, capped at Max
/// entries and kept in names.json in the app's data folder.
/// </summary>
public static class PageCache {
    /// <summary>Stored in the app's data folder.</summary>
    public static string GetFilePath() => Path.Combine(StoragePaths.GetBasePath(), "names.json");

    private const int Max = 2000;
    private static readonly object Lock = new();
    /// <summary>
    /// Null until the first Loaded call; Save uses it directly, which holds because Save runs only
    /// after Loaded, under the lock.
    /// </summary>
    private static OrderedDictionary<string, string[]> Entries;

    /// <summary>The number of cached entries.</summary>
    public static int Count() { lock (Lock) { return Loaded().Count; } }

    /// <summary>Every entry as one JSON object.</summary>
    public static string ExportJson() {
        lock (Lock) {
            return JsonSerializer.Serialize(Loaded());
        }
    }

    /// <returns>false when there was nothing to remember</returns>
    public static bool AddEntry(string[] card) {
        // [0] is the key and all four lines are needed, or there is nothing
        // worth reusing next time.
        if (card.Length < 5 || card[0].Length == 0)
            return false;

        lock (Lock) {
            if (Loaded().ContainsKey(card[0]))
                return false; // remembered already

            // Oldest first, then the new one — and never more than Max. Cut one at a
            // time rather than Clear()ing, so the rest of the cache is kept.
            while (Loaded().Count >= Max)
                Loaded().Remove(Loaded().Keys.First());

            // Only the elements after the key are stored, so a five-element card keeps four. When
            // the cache was full, the oldest keys were removed (the dictionary keeps the order they
            // were added in, in names.json too) until there was room, leaving at most 2000 entries
            // after the add.
            Loaded()[card[0]] = card[1..];
            Save();
            return true;
        }
    }

    /// <returns>false when that entry was never there</returns>
    public static bool RemoveEntry(string key) {
        lock (Lock) {
            // Nothing is written when the key was absent.
            if (!Loaded().Remove(key)) {
                return false;
            }

            Save();
            return true;
        }
    }

    /// <summary>Empties the cache, in the saved file too; returns how many
    /// entries there were.</summary>
    public static int ClearAll() {
        lock (Lock) {
            // Counted before clearing; the file is rewritten as an empty object even when the
            // cache was already empty.
            var was = Loaded().Count;
            Loaded().Clear();
            Save();
            return was;
        }
    }

    /// <summary>
    /// Read never returns null, so the file is read at most once per run and later calls reuse the
    /// same dictionary.
    /// </summary>
    private static OrderedDictionary<string, string[]> Loaded() => Entries ??= Read();

    private static OrderedDictionary<string, string[]> Read() {
        try {
            // A missing, unreadable or malformed file, or one holding JSON null, gives an empty
            // cache; the next Save then replaces the file with the in-memory contents.
            if (File.Exists(GetFilePath())
                && JsonSerializer.Deserialize<OrderedDictionary<string, string[]>>(File.ReadAllText(GetFilePath())) is { } stored)
                return stored;
        } catch {
        }
        return new();
    }

    private static void Save() {
        try {
            Directory.CreateDirectory(StoragePaths.GetBasePath());

            // Write-then-move, so a crash mid-write can't leave the cache half-empty.
            File.WriteAllText(GetFilePath() + ".tmp", JsonSerializer.Serialize(Entries));
            File.Move(GetFilePath() + ".tmp", GetFilePath(), overwrite: true);
        } catch (Exception ex) {
            // The cache just stays in memory for this run.
            Logger.WriteWithPrefix("names.json: save failed — " + ex.Message);
        }
    }
}
