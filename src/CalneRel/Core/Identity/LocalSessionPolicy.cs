using System;
using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Identity;

/// <summary>
/// Rules for local sessions. A session is bound to the registration epoch that created it.
/// </summary>
public static class LocalSessionPolicy
{
    /// <summary>Raw local token size in bytes (generated with a CSPRNG, rendered hex).</summary>
    public const int TokenByteLength = 32;

    /// <summary>SHA-256 hex of the raw token — only this value is persisted in the local database.</summary>
    public static string HashToken(string? rawToken)
    {
        // Null or empty maps to an empty string; IsAcceptable rejects blank inputs before hashing,
        // so that value is never compared.
        if (string.IsNullOrEmpty(rawToken))
        {
            return string.Empty;
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawToken));
        return Convert.ToHexString(bytes);
    }

    /// <summary>Generate a new raw local session token (cryptographically random).</summary>
    public static string GenerateRawToken()
    {
        // 32 random bytes render as 64 uppercase hex characters.
        Span<byte> bytes = stackalloc byte[TokenByteLength];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes);  // 64 hex chars
    }

    /// <summary>
    /// Whether a stored local session may still be used right now, given the current registration epoch.
    /// A mismatch in epochs, an inactive local user, or a missing or non-matching token must all fail closed.
    /// </summary>
    public static bool IsAcceptable(string? storedHash, string? presentedRawToken, bool userActive, long storedEpoch, long currentEpoch)
    {
        if (!userActive)
        {
            return false;
        }

        // Bumping the registration epoch therefore invalidates every session created under an
        // earlier one.
        if (storedEpoch != currentEpoch)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(storedHash) || string.IsNullOrWhiteSpace(presentedRawToken))
        {
            return false;
        }

        var computed = HashToken(presentedRawToken);
        // Rejects early when the stored value is not the same length as a 64-character hex digest;
        // FixedTimeEquals also needs equal lengths.
        if (computed.Length != storedHash.Length)
        {
            return false;
        }

        // Normalize to uppercase on both sides so hex letter case does not affect the comparison.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(computed.ToUpperInvariant()),
            Encoding.ASCII.GetBytes(storedHash.Trim().ToUpperInvariant()));
    }

    /// <summary>
    /// Whether the session persists across restarts: remember-me is strictly opt-in. Kept as a policy method so
    /// UI and tests share one rule.
    /// </summary>
    public static bool ShouldPersistAcrossRestarts(bool rememberMeSelected) => rememberMeSelected;
}
