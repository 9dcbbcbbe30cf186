using System;
using System.Threading.Tasks;

namespace CalneRel.Core.Secrets;

/// <summary>
/// A secret store bound to one fiscal channel that persists nothing of its own —
/// every read and write is delegated, one call for one call, to ONE flat
/// <see cref="IRawSecretBacking"/> under the channel's namespaced name.
///
///   * <b>Test</b> first reads <c>Test:x</c> and FALLS BACK to <c>x</c> when nothing is there, then
///     copies the legacy value forward (best effort). A failed copy is swallowed: the legacy value
///     is still returned.
///   * <b>Prod</b> reads its OWN name ONLY and NEVER falls back.
///
/// Removal in Test is a tombstone write (see <see cref="ChannelSecretNames"/>): because
/// <see cref="GetAsync"/> prefers the namespaced name and then falls back, deleting only the
/// namespaced name would resurrect the legacy value on the next read.
/// </summary>
public sealed class ChannelNamespacedSecretStore
{
    /// <summary>
    /// The one backing holds both channels' names side by side; only the segment prefix keeps them
    /// apart.
    /// </summary>
    private readonly IRawSecretBacking _backing;
    private readonly string _segment;
    private readonly bool _mayReadLegacy;

    public ChannelNamespacedSecretStore(IRawSecretBacking backing, string segment)
    {
        _backing = backing ?? throw new ArgumentNullException(nameof(backing));
        // Validates segment AND fixes the fallback behavior in one place. Constructing this with an
        // unknown segment is a programming error and fails loud.
        _mayReadLegacy = ChannelSecretNames.MayReadLegacy(segment);
        // Assigned after MayReadLegacy has validated it, so a stored segment is always exactly
        // "Test" or "Prod".
        _segment = segment;
    }

    /// <summary>The fiscal channel this store is bound to.</summary>
    public string Segment => _segment;

    public async Task<string?> GetAsync(string logicalKey)
    {
        // Building the physical name first also validates the key: a blank key throws before the
        // backing is touched.
        string physical = ChannelSecretNames.Physical(_segment, logicalKey);
        string? namespaced = await _backing.GetAsync(physical).ConfigureAwait(false);

        // A tombstone reads as ABSENT, without consulting the legacy name: a deliberately
        // removed key has to STAY removed.
        if (namespaced is not null)
            return string.Equals(namespaced, ChannelSecretNames.Tombstone, StringComparison.Ordinal)
                ? null
                : namespaced;

        // Prod has no legacy name to fall back to, so a Test key can never masquerade as production.
        if (!_mayReadLegacy)
            return null;

        // The legacy name is the bare logical key, the same name written before channel
        // namespacing.
        string? legacy = await _backing.GetAsync(logicalKey).ConfigureAwait(false);
        // Nothing under either name: no copy-forward is attempted and the key reads as absent.
        if (legacy is null)
            return null;

        // Copy-forward is best effort: failing to persist it must not take the legacy value away.
        try { await _backing.SetAsync(physical, legacy).ConfigureAwait(false); }
        catch { /* keep returning the legacy value; the copy is an optimization */ }
        // Once the copy lands, later reads stop at the namespaced name and no longer consult the
        // legacy one.
        return legacy;
    }

    /// <summary>
    /// Stores under this store's OWN segmented name. There is no write back over the legacy name.
    /// </summary>
    public Task SetAsync(string logicalKey, string value)
        => _backing.SetAsync(ChannelSecretNames.Physical(_segment, logicalKey), value);

    /// <summary>
    /// Removal is asymmetric: Prod deletes, Test writes a tombstone.
    /// </summary>
    public Task RemoveAsync(string logicalKey)
    {
        // Built before the branch so both channels validate the key the same way.
        string physical = ChannelSecretNames.Physical(_segment, logicalKey);

        // Prod removes its own name and NOTHING else.
        if (!_mayReadLegacy)
            return _backing.RemoveAsync(physical);

        // Test: a genuine delete is UNSAFE here because the read path falls back to the legacy name
        // — deleting the namespaced name alone would hand the legacy value back on the next read.
        // Overwrite with a sentinel instead, which reads as absent above.
        return _backing.SetAsync(physical, ChannelSecretNames.Tombstone);
    }
}
