using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belritra;

/// <summary>Defaults for tiny settings, stored once in %AppData%\Belritra\settings.json</summary>
public static class Defaults
{
    /// <summary>
    /// The settings file lives beside errors.log and keys.enc, so BELRITRA_HOME moves all three
    /// together.
    /// </summary>
    public static string FilePath => Path.Combine(Paths.AppData, "settings.json");
    private static readonly object Gate = new();
    /// <summary>
    /// Null until the first read and again after Reload. Only touched under Gate.
    /// </summary>
    private static Dictionary<string, JsonNode> cache;

    /// <summary>Everything in the file, loaded once and kept; every accessor below reads memory.</summary>
    private static Dictionary<string, JsonNode> All()
    {
        // All takes no lock of its own; every caller holds Gate.
        if (cache != null) return cache;
        var d = new Dictionary<string, JsonNode>();
        try
        {
            // A missing file, or one whose root is not an object, gives empty settings. DeepClone
            // detaches each node from the parsed tree, since a JsonNode can have only one parent.
            if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject o)
                foreach (var (k, v) in o) d[k] = v?.DeepClone();
        }
        catch (Exception e)
        {
            ErrorLog.Record("settings.json: " + e.GetType().Name);
            // A file that is there but can't be read now isn't kept as empty settings: the next
            // read tries it again, and nothing is saved over it meanwhile.
            if (e is IOException or UnauthorizedAccessException) return d;
        }
        return cache = d;
    }

    private static void Save()
    {
        if (cache == null) return;
        var o = new JsonObject();
        // Cloned again because the cached nodes stay in the cache, and adding them to a second
        // JsonObject would try to re-parent them.
        foreach (var (k, v) in cache) o[k] = v?.DeepClone();
        try
        {
            Directory.CreateDirectory(Paths.AppData);
            // Write to a temp file, then replace, so a crash mid-write leaves the previous
            // settings.json whole.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, true);
        }
        catch (Exception e) { ErrorLog.Record("settings.json write: " + e.GetType().Name); }
    }

    private static JsonNode Get(string key)
    {
        lock (Gate) return All().TryGetValue(key, out var v) ? v : null;
    }

    private static void Put(string key, JsonNode value)
    {
        lock (Gate)
        {
            if (value == null) All().Remove(key);
            else All()[key] = value;
            // Save runs inside Gate, so two writers never interleave their file writes.
            Save();
        }
    }

    public static bool Has(string key)
    {
        lock (Gate) return All().ContainsKey(key);
    }

    /// <summary>
    /// Only a JSON string reads back; a number or bool under this key gives null, not its text.
    /// </summary>
    public static string GetString(string key) =>
        Get(key) is JsonValue v && v.TryGetValue(out string s) ? s : null;

    /// <summary>
    /// Missing and non-bool both read as false; use GetBoolOrNull to tell "unset" apart.
    /// </summary>
    public static bool GetBool(string key) => GetBoolOrNull(key) ?? false;

    public static bool? GetBoolOrNull(string key) =>
        Get(key) is JsonValue v && v.TryGetValue(out bool b) ? b : null;
    /// <summary>
    /// Missing or non-numeric reads as 0.0.
    /// </summary>
    public static double GetDouble(string key) =>
        Get(key) is JsonValue v && v.TryGetValue(out double d) ? d : 0.0;

    /// <summary>
    /// A missing key gives null, not an empty array. A JSON null element becomes "".
    /// </summary>
    public static string[] GetStringArray(string key) =>
        (Get(key) as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").ToArray();

    /// <summary>
    /// A null string removes the key rather than storing a JSON null.
    /// </summary>
    public static void Set(string key, string value) => Put(key, value == null ? null : JsonValue.Create(value));
    public static void Set(string key, bool value) => Put(key, JsonValue.Create(value));
    /// <summary>A number is a number — JsonValue.Create(double) writes "0.72", not some locale's spelling of it.</summary>
    public static void Set(string key, double value) => Put(key, JsonValue.Create(value));
    public static void Set(string key, IEnumerable<string> value) =>
        Put(key, value == null ? null : new JsonArray(value.Select(s => (JsonNode)JsonValue.Create(s)).ToArray()));
    public static void Remove(string key) => Put(key, null);

    /// <summary>Everything with its value, as text.</summary>
    public static List<(string Key, string Value)> Snapshot()
    {
        // Non-string values are listed with a null Value.
        lock (Gate) return All().Select(p => (p.Key, p.Value is JsonValue v && v.TryGetValue(out string s) ? s : null)).ToList();
    }

    /// <summary>The next read goes to disk.</summary>
    public static void Reload()
    {
        // Nothing is written; unsaved state cannot exist because every Put saves at once.
        lock (Gate) cache = null;
    }
}
