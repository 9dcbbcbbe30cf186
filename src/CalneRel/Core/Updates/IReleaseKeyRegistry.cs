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
