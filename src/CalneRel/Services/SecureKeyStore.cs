using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Services;

/// <summary>
/// Per-installation secure key-value store: the protected per-profile store on
/// Windows, the platform secret store elsewhere.
///
/// Used to hold per-installation secrets that MUST NOT live in the
/// SQLite settings table. Off Windows, if the protected store is unavailable a
/// write fails CLOSED (stored nowhere) rather than degrading to a plain
/// preferences file.
/// </summary>
public class SecureKeyStore : ISecureKeyStore, IStrictSecretStore
{
    /// <summary>
    /// Stress-only, per-child secret store. Active only when
    /// <see cref="Stress.StressProfile.OverrideDataDir"/> is set; inert otherwise.
    /// Keeps an isolated child off the host OS credential store.
    /// </summary>
    private static readonly Lazy<Stress.StressPreferenceStore?> _stress = new(() =>
    {
        // The stress store is chosen once, the first time it is used; a data directory override
        // set after that first use has no effect.
        var dir = Stress.StressProfile.OverrideDataDir;
        return dir is null
            ? null
            : new Stress.StressPreferenceStore(System.IO.Path.Combine(dir, "securestore.stress.json"));
    });

    public async Task<string?> GetAsync(string key)
    {
        var s = _stress.Value;
        // GetAsync returns null for a missing key and also hides read failures as null off
        // Windows, so it cannot tell the two apart; ReadAsync can.
        if (s is not null) return s.ContainsKey(key) ? s.GetString(key, string.Empty) : null;
        // On Windows, read exceptions are not caught here, unlike the other platforms.
        if (OperatingSystem.IsWindows()) return WindowsProfileSecretStore.Get(key);
        try { return await AndroidChannelSecrets.Store.GetAsync(key); }
        catch (Exception) { return null; }
    }

    public async Task SetAsync(string key, string value)
    {
        var s = _stress.Value;
        if (s is not null) { s.SetString(key, value); return; }
        // The Windows path throws directly; only the platform secret store path wraps its failure.
        if (OperatingSystem.IsWindows()) { WindowsProfileSecretStore.Set(key, value); return; }
        // The exception is rethrown rather than swallowed so that a secret is never treated as
        // saved when it was not.
        try { await AndroidChannelSecrets.Store.SetAsync(key, value); }
        catch (Exception ex)
        {
            // FAIL CLOSED: do not fall back to plain prefs. Caller must treat this as
            // a fatal failure rather than continue unsecured.
            throw new InvalidOperationException(
                "Secure key store unavailable. Cannot persist '" + key + "'. Underlying: " + ex.Message, ex);
        }
    }

    // ---- IStrictSecretStore (explicit, distinguishable outcomes) ----------------------

    public async Task<SecureReadResult> ReadAsync(string key)
    {
        var s = _stress.Value;
        // Each outcome is reported separately, so callers can tell a missing key apart from a
        // store that cannot be read.
        if (s is not null)
            return s.ContainsKey(key) ? SecureReadResult.Found(s.GetString(key, string.Empty)) : SecureReadResult.Missing();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var v = WindowsProfileSecretStore.Get(key);
                return v is null ? SecureReadResult.Missing() : SecureReadResult.Found(v);
            }
            catch (Exception) { return SecureReadResult.Unreadable(); }
        }
        try
        {
            var v = await AndroidChannelSecrets.Store.GetAsync(key);
            return v is null ? SecureReadResult.Missing() : SecureReadResult.Found(v);
        }
        catch (Exception) { return SecureReadResult.Unreadable(); }
    }

    /// <summary>
    /// Strict writes share SetAsync, so they fail closed in the same way.
    /// </summary>
    public Task WriteAsync(string key, string value) => SetAsync(key, value);

    public Task DeleteAsync(string key)
    {
        var s = _stress.Value;
        if (s is not null) { s.Remove(key); return Task.CompletedTask; }
        if (OperatingSystem.IsWindows()) { WindowsProfileSecretStore.Remove(key); return Task.CompletedTask; }
        // A strict delete throws if the store is unavailable, while RemoveAsync ignores that
        // failure.
        return DeleteStrictAsync(key);
    }

    private static async Task DeleteStrictAsync(string key)
    {
        try { await AndroidChannelSecrets.Store.RemoveAsync(key); }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Secure key store unavailable. Cannot delete: " + key + ". Underlying: " + ex.Message, ex);
        }
    }

    public Task RemoveAsync(string key)
    {
        var s = _stress.Value;
        if (s is not null) { s.Remove(key); return Task.CompletedTask; }
        if (OperatingSystem.IsWindows()) { WindowsProfileSecretStore.Remove(key); return Task.CompletedTask; }
        return RemoveLenientAsync(key);
    }

    private static async Task RemoveLenientAsync(string key)
    {
        try { await AndroidChannelSecrets.Store.RemoveAsync(key); }
        catch (Exception) { /* tolerate missing */ }
    }
}
