using System;
using System.Collections.Generic;

namespace CalneRel.Core.Secrets;

/// <summary>
/// Single source of truth for the secret-name namespacing per fiscal channel.
///
/// The only ways to name a fiscal-channel secret go through <see cref="Physical"/>, which requires
/// the channel, and <see cref="ChannelNamespacedSecretStore"/>, which binds one segment for its
/// whole lifetime so a caller cannot re-target a live store at the other channel.
///
/// Namespacing is SELECTION, not AUTHENTICATION: a private key that can be read can still be
/// used under the channel a request targets.
/// </summary>
public static class ChannelSecretNames
{
    /// <summary>
    /// Ordinal, case-sensitive: "test" or "TEST" is rejected as an unknown channel.
    /// </summary>
    public const string Test = "Test";
    public const string Prod = "Prod";

    /// <summary>
    /// The value a Test name carries after a deliberate remove. Kept distinct from "" and from any
    /// legacy value, and <seealso cref="ChannelNamespacedSecretStore.GetAsync"/> treats it as
    /// absent without ever consulting the legacy name — otherwise a "removed" Test secret would
    /// silently resurrect from the legacy name.
    /// </summary>
    public const string Tombstone = "__telrador.secret.removed.v1__";

    /// <summary>
    /// <c>"{segment}:{logicalKey}"</c>. A secret name cannot be built without committing to a
    /// channel; an unknown segment or a blank key throws.
    /// </summary>
    public static string Physical(string segment, string logicalKey)
    {
        // Checked before the key, so an unknown channel is reported even when the key is blank
        // too.
        RequireSegment(segment);
        if (string.IsNullOrWhiteSpace(logicalKey))
            throw new ArgumentException("A secret needs a name.", nameof(logicalKey));
        // Example: Physical("Prod", "telrador.fiscal.private_key") gives "Prod:telrador.fiscal.private_key".
        return segment + ":" + logicalKey;
    }

    /// <summary>
    /// Fallback to the un-namespaced legacy name <b>only</b> for Test.
    ///
    /// Prod answers <c>false</c> and <c>GetAsync</c> looks at its own name and nothing else.
    /// </summary>
    public static bool MayReadLegacy(string segment)
    {
        RequireSegment(segment);
        // Validated first, so an unknown segment throws rather than quietly answering false.
        return string.Equals(segment, Test, StringComparison.Ordinal);
    }

    /// <summary>
    /// The only accepted values are the two constants above; null throws here too.
    /// </summary>
    private static void RequireSegment(string segment)
    {
        if (!string.Equals(segment, Test, StringComparison.Ordinal)
            && !string.Equals(segment, Prod, StringComparison.Ordinal))
            throw new ArgumentException(
                $"'{segment}' is not a fiscal channel. Expected '{Test}' or '{Prod}'.", nameof(segment));
    }

    /// <summary>
    /// The logical secret names that are bound to a fiscal channel.
    /// </summary>
    public static readonly IReadOnlyList<string> Inventory = new[]
    {
        "telrador.db.master_key.v1",
        "telrador.db.established.v1",
        "telrador.db.bootstrap.pending.v1",
        "telrador.fiscal.private_key",
        "telrador.device.uuid.v1",
        "fiscal.device.binding.token.v1",
        "telrador.fiscalyear.archive_key.v1",
        "telrador.audit.archive_key.v1",
        "telrador.audit.archive.key.v1",
        "telrador.ledger.archive_key.v1",
        "telrador.audit.chain.anchor.committed.v1",
        "telrador.audit.chain.anchor.pending.v1",
        "telrador.ledger.chain.anchor.committed.v1",
        "telrador.ledger.chain.anchor.pending.v1",
        "planet.cloud.installation.private_key.v1",
        "planet.cloud.installation.bootstrap.v1",
        "planet.local.session.token.v1",
        "coupon.email.smtp.password.v1",
    };
}
