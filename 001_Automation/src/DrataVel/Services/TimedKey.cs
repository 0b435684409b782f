/*
 * Holds one timed key as an observable row and converts a list of them to and from JSON text.
 * TimedKey keeps its recast interval within 1 to 180 minutes and reports whether its key string is
 * one the hotbar accepts, using the same check TimedKeyFile applies on load. Write emits the
 * format marker, the version and a "keys" array. Read checks the marker, the version, the row
 * count and then each row in order, and returns either a complete list or null with a single error
 * line.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DrataVel.Services;

/// <summary>One timed key: which hotbar key and how often to press it.
/// Observable so the list can show "Next" ticking down and the tasks pane can tell a ready key.</summary>
public sealed partial class TimedKey : ObservableObject, ITimedCast
{
    /// <summary>Shortest and longest recast interval, in minutes.</summary>
    public const int MinMinutes = 1;
    public const int MaxMinutes = 180;

    /// <summary>A name for the row, so the list is readable.</summary>
    [ObservableProperty]
    private string _name = "";

    /// <summary>The hotbar key or keys to press, "0" through "9", comma-separated.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Ready))]
    private string _key = "";

    /// <summary>How often to press it, in minutes — 1 through 180, clamped on the way in.</summary>
    [ObservableProperty]
    private int _everyMinutes = 30;

    /// <summary>What the Next column shows — "Now" when due, otherwise "m:ss" left.</summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private string _nextText = "";

    /// <summary>
    /// Ready is recomputed whenever Key changes, because Key raises change notification for it. It
    /// is true only for one digit, or digits joined by a comma and a space, such as "2, 4".
    /// </summary>
    [JsonIgnore]
    public bool Ready => TimedKeyFile.HotbarKey(Key);

    /// <summary>
    /// Seconds between presses; for example, 30 minutes gives 1800.
    /// </summary>
    [JsonIgnore]
    public int RecastSeconds => EveryMinutes * 60;

    // Recast interval, clamped: a value out of range is pulled back in rather than
    // rejected, so the column only ever holds 1..180 whatever you type.
    partial void OnEveryMinutesChanged(int value)
    {
        // Assigning the clamped value runs this handler again, which then finds the value in range
        // and stops. For example, 500 becomes 180 and 0 becomes 1.
        if (value is < MinMinutes or > MaxMinutes)
            EveryMinutes = Math.Clamp(value, MinMinutes, MaxMinutes);
    }
}

/// <summary>Reads and writes a timed-keys file — JSON with a format marker, a version
/// and the list of keys.</summary>
public static class TimedKeyFile
{
    public const string Format = "DrataVel timed keys";
    /// <summary>
    /// Write always stamps this version; Read accepts versions from 1 up to this value.
    /// </summary>
    public const int Version = 1;
    public const int MaxRows = 20;
    public const int MaxNameLength = 40;
    public const long MaxBytes = 64 * 1024;

    /// <summary>Whether a key task can press it — one or more of the ten digits, as
    /// "0" through "9", comma-separated.</summary>
    public static bool HotbarKey(string? key) => key is not null && Regex.IsMatch(key, "^[0-9](, [0-9])*$");

    /// <summary>
    /// Rows are written in the order given. The name is trimmed to match Read, while the key and
    /// minutes are written as held. The key is not checked here, so it must pass HotbarKey for Read
    /// to accept the file.
    /// </summary>
    public static string Write(IEnumerable<TimedKey> rows)
    {
        using MemoryStream body = new();
        using (var writer = new Utf8JsonWriter(body, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("format", Format);
            writer.WriteNumber("version", Version);
            writer.WriteStartArray("keys");
            foreach (TimedKey row in rows)
            {
                writer.WriteStartObject();
                writer.WriteString("name", row.Name.Trim());
                writer.WriteString("key", row.Key);
                writer.WriteNumber("evermin", row.EveryMinutes);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer's block ends before the stream is read, so the writer has been disposed and
        // its buffered output flushed into body.
        return System.Text.Encoding.UTF8.GetString(body.ToArray());
    }

    /// <summary>Parses a timed-keys file. On failure returns null with <paramref name="error"/>
    /// being the line shown — a load never half-fills the list.</summary>
    public static List<TimedKey>? Read(string text, out string error)
    {
        error = "";
        JsonDocument doc;
        // Malformed JSON becomes the first error line; the using below disposes the parsed
        // document on every later path.
        try { doc = JsonDocument.Parse(text); }
        catch (JsonException) { error = "That file is not valid JSON."; return null; }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !Text(root, "format", out string format) || format != Format)
            { error = $"Not a timed-keys file — it has no {Format} format marker."; return null; }
            // The version must be a JSON number that fits in an int and is at least 1; a value
            // such as 1.5 fails TryGetInt32.
            if (!root.TryGetProperty("version", out JsonElement v) || v.ValueKind != JsonValueKind.Number
                || !v.TryGetInt32(out int version) || version < 1)
            { error = "The file's version is missing or malformed."; return null; }
            if (version > Version)
            { error = $"This file is version "
                + version + " — this DrataVel reads up to "
                + Version + "."; return null; }
            if (!root.TryGetProperty("keys", out JsonElement rows) || rows.ValueKind != JsonValueKind.Array)
            { error = "The file has no \"keys\" list."; return null; }
            // The row count must be between 1 and MaxRows before any row is examined, so a file
            // with 21 rows fails without any row being read.
            int count = rows.GetArrayLength();
            if (count == 0)
            { error = "The \"keys\" list is empty — it holds nothing to load."; return null; }
            if (count > MaxRows)
            { error = "The "
                + count + " keys is over the game's "
                + MaxRows + "-key cap."; return null; }

            var entries = new List<TimedKey>();
            int index = 0;
            // The first bad row ends the load. Index is 1-based, so messages count rows the way a
            // person would.
            foreach (JsonElement row in rows.EnumerateArray())
            {
                index++;
                if (row.ValueKind != JsonValueKind.Object)
                { error = $"Key {index} is not an object."; return null; }
                if (!Text(row, "name", out string name) || name.Trim().Length == 0)
                { error = $"Key {index} has no name."; return null; }
                name = name.Trim();
                if (name.Length > MaxNameLength || name.Any(char.IsControl))
                { error = $"Key {index}'s name \"{Short(name)}\" is longer than {MaxNameLength} characters or has stray text in it."; return null; }
                if (!Text(row, "key", out string key) || !HotbarKey(key))
                { error = $"Key {index} (\"{name}\")'s key \"{Short(key)}\" is not 0–9."; return null; }
                // evermin must already be a whole number in range. Unlike the setter, a value such
                // as 200 is rejected here rather than clamped.
                if (!row.TryGetProperty("evermin", out JsonElement ev) || ev.ValueKind != JsonValueKind.Number
                    || !ev.TryGetInt32(out int every) || every is < TimedKey.MinMinutes or > TimedKey.MaxMinutes)
                { error = $"Key {index} (\"{name}\")'s recast is not a whole number of minutes {TimedKey.MinMinutes}–{TimedKey.MaxMinutes}."; return null; }
                // Every value is in range at this point, so setting EveryMinutes never triggers
                // the clamp.
                entries.Add(new TimedKey { Name = name, Key = key, EveryMinutes = every });
            }
            return entries;
        }
    }

    /// <summary>
    /// Returns false when the property is missing or is not a JSON string, leaving value empty so
    /// callers can still quote it in an error line.
    /// </summary>
    private static bool Text(JsonElement e, string name, out string value)
    {
        value = "";
        if (!e.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.String)
            return false;
        value = v.GetString() ?? "";
        return true;
    }

    /// <summary>Clipped for an error line, so a bad file's own text is what names the problem
    /// while stray binary — which may contain line breaks — cannot tear the list view apart.</summary>
    private static string Short(string s) => s.Length <= MaxRows ? s : s[..MaxRows] + "…";
}
