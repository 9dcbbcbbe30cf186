/*
 * Keeps string preferences in preferences.json in the settings directory, but only on Windows with
 * no data-directory override. Otherwise Get, Set, ContainsKey, Remove and Clear pass through to
 * StressPreferences, and Snapshot returns an empty dictionary. There is no in-memory cache: each
 * operation takes Gate, reads the whole file, changes the dictionary and rewrites it. The lock
 * therefore serializes read-modify-write within this process. The typed overloads store values as
 * invariant-culture strings and return the fallback whenever the stored text does not parse.
 */
using System.Globalization;
using System.Text.Json;
using CalneRel.Services.Stress;

namespace CalneRel.Services;

public static class ProfilePreferences
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string PathName => Path.Combine(ProfilePaths.SettingsDirectory, "preferences.json");
    /// <summary>
    /// Evaluated on every call, so setting or clearing OverrideDataDir switches the backing store
    /// for all later calls.
    /// </summary>
    private static bool UseProfile => OperatingSystem.IsWindows() && StressProfile.OverrideDataDir is null;

    internal static bool IsProfileActive => UseProfile;

    public static string Get(string key, string fallback)
    {
        if (!UseProfile)
            return StressPreferences.Get(key, fallback);
        lock (Gate) return Read().TryGetValue(key, out var value) ? value : fallback;
    }

    public static void Set(string key, string value)
    {
        if (!UseProfile)
        {
            StressPreferences.Set(key, value);
            return;
        }
        lock (Gate)
        {
            var values = Read();
            // A null value is stored as an empty string, which every typed Get then treats as
            // unparsable and answers with its fallback.
            values[key] = value ?? string.Empty;
            Write(values);
        }
    }

    /// <summary>
    /// A missing key reads as the empty string, which fails to parse, so the fallback comes back.
    /// bool.TryParse ignores case, so a stored "True" also reads as true.
    /// </summary>
    public static bool Get(string key, bool fallback) => bool.TryParse(Get(key, string.Empty), out var value) ? value : fallback;
    public static void Set(string key, bool value) => Set(key, value ? "true" : "false");
    public static int Get(string key, int fallback) => int.TryParse(Get(key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    public static void Set(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
    public static double Get(string key, double fallback) => double.TryParse(Get(key, string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    /// <summary>
    /// The "R" format writes a string that parses back to the same double, so a value survives a
    /// Set followed by a Get unchanged.
    /// </summary>
    public static void Set(string key, double value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));
    public static long Get(string key, long fallback) => long.TryParse(Get(key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    public static void Set(string key, long value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Pairs with the "O" format in the setter: RoundtripKind keeps the Kind, so a UTC value
    /// written with a trailing Z reads back as Utc.
    /// </summary>
    public static DateTime Get(string key, DateTime fallback) => DateTime.TryParse(Get(key, string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : fallback;
    public static void Set(string key, DateTime value) => Set(key, value.ToString("O", CultureInfo.InvariantCulture));

    public static bool ContainsKey(string key)
    {
        if (!UseProfile) return StressPreferences.ContainsKey(key);
        lock (Gate) return Read().ContainsKey(key);
    }

    public static void Remove(string key)
    {
        if (!UseProfile)
        {
            StressPreferences.Remove(key);
            return;
        }
        lock (Gate)
        {
            var values = Read();
            // The file is rewritten only when the key was present, so removing an absent key
            // leaves the file untouched.
            if (values.Remove(key)) Write(values);
        }
    }

    public static void Clear()
    {
        if (!UseProfile)
        {
            StressPreferences.Clear();
            return;
        }
        // Clear writes an empty JSON object rather than deleting the file.
        lock (Gate) Write(new Dictionary<string, string>(StringComparer.Ordinal));
    }

    internal static Dictionary<string, string> Snapshot()
    {
        if (!UseProfile) return new Dictionary<string, string>(StringComparer.Ordinal);
        // Returns a new dictionary, so changes the caller makes never reach the file.
        lock (Gate) return new Dictionary<string, string>(Read(), StringComparer.Ordinal);
    }

    internal static void Import(IDictionary<string, string> values)
    {
        lock (Gate)
        {
            var current = Read();
            // Merges the entries: incoming keys overwrite existing ones and all other stored keys
            // are kept.
            foreach (var pair in values) current[pair.Key] = pair.Value;
            Write(current);
        }
    }

    private static Dictionary<string, string> Read()
    {
        try
        {
            // A missing file, or a file holding JSON null, reads as an empty dictionary.
            if (!File.Exists(PathName)) return new Dictionary<string, string>(StringComparer.Ordinal);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathName)) ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            // Throwing instead of returning an empty dictionary keeps Set, Remove and Import from
            // rewriting an unreadable file with only the new entries.
            throw new InvalidOperationException("Contoso TELRADOR preferences could not be read safely.", ex);
        }
    }

    private static void Write(Dictionary<string, string> values)
    {
        // Creates the directories first, so the first write into a fresh profile can succeed.
        ProfilePaths.EnsureDirectories();
        string temporary = PathName + ".tmp";
        // The JSON is written to a temporary file and flushed through to disk. Only then does the
        // move replace preferences.json, so an interrupted write leaves the previous file in
        // place.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(JsonSerializer.Serialize(values, Json));
            writer.Flush();
            stream.Flush(true);
        }
        File.Move(temporary, PathName, overwrite: true);
    }
}
