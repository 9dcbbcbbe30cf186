/*
 * Keeps per-user string secrets in one JSON file that maps each key to a Base64 DPAPI blob scoped
 * to the current Windows user. Every public call takes the same lock and reloads the whole file.
 * Set and Remove are therefore read-modify-write cycles that end in a full rewrite through a
 * temporary file.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalneRel.Services;

/// <summary>
/// Current-user secret store kept in a DPAPI-protected profile file.
/// Values are protected before writing.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsProfileSecretStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string PathName => Path.Combine(ProfilePaths.SettingsDirectory, "securekeys.dat");

    public static string? Get(string key)
    {
        lock (Gate)
        {
            // A missing key and a blank stored value both return null without calling DPAPI.
            if (!Read().TryGetValue(key, out var protectedValue) || string.IsNullOrWhiteSpace(protectedValue)) return null;
            try
            {
                // The stored text is Base64 of the DPAPI blob, protected with no extra entropy, so
                // only the same Windows user can unprotect it.
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (CryptographicException ex)
            {
                // A blob protected under another user profile surfaces here, with the DPAPI error
                // kept as the inner exception.
                throw new InvalidOperationException("The protected MimeNia key cannot be read by this Windows user.", ex);
            }
        }
    }

    public static void Set(string key, string value)
    {
        lock (Gate)
        {
            // Reloading inside the lock applies the change to the current file contents rather
            // than a cached copy, so concurrent Set calls in this process keep each other's keys.
            var items = Read();
            var protectedValue = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            items[key] = Convert.ToBase64String(protectedValue);
            Write(items);
        }
    }

    public static void Remove(string key)
    {
        lock (Gate)
        {
            var items = Read();
            // The file is rewritten only when the key existed, so removing an absent key never
            // creates or touches the file.
            if (items.Remove(key)) Write(items);
        }
    }

    private static Dictionary<string, string> Read()
    {
        // No file yet means an empty store, not an error.
        if (!File.Exists(PathName)) return new Dictionary<string, string>(StringComparer.Ordinal);
        // A file holding the JSON literal null also reads as empty, while content that cannot be
        // parsed is reported as an invalid store.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathName)) ?? new(StringComparer.Ordinal); }
        catch (Exception ex) { throw new InvalidOperationException("The protected MimeNia key store is invalid.", ex); }
    }

    private static void Write(Dictionary<string, string> items)
    {
        ProfilePaths.EnsureDirectories();
        // Content goes to a side file first and is then moved over the real one, so readers see
        // either the whole old map or the whole new map.
        var tmp = PathName + ".tmp";
        using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        using (var writer = new StreamWriter(file))
        {
            writer.Write(JsonSerializer.Serialize(items, Json));
            writer.Flush();
            file.Flush(true); // fsync on the same file stream before rename.
        }
        File.Move(tmp, PathName, overwrite: true);
    }
}
