/*
 * Decides whether a decrypted backup's layout is acceptable. Entry names must pass a fixed
 * allow-list. TryValidate then cross-checks manifest declarations against actual entry bytes by
 * name, size and SHA-256, requires the database, secrets and preferences entries, enforces
 * per-entry size caps, and parses the secrets and preferences JSON for permitted keys.
 * BackupContainer.Open calls IsAllowedEntryName and applies MaxEntryCount and MaxManifestBytes
 * while extracting, then calls TryValidate last, turning a false result into a
 * BackupCryptoException.
 */
namespace CalneRel.Core.Backup;

/// <summary>
/// Single source of truth for the recognized backup layout. The decrypted
/// container is not private: a caller holding the archive password could build
/// another ZIP, so every open path must enforce this same boundary.
/// </summary>
public static class BackupContentPolicy
{
    public const string DatabaseEntry = "db/sefmanager.db";
    public const string SecretsEntry = "secrets/secrets.json";
    public const string PreferencesEntry = "prefs/preferences.json";
    public const string LicenseEntry = "license/license.mimenia.json";
    public const string LogoEntry = "assets/business_logo.png";
    public const string ArchivePrefix = "archives/fiscal-year/";
    public const string LedgerArchivePrefix = "archives/fiscal-ledger/";

    /// <summary>
    /// BackupContainer.Open allows one more zip entry than this for manifest.json, which
    /// IsAllowedEntryName rejects as a declared name.
    /// </summary>
    public const int MaxEntryCount = 256;
    public const long MaxManifestBytes = 1024L * 1024L;
    /// <summary>
    /// Applies to the secrets, preferences and license entries; the database and archive entries
    /// have no cap here, only the total expansion limit in BackupContainer.Open.
    /// </summary>
    public const long MaxSettingsEntryBytes = 1024L * 1024L;
    public const long MaxLogoBytes = 10L * 1024L * 1024L;

    /// <summary>
    /// Canonical portable names only: no absolute/drive/current/parent paths,
    /// no separator aliasing, and no directory entries. Names are limited to a
    /// closed allow-list rather than sanitized into a different path.
    /// </summary>
    public static bool IsAllowedEntryName(string entryName)
    {
        // Runs first so prefix matching never sees backslashes, colons, leading slashes or dot
        // segments; "archives/fiscal-year/../x.db" fails here despite its matching prefix.
        if (!IsCanonicalRelativeName(entryName)) return false;

        var name = entryName;
        if (name == DatabaseEntry || name == SecretsEntry || name == PreferencesEntry
            || name == LicenseEntry || name == LogoEntry)
            return true;

        // The two prefixes cannot both match one name, so the order of these tests does not change
        // the result.
        var prefix = name.StartsWith(ArchivePrefix, StringComparison.Ordinal)
            ? ArchivePrefix
            : name.StartsWith(LedgerArchivePrefix, StringComparison.Ordinal)
                ? LedgerArchivePrefix
                : null;
        if (prefix is null) return false;

        var fileName = name[prefix.Length..];
        // Only a file directly under the prefix passes: "archives/fiscal-year/x.db" is accepted,
        // "archives/fiscal-year/a/x.db" fails on the slash, and ".DB" passes because the suffix
        // test ignores case.
        return fileName.Length > 0
               && fileName.IndexOf('/') < 0
               && (fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                   || fileName.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsCanonicalRelativeName(string entryName)
    {
        if (string.IsNullOrWhiteSpace(entryName)) return false;
        var name = entryName;
        // Rejecting any colon also excludes drive-qualified names such as "C:x".
        if (name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0 || name.IndexOf('\0') >= 0
            || name.StartsWith("/", StringComparison.Ordinal)
            || name.EndsWith("/", StringComparison.Ordinal))
            return false;
        // Doubled slashes yield an empty segment, so "a//b" fails, as does a "." or ".." segment
        // anywhere in the path.
        return name.Split('/')
            .All(part => part.Length > 0 && part is not "." and not "..");
    }

    /// <summary>
    /// Validate normalized parsed content before writing any restore staging
    /// or recovery files. Exact declared/actual names prevent a credential from
    /// being missed because it was listed under a different path spelling.
    /// </summary>
    public static bool TryValidate(
        BackupManifest manifest,
        IReadOnlyDictionary<string, byte[]> entries,
        out string reason)
    {
        reason = "";
        if (manifest?.Entries is null || entries is null)
        {
            reason = "Missing backup manifest or entries.";
            return false;
        }
        // Counting first bounds the work done by the loops below.
        if (entries.Count > MaxEntryCount || manifest.Entries.Count > MaxEntryCount)
        {
            reason = "Backup contains too many entries.";
            return false;
        }

        var declaredNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var declared in manifest.Entries)
        {
            // Each declaration needs an allowed, unique name, a 64-character hex hash and a
            // non-negative size.
            if (declared is null || !IsAllowedEntryName(declared.Name)
                || !declaredNames.Add(declared.Name)
                || !IsSha256(declared.Sha256)
                || declared.Size < 0)
            {
                reason = "Backup manifest has an invalid entry declaration.";
                return false;
            }
        }

        // Together these make the name sets equal: with declared {db, secrets, prefs} and entries
        // {db, secrets}, every key is declared but the counts 3 and 2 differ, so this fails.
        if (!entries.Keys.All(IsAllowedEntryName)
            || !entries.Keys.All(declaredNames.Contains)
            || declaredNames.Count != entries.Count)
        {
            reason = "Backup entries do not match the supported layout.";
            return false;
        }

        foreach (var declared in manifest.Entries)
        {
            // The size mismatch short-circuits before hashing; the hash comparison ignores case
            // because IsSha256 accepts either case while Convert.ToHexString produces uppercase.
            if (!entries.TryGetValue(declared.Name, out var actual)
                || actual is null
                || declared.Size != actual.Length
                || !string.Equals(BackupContainer.Sha256Hex(actual), declared.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                reason = "Backup entry integrity check failed.";
                return false;
            }
        }

        // The license and logo entries are optional.
        if (!entries.ContainsKey(DatabaseEntry) || !entries.ContainsKey(SecretsEntry)
            || !entries.ContainsKey(PreferencesEntry))
        {
            reason = "Backup is missing required recovery data.";
            return false;
        }
        if (!HasSizeAtMost(entries, SecretsEntry, MaxSettingsEntryBytes)
            || !HasSizeAtMost(entries, PreferencesEntry, MaxSettingsEntryBytes)
            || !HasSizeAtMost(entries, LogoEntry, MaxLogoBytes)
            || !HasSizeAtMost(entries, LicenseEntry, MaxSettingsEntryBytes))
        {
            reason = "Backup settings payload exceeds the supported size.";
            return false;
        }

        // Reject foreign settings keys and require the one secret this app
        // cannot recreate.
        if (!TryValidateSecrets(entries[SecretsEntry]) || !TryValidatePreferences(entries[PreferencesEntry]))
        {
            reason = "Backup contains unsupported protected settings.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// An absent entry counts as within the limit, which lets optional entries pass.
    /// </summary>
    private static bool HasSizeAtMost(IReadOnlyDictionary<string, byte[]> entries, string name, long max)
        => !entries.TryGetValue(name, out var bytes) || bytes.Length <= max;

    private static bool TryValidateSecrets(byte[] bytes)
    {
        try
        {
            // Only a JSON object of string values deserializes; a numeric value throws
            // JsonException, and a literal null yields null, so both end as false.
            var secrets = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(bytes);
            // Every key must be includable, and this one key must be present with a non-blank
            // value.
            return secrets is not null
                   && secrets.Keys.All(BackupSecretPolicy.IsIncludable)
                   && secrets.TryGetValue("telrador.db.master_key.v1", out var key)
                   && !string.IsNullOrWhiteSpace(key);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private static bool TryValidatePreferences(byte[] bytes)
    {
        try
        {
            var preferences = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(bytes);
            return preferences is not null
                   && preferences.Keys.All(key => BackupPrefsPolicy.IncludedKeys.Contains(key, StringComparer.Ordinal));
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null value fails because null?.Length is null, not 64.
    /// </summary>
    private static bool IsSha256(string? value)
        => value?.Length == 64
           && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f');
}
