/*
 * Routes typed preference reads and writes either to a JSON-backed store or to the platform
 * preference API. StressPreferences reads the override directory once, on first use. If it is
 * null, every call falls through to Microsoft.Maui.Storage.Preferences; otherwise every call goes
 * to one shared StressPreferenceStore. The store keeps each value as a string in an in-memory
 * dictionary, which is loaded when the store is built and written back as a whole file after each
 * change. Typed getters parse with the invariant culture and return the caller's default when a
 * key is absent or cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using DateTime = System.DateTime;

namespace CalneRel.Services.Stress;

/// <summary>
/// Drop-in for <c>Microsoft.Maui.Storage.Preferences</c>.
///
/// When launched under `--stress-profile` this writes to
/// <c>preferences.stress.json</c> in the isolated profile directory; otherwise it is a
/// plain passthrough to <c>Microsoft.Maui.Storage.Preferences</c>.
///
/// "preferences" serialises as a flat JSON object of string values.
/// </summary>
public static class StressPreferences
{
    /// <summary>
    /// The directory is read once, on first access. Later changes to the override value are not
    /// seen for the rest of the process.
    /// </summary>
    private static readonly Lazy<string?> _dir = new(() => StressProfile.OverrideDataDir);
    /// <summary>
    /// Building the store reads the file at once, so the first Get or Set pays for the load. Lazy's
    /// default thread-safe mode makes concurrent first callers share a single instance.
    /// </summary>
    private static readonly Lazy<StressPreferenceStore?> _store = new(() =>
    {
        var dir = _dir.Value;
        return dir == null ? null : new StressPreferenceStore(Path.Combine(dir, "preferences.stress.json"));
    });

    /// <summary>
    /// Every public member checks this property, so the backend chosen on the first call stays
    /// fixed afterwards.
    /// </summary>
    private static StressPreferenceStore? Store => _store.Value;

    public static string Get(string key, string def) => Store is { } s ? s.GetString(key, def) : Microsoft.Maui.Storage.Preferences.Get(key, def);
    public static void Set(string key, string value)
    {
        if (Store is { } s) s.SetString(key, value); else Microsoft.Maui.Storage.Preferences.Set(key, value);
    }

    public static bool Get(string key, bool def) => Store is { } s ? s.GetBool(key, def) : Microsoft.Maui.Storage.Preferences.Get(key, def);
    public static void Set(string key, bool value)
    {
        if (Store is { } s) s.SetBool(key, value); else Microsoft.Maui.Storage.Preferences.Set(key, value);
    }

    public static int Get(string key, int def) => Store is { } s ? s.GetInt(key, def) : Microsoft.Maui.Storage.Preferences.Get(key, def);
    public static void Set(string key, int value)
    {
        if (Store is { } s) s.SetInt(key, value); else Microsoft.Maui.Storage.Preferences.Set(key, value);
    }

    public static double Get(string key, double def) => Store is { } s ? s.GetDouble(key, def) : Microsoft.Maui.Storage.Preferences.Get(key, def);
    public static void Set(string key, double value)
    {
        if (Store is { } s) s.SetDouble(key, value); else Microsoft.Maui.Storage.Preferences.Set(key, value);
    }

    public static long Get(string key, long def) => Store is { } s ? s.GetLong(key, def) : Microsoft.Maui.Storage.Preferences.Get(key, def);
    public static void Set(string key, long value)
    {
        if (Store is { } s) s.SetLong(key, value); else Microsoft.Maui.Storage.Preferences.Set(key, value);
    }

    public static float Get(string key, float def) => Store is { } s ? s.GetFloat(key, def) : Microsoft.Maui.Storage.Preferences.Get(key, def);
    public static void Set(string key, float value)
    {
        if (Store is { } s) s.SetFloat(key, value); else Microsoft.Maui.Storage.Preferences.Set(key, value);
    }

    public static DateTime Get(string key, DateTime def) => Store is { } s ? s.GetDateTime(key, def) : Microsoft.Maui.Storage.Preferences.Get(key, def);
    public static void Set(string key, DateTime value)
    {
        if (Store is { } s) s.SetDateTime(key, value); else Microsoft.Maui.Storage.Preferences.Set(key, value);
    }

    public static bool ContainsKey(string key) => Store is { } s ? s.ContainsKey(key) : Microsoft.Maui.Storage.Preferences.ContainsKey(key);
    public static void Remove(string key)
    {
        if (Store is { } s) s.Remove(key); else Microsoft.Maui.Storage.Preferences.Remove(key);
    }

    /// <summary>
    /// In stress mode this empties only the JSON file; platform preferences are left untouched.
    /// </summary>
    public static void Clear()
    {
        if (Store is { } s) s.Clear(); else Microsoft.Maui.Storage.Preferences.Clear();
    }
}

/// <summary>
/// Plain-JSON string map keyed like Preferences.
/// </summary>
public sealed class StressPreferenceStore
{
    private readonly string _filePath;
    /// <summary>
    /// Holds the entire preference set with ordinal keys; all reads and writes go through _lock.
    /// </summary>
    private readonly Dictionary<string, string> _map;
    private readonly object _lock = new();

    public StressPreferenceStore(string filePath)
    {
        _filePath = filePath;
        // Loading in the constructor means a missing or corrupt file yields an empty map instead
        // of an exception.
        _map = Load(filePath);
    }

    private static Dictionary<string, string> Load(string path)
    {
        // A missing file is the normal case (no row written yet). Corrupt JSON is treated
        // the same — preferences are advisory and losing them must not break the bench.
        try
        {
            if (File.Exists(path))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                // Copied so lookups use an explicit ordinal comparer. A JSON literal null
                // deserializes to null and falls through to an empty map.
                if (d != null) return new Dictionary<string, string>(d, StringComparer.Ordinal);
            }
        }
        catch { }
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Rewrites the whole map on every change, creating the directory first if needed. An I/O
    /// exception propagates to the setter's caller.
    /// </summary>
    private void Save()
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(_map));
    }

    private string? Raw(string key)
    {
        // A missing key returns null, which each typed getter treats like a parse failure and
        // answers with the default.
        lock (_lock) return _map.TryGetValue(key, out var v) ? v : null;
    }

    private void Put(string key, string value)
    {
        // The map update and file write happen under one lock, so writes from this instance cannot
        // interleave. If Save throws, the in-memory value has already changed.
        lock (_lock) { _map[key] = value; Save(); }
    }

    public string GetString(string key, string def) => Raw(key) ?? def;
    /// <summary>
    /// A null value is stored as an empty string, so a later GetString returns "" rather than the
    /// default.
    /// </summary>
    public void SetString(string key, string value) => Put(key, value ?? string.Empty);

    /// <summary>
    /// bool.TryParse ignores case, so a hand-edited "True" also reads as true.
    /// </summary>
    public bool GetBool(string key, bool def) => bool.TryParse(Raw(key), out var v) ? v : def;
    public void SetBool(string key, bool value) => Put(key, value ? "true" : "false");

    public int GetInt(string key, int def) => int.TryParse(Raw(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : def;
    public void SetInt(string key, int value) => Put(key, value.ToString(CultureInfo.InvariantCulture));

    public double GetDouble(string key, double def) => double.TryParse(Raw(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
    /// <summary>
    /// The "R" format round-trips, so 0.1 is stored as "0.1" and parses back to the identical
    /// double.
    /// </summary>
    public void SetDouble(string key, double value) => Put(key, value.ToString("R", CultureInfo.InvariantCulture));

    public long GetLong(string key, long def) => long.TryParse(Raw(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : def;
    public void SetLong(string key, long value) => Put(key, value.ToString(CultureInfo.InvariantCulture));

    public float GetFloat(string key, float def) => float.TryParse(Raw(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
    public void SetFloat(string key, float value) => Put(key, value.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// RoundtripKind restores the Kind written by the "O" format: a value ending in Z comes back as
    /// Utc.
    /// </summary>
    public DateTime GetDateTime(string key, DateTime def) => DateTime.TryParse(Raw(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var v) ? v : def;
    public void SetDateTime(string key, DateTime value) => Put(key, value.ToString("O", CultureInfo.InvariantCulture));

    public bool ContainsKey(string key) { lock (_lock) return _map.ContainsKey(key); }
    /// <summary>
    /// Saves only when the key existed, so removing an unknown key writes nothing.
    /// </summary>
    public void Remove(string key) { lock (_lock) { if (_map.Remove(key)) Save(); } }
    /// <summary>
    /// Always saves, writing an empty JSON object even when the map was already empty.
    /// </summary>
    public void Clear() { lock (_lock) { _map.Clear(); Save(); } }
}
