// Stand-in for MAUI's platform storage Essentials (Preferences, SecureStorage, FileSystem) on a machine
// with no screen and no MAUI platform: plain JSON files and folders under the user's app-data folder
// (Environment.SpecialFolder.LocalApplicationData, i.e. $XDG_DATA_HOME or ~/.local/share on Linux).
// SecureStorage here is a plain file readable by the user only; it is not encrypted.
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace CalneRel.HeadlessHost;

/// <summary>A string dictionary (by section) kept in one JSON file, written through on each change.</summary>
internal sealed class JsonFileStore
{
    private readonly string _path;
    private readonly bool _private;
    private readonly object _gate = new();
    private Dictionary<string, Dictionary<string, string>>? _sections;

    public JsonFileStore(string path, bool privateToUser)
    {
        _path = path;
        _private = privateToUser;
    }

    public bool TryGet(string section, string key, out string value)
    {
        lock (_gate)
        {
            value = "";
            return Load().TryGetValue(section, out var s) && s.TryGetValue(key, out value!);
        }
    }

    public bool ContainsKey(string section, string key)
    {
        lock (_gate)
            return Load().TryGetValue(section, out var s) && s.ContainsKey(key);
    }

    public void Set(string section, string key, string value)
    {
        lock (_gate)
        {
            var sections = Load();
            if (!sections.TryGetValue(section, out var s))
                sections[section] = s = new Dictionary<string, string>();
            s[key] = value;
            Save();
        }
    }

    public bool Remove(string section, string key)
    {
        lock (_gate)
        {
            if (!Load().TryGetValue(section, out var s) || !s.Remove(key))
                return false;
            Save();
            return true;
        }
    }

    public void Clear(string section)
    {
        lock (_gate)
        {
            if (Load().Remove(section))
                Save();
        }
    }

    private Dictionary<string, Dictionary<string, string>> Load()
    {
        if (_sections is null)
        {
            _sections = File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_path)) ?? new()
                : new();
        }
        return _sections;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_sections, new JsonSerializerOptions { WriteIndented = true }));
        if (_private && !OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, _path, overwrite: true);
    }
}

/// <summary>Preferences in preferences.json; each shared name is its own section ("" for the default).</summary>
internal sealed class HeadlessPreferences : IPreferences
{
    private readonly JsonFileStore _store;

    public HeadlessPreferences(string path) => _store = new JsonFileStore(path, privateToUser: false);

    public bool ContainsKey(string key, string? sharedName = null) => _store.ContainsKey(sharedName ?? "", key);

    public void Remove(string key, string? sharedName = null) => _store.Remove(sharedName ?? "", key);

    public void Clear(string? sharedName = null) => _store.Clear(sharedName ?? "");

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        // As on the platforms, setting null removes the key.
        if (value is null)
        {
            Remove(key, sharedName);
            return;
        }
        // Any value type is accepted here: decimal is stored through IFormattable, and other
        // values through ToString. MAUI's Preferences.Set throws NotSupportedException for
        // unsupported types. In this stub the failure only comes on Get.
        _store.Set(sharedName ?? "", key, Encode(value));
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        if (!_store.TryGet(sharedName ?? "", key, out var text))
            return defaultValue;
        try
        {
            return (T)Decode(text, typeof(T));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            return defaultValue;
        }
    }

    private static string Encode(object value) => value switch
    {
        string s => s,
        // DateTime keeps its Kind, as MAUI's platforms store it (DateTime.ToBinary).
        DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static object Decode(string text, Type type)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(long)) return long.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(DateTime)) return DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture));
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        throw new NotSupportedException($"Value type {type} is not supported by Preferences.");
    }
}

/// <summary>SecureStorage in secure-storage.json (mode 0600 off Windows; plain text, not encrypted).</summary>
internal sealed class HeadlessSecureStorage : ISecureStorage
{
    private readonly JsonFileStore _store;

    public HeadlessSecureStorage(string path) => _store = new JsonFileStore(path, privateToUser: true);

    public Task<string?> GetAsync(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return Task.FromResult(_store.TryGet("", key, out var value) ? value : null);
    }

    public Task SetAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);
        _store.Set("", key, value);
        return Task.CompletedTask;
    }

    public bool Remove(string key) => _store.Remove("", key);

    public void RemoveAll() => _store.Clear("");
}

/// <summary>App data and cache folders under the host's folder; package files from the app's base directory.</summary>
internal sealed class HeadlessFileSystem : IFileSystem
{
    public HeadlessFileSystem(string appDataDirectory, string cacheDirectory)
    {
        AppDataDirectory = appDataDirectory;
        CacheDirectory = cacheDirectory;
        Directory.CreateDirectory(appDataDirectory);
        Directory.CreateDirectory(cacheDirectory);
    }

    public string CacheDirectory { get; }

    public string AppDataDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename)
    {
        var path = PackagePath(filename);
        if (!File.Exists(path))
            throw new FileNotFoundException($"App package file not found: {filename}", path);
        return Task.FromResult<Stream>(File.OpenRead(path));
    }

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));

    private static string PackagePath(string filename)
    {
        ArgumentNullException.ThrowIfNull(filename);
        return Path.Combine(AppContext.BaseDirectory, filename.Replace('\\', Path.DirectorySeparatorChar));
    }
}
