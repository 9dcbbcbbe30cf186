using System.Collections.Concurrent;

namespace CalneRel.Core.Identity;

/// <summary>
/// The identity service's grant-signing public keys this build trusts, by key id
/// (SubjectPublicKeyInfo DER, ECDSA P-256). Filled at start from the build's metadata by
/// <see cref="IdentityProductionKeyLoader"/>; empty until then.
/// </summary>
public static class IdentitySigningKeys
{
    private static readonly ConcurrentDictionary<string, byte[]> Keys = new(StringComparer.Ordinal);

    public static IReadOnlyDictionary<string, byte[]> Trusted => Keys;

    public static bool HasAnyTrustedKey => !Keys.IsEmpty;

    public static void Register(string kid, byte[] spkiDer) => Keys[kid] = spkiDer;
}
