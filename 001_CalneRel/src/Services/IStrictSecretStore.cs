using Microsoft.Maui.Storage;

namespace CalneRel.Services;

/// <summary>
/// Unreadable must never be treated as Missing. Doing so would let a caller regenerate or drop a
/// secret that exists but cannot be read right now.
/// </summary>
public enum SecureReadOutcome
{
    Found,
    Missing,
    Unreadable
}

/// <summary>
/// Audit-grade Secure Storage surface. Unlike <see cref="ISecureKeyStore"/>,
/// secret keys keep fail-closed platform semantics: unavailable ≠ missing and
/// there is no hidden plaintext/settings fallback.
/// </summary>
public interface IStrictSecretStore
{
    Task<SecureReadResult> ReadAsync(string key);
    Task WriteAsync(string key, string value);
    Task DeleteAsync(string key);
}
