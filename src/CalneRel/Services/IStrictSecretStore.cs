using Microsoft.Maui.Storage;

namespace CalneRel.Services;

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
