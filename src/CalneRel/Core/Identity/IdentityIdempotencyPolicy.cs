using System;
using System.Security.Cryptography;

namespace CalneRel.Core.Identity;

/// <summary>
/// Reuses one <c>Idempotency-Key</c> for a crash/retry of the same intent, and mints a fresh key when the
/// intent changes. Sending a fresh key on each attempt would bypass the server's completion cache and let a
/// replayed response create duplicate enrollments or rotate a password twice.
/// </summary>
public static class IdentityIdempotencyPolicy
{
    /// <summary>Deterministic key for an enrollment attempt so a blind retry resolves to the same outcome.</summary>
    public static string EnrollmentKey(string emailNormalized, string localUsername, string planetInstallationId)
        => "enroll:" + N(emailNormalized) + "|" + N(localUsername) + "|" + N(planetInstallationId);

    /// <summary>
    /// Deterministic key for a password reset. Carries the installation so two devices resetting the same
    /// account get independent completion records — one device's retry can never surface the other's result.
    /// </summary>
    public static string PasswordResetKey(string emailNormalized, string planetInstallationId)
        => "reset:" + N(emailNormalized) + "|" + N(planetInstallationId);

    /// <summary>
    /// Returns the key to use for a request: the previously stored key when the intent fingerprint matches (a
    /// retry), otherwise a newly minted one. The boolean reports whether a new key was minted (caller persists it).
    /// </summary>
    public static (string Key, bool Minted) ReuseOrMint(string? storedKey, string? storedFingerprint,
                                                        string fingerprint, Func<string> mint)
    {
        // A whitespace-only stored key counts as absent. Fingerprints compare ordinally, so any
        // change in case or spacing counts as a new intent and gets a new key.
        if (!string.IsNullOrWhiteSpace(storedKey) && string.Equals(storedFingerprint, fingerprint, StringComparison.Ordinal))
        {
            return (storedKey, Minted: false);
        }

        // mint runs only on this path; the caller must persist the returned key with the new
        // fingerprint for a later retry to reuse it.
        return (mint(), Minted: true);
    }

    private static string N(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant();
}
