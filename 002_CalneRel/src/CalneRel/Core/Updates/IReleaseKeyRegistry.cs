namespace CalneRel.Core.Updates;

/// <summary>
/// The release public keys a client recognises, addressed by <c>key_id</c>.
/// <para>
/// The registry is the whole answer to "is this signature genuine": a signature
/// made by a key the client has never heard of is rejected even though it is
/// mathematically valid, which is what keeps a rogue key from introducing itself.
/// </para>
/// </summary>
public interface IReleaseKeyRegistry
{
    /// <summary>
    /// The raw public-key bytes registered under <paramref name="keyId"/>, or
    /// <c>null</c> if that key is unknown. Unknown is a refusal, never a pass: an
    /// id no client holds has no business covering an artifact.
    /// </summary>
    byte[] Find(string keyId);

    /// <summary>Whether there is any key to verify against at all.</summary>
    bool HasAnyKey { get; }

    /// <summary>The ids of every registered key, as shown to an operator.</summary>
    IReadOnlyCollection<string> KeyIds { get; }
}

/// <summary>
/// Why a published set of release keys was accepted or refused.
/// <para>
/// These are not user-facing copy. They exist so that the loader and its tests
/// name the same refusals, and so that it stays visible <i>which</i> way a key
/// set was wrong.
/// </para>
/// </summary>
public enum ReleaseKeyStatus
{
    /// <summary>
    /// The only accepting value. Every other member names the first way the key set was refused.
    /// </summary>
    Ok,

    /// <summary>A key id is empty or does not carry the version tag.</summary>
    MalformedKeyId,

    /// <summary>A value is not valid base64.</summary>
    MalformedBase64,

    /// <summary>The bytes are not a DER SubjectPublicKeyInfo or hold trailing data.</summary>
    InvalidSpki,

    /// <summary>The key decodes but is not a P-256 point.</summary>
    WrongCurve,

    /// <summary>More keys than a client ever asks for.</summary>
    TooManyKeys,
}
