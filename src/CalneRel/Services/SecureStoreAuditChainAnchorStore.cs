using System.Text.Json;
using System.Text.Json.Serialization;
using CalneRel.Core.Audit;

namespace CalneRel.Services;

/// <summary>
/// Production anchor store, kept in the protected secret store under a key OUTSIDE the
/// SQLite database rather than as a settings row in it.
///
/// <para>
/// Storing the anchor inside the database it guards would let whoever controls the file
/// recompute the chain and rewrite the anchor together. Keeping it in the secret store means
/// compromising the log does not by itself compromise its anchor.
/// </para>
///
/// <para>
/// Residual: a party with full control of the device can still tamper with both stores
/// together.
/// </para>
/// </summary>
public sealed class SecureStoreAuditChainAnchorStore : IAuditChainAnchorStore
{
    /// <summary>
    /// Enum members are written as names, so the stored JSON stays readable if enum values are
    /// renumbered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Serialises concurrent writers inside this process.</summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);

    private readonly IStrictSecretStore _store;
    private readonly string _committedKey;
    private readonly string _pendingKey;
    // The audit-log chain uses the "telrador.audit.chain.anchor.{pending|committed}.v1"
    // names; any other chain uses a separate "telrador.ledger..." family so the two
    // never share an anchor.
    public SecureStoreAuditChainAnchorStore(IStrictSecretStore store, AuditChainKind kind = AuditChainKind.AuditLog)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Any kind other than AuditLog maps to the single "ledger" family.
        var family = kind == AuditChainKind.AuditLog ? "audit" : "ledger";
        _committedKey = "telrador." + family + ".chain.anchor.committed.v1";
        _pendingKey = "telrador." + family + ".chain.anchor.pending.v1";
    }

    public async Task<AuditChainAnchor?> ReadCommittedAsync() =>
        await ReadAsync(_committedKey);

    public async Task<AuditChainAnchor?> ReadPendingAsync() =>
        await ReadAsync(_pendingKey);

    public async Task WritePendingAsync(AuditChainAnchor anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        await Lock.WaitAsync();
        try
        {
            await _store.WriteAsync(_pendingKey, JsonSerializer.Serialize(anchor, Json));
        }
        finally { Lock.Release(); }
    }

    /// <summary>
    /// Compare-and-promote under the in-process lock.
    /// <para>
    /// The committed anchor is written BEFORE the pending entry is removed, so a failure between
    /// the two leaves pending still present and equal to <paramref name="expected"/>. This
    /// ordering must never be reversed.
    /// </para>
    /// </summary>
    public async Task<bool> PromoteAsync(AuditChainAnchor expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        await Lock.WaitAsync();
        try
        {
            // The compare and the write happen under one lock, so a pending anchor rewritten in
            // between makes this return false instead of promoting a stale value.
            var pendingNow = await ReadAsync(_pendingKey);
            // This is record value equality, so a pending anchor that is missing (null) never
            // matches a non-null expected value.
            if (pendingNow != expected) return false;

            await _store.WriteAsync(_committedKey, JsonSerializer.Serialize(expected, Json));
            await _store.DeleteAsync(_pendingKey);
            return true;
        }
        finally { Lock.Release(); }
    }

    public async Task<bool> ClearPendingAsync(AuditChainAnchor expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        await Lock.WaitAsync();
        try
        {
            var pendingNow = await ReadAsync(_pendingKey);
            if (pendingNow != expected) return false;
            await _store.DeleteAsync(_pendingKey);
            return true;
        }
        finally { Lock.Release(); }
    }


    public async Task<bool> SetFloorAsync(AuditChainAnchor expected, long floorSeq, string floorHash, string manifestHash)
    {
        ArgumentNullException.ThrowIfNull(expected);
        await Lock.WaitAsync();
        try
        {
            var committed = await ReadAsync(_committedKey);
            if (committed != expected) return false;

            // Only the floor fields change; the chain head in expected is kept as it is.
            var moved = expected with
            {
                FloorSeq = floorSeq,
                FloorHash = floorHash ?? "",
                ManifestHash = manifestHash ?? ""
            };
            await _store.WriteAsync(_committedKey, JsonSerializer.Serialize(moved, Json));
            // Reading the value back confirms that the store actually kept the write, and false is
            // returned if it did not.
            return await ReadAsync(_committedKey) == moved;
        }
        finally { Lock.Release(); }
    }

    private async Task<AuditChainAnchor?> ReadAsync(string key)
    {
        var sr = await _store.ReadAsync(key);
        // A store that cannot be read throws instead of returning null, so callers never mistake
        // it for an anchor that was never written.
        if (sr.Outcome == SecureReadOutcome.Unreadable)
            throw new InvalidOperationException(
                "Chain anchor " + key + " could not be READ. That is not an absence.");

        var raw = sr.Value;
        // An empty or whitespace value is treated as absent, the same as a missing key.
        if (sr.Outcome == SecureReadOutcome.Missing || string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            return JsonSerializer.Deserialize<AuditChainAnchor>(raw!, Json)
                   ?? throw new InvalidOperationException("Chain anchor '" + key + "' deserialised to nothing.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                "Chain anchor '" + key + "' is present but unreadable. This is an anomaly, not an absence.", ex);
        }
    }
}
