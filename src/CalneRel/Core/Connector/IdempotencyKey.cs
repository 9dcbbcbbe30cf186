namespace CalneRel.Core.Connector;

/// <summary>
/// Idempotency key of a commercial document.
///
/// Built from the source system, instance and document id only, which is why <see cref="CommandSource"/>
/// contributes no <c>commandId</c>: every command created for the same document maps to the same key
/// (<c>connector-v1.md</c>, "Command id and idempotency").
/// </summary>
public static class IdempotencyKey
{
    public static string For(CommandSource? source)
    {
        // Each part goes through the same canonical token encoding, so a missing source and
        // missing fields yield the same key.
        var key = new System.Text.StringBuilder(64);
        CanonicalEncoding.AppendToken(key, CanonicalEncoding.Text(source?.System));
        CanonicalEncoding.AppendToken(key, CanonicalEncoding.Text(source?.InstanceId));
        // Order is fixed as system, instance, document; reordering the tokens would change every
        // key already stored.
        CanonicalEncoding.AppendToken(key, CanonicalEncoding.Text(source?.DocumentId));
        return key.ToString();
    }
}
