using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Row-state persistence for the connector operating state (a single row with <c>Id = 1</c>).
///
/// <para>DIP: depends on <see cref="ISqliteConnectionProvider"/> (inverted
/// storage dependency). Modes are checked against
/// <see cref="SalesChannelMode.KnownModes"/>; transition states are limited to
/// <c>NONE</c> and <c>REVALIDATE_REQUIRED</c>.</para>
///
/// <para><b> Concurrency posture.</b> Writes are serialized through a
/// single-instance <see cref="SemaphoreSlim"/> so only one update runs per
/// process at a time.</para>
///
/// <para><b> Atomic compare-and-set at the database level.</b>
/// <see cref="TryUpdateAsync"/> issues an
/// <c>UPDATE ConnectorOperatingState SET … WHERE Id = 1 AND StateVersion = ?</c>
/// inside the same process-local lock. If another writer has already moved the
/// version on, the UPDATE affects no row and the caller receives <c>null</c>.</para>
/// </summary>
public sealed class ConnectorOperatingStateRepository : IConnectorOperatingStateRepository
{
    // DIP: depend on the storage SEAM, not the engine.
    private readonly ISqliteConnectionProvider _provider;
    /// <summary>
    /// Capacity one makes this a mutex: initialization and compare-and-set updates never interleave
    /// within this process, but it does nothing across processes, so the version predicate in the
    /// UPDATE remains the real guard.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ConnectorOperatingStateRepository(ISqliteConnectionProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public async Task<ConnectorOperatingState?> GetAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var conn = _provider.GetConnection();
        return await conn.Table<ConnectorOperatingState>().Where(s => s.Id == 1).FirstOrDefaultAsync();
    }

    public async Task<ConnectorOperatingState> InitializeIfMissingAsync(
        string initialMode,
        string deviceFingerprint,
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        RequireKnownMode(initialMode);
        RequireUtc(nowUtc);

        var conn = _provider.GetConnection();
        // The lock is taken before the existence check so two callers in this process cannot both
        // see no row and both insert; validation runs first so bad input never waits on the lock.
        await _writeLock.WaitAsync(ct);
        try
        {
            var existing = await GetAsync(ct);
            if (existing != null) return existing;

            var row = new ConnectorOperatingState
            {
                Id = 1,
                Mode = initialMode,
                TransitionState = "NONE",
                DeviceFingerprint = (deviceFingerprint ?? "").Trim(),
                StateVersion = 1,
                CreatedAtUtc = nowUtc,
                UpdatedAtUtc = nowUtc,
            };
            // A constraint failure here means another connection inserted Id 1 first; that row is
            // returned instead, so every caller ends up with the same singleton and never a second
            // version-1 row.
            try
            {
                await conn.InsertAsync(row);
                return row;
            }
            catch (SQLite.SQLiteException exception) when (exception.Result == SQLite.SQLite3.Result.Constraint)
            {
                // Another writer inserted Id=1 between the read and this insert.
                // Re-read so callers see one stable singleton.
                var winner = await GetAsync(ct);
                // Reaching this means the insert was refused yet no row can be read, which leaves
                // no singleton to return, so it fails loudly rather than inventing one.
                return winner ?? throw new InvalidOperationException(
                    "Operating-state row vanished after insert race.");
            }
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Compare-and-set transition. Acquires the single-instance
    /// <see cref="SemaphoreSlim"/>, reads the current row, and either applies
    /// the mutation with the SQLite UPDATE predicate locking the expected
    /// <c>StateVersion</c>, or returns <c>null</c> if the row is missing or
    /// another writer has moved the state on since the caller observed it.
    /// </summary>
    public async Task<ConnectorOperatingState?> TryUpdateAsync(
        long expectedStateVersion,
        Action<ConnectorOperatingState> mutate,
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        if (mutate == null) throw new ArgumentNullException(nameof(mutate));
        RequireUtc(nowUtc);

        var conn = _provider.GetConnection();
        await _writeLock.WaitAsync(ct);
        try
        {
            var current = await GetAsync(ct);
            // A stale version is rejected before mutate runs, so the callback only ever sees the
            // row at the version the caller observed, and a missing row is reported as null, not
            // created.
            if (current == null || current.StateVersion != expectedStateVersion)
                return null;

            mutate(current);
            // Validation runs after mutate so an unknown mode or transition set by the callback
            // throws before any write; the in-memory row is already changed, but the database is
            // not.
            RequireKnownMode(current.Mode);
            RequireKnownTransition(current.TransitionState);
            // Id is forced back to 1 because the UPDATE targets Id 1 regardless, and the returned
            // object must describe that row even if mutate changed Id.
            current.Id = 1;
            // Canonical "StateVersion = expected + 1, UpdatedAtUtc = nowUtc":
            // the predicate enforces version equality, so the row update is
            // both atomic and conditional in one statement. SQLite returns
            // affected-rows = 0 if another writer already moved the state on,
            // which the caller observes as a null return.
            current.StateVersion = expectedStateVersion + 1;
            // Example: expected 4 writes StateVersion 5; a second caller still holding 4 then
            // matches no row and gets null.
            current.UpdatedAtUtc = nowUtc;

            var affected = await conn.ExecuteAsync(
                "UPDATE ConnectorOperatingState " +
                "SET Mode = ?, TransitionState = ?, SourceSystem = ?, SourceInstanceId = ?, Transport = ?, " +
                    "ScopeNui = ?, ScopeBranchId = ?, ScopePosId = ?, ScopeEnvironment = ?, " +
                    "ResultCapability = ?, BindingFingerprint = ?, DeviceFingerprint = ?, " +
                    "EnabledAtUtc = ?, EnabledByUserId = ?, DisabledAtUtc = ?, " +
                    "DisabledByUserId = ?, Reason = ?, ConsentVersion = ?, " +
                    "LastHandshakeAtUtc = ?, HandshakeSourceSystem = ?, HandshakeSourceInstanceId = ?, " +
                    "HandshakeResultCapability = ?, LastResultQueryAtUtc = ?, EmergencyEnteredAtUtc = ?, " +
                    "StateVersion = ?, UpdatedAtUtc = ? " +
                "WHERE Id = 1 AND StateVersion = ?",
                current.Mode, current.TransitionState,
                current.SourceSystem, current.SourceInstanceId, current.Transport,
                current.ScopeNui, current.ScopeBranchId, current.ScopePosId, current.ScopeEnvironment,
                current.ResultCapability, current.BindingFingerprint, current.DeviceFingerprint,
                current.EnabledAtUtc, current.EnabledByUserId, current.DisabledAtUtc,
                current.DisabledByUserId, current.Reason, current.ConsentVersion,
                current.LastHandshakeAtUtc, current.HandshakeSourceSystem, current.HandshakeSourceInstanceId,
                current.HandshakeResultCapability, current.LastResultQueryAtUtc, current.EmergencyEnteredAtUtc,
                current.StateVersion, current.UpdatedAtUtc,
                expectedStateVersion);

            // Zero affected rows means another connection moved the version between the read and
            // the write; the caller gets null even though the object was mutated, so it must not
            // be reused.
            return affected == 1 ? current : null;
        }
        finally { _writeLock.Release(); }
    }

    public async Task<int> CountEmergencyOriginTransactionsAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var conn = _provider.GetConnection();
        return await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM \"Transaction\" WHERE IssuanceChannel = ?",
            "INTERNAL_EMERGENCY");
    }

    // ------------------------------------------------------------------

    private static void RequireKnownMode(string mode)
    {
        // A null mode is checked as an empty string, so it fails as unknown with this message and
        // not with a null error from Contains.
        if (!SalesChannelMode.KnownModes.Contains(mode ?? ""))
            throw new ArgumentException($"'{mode}' is not a known sales-channel mode.");
    }

    private static void RequireKnownTransition(string transition)
    {
        // Ordinal comparison makes this case-sensitive: "none" or "None" is rejected, unlike error
        // codes in the problem catalog.
        if (!string.Equals(transition, "NONE", StringComparison.Ordinal)
            && !string.Equals(transition, "REVALIDATE_REQUIRED", StringComparison.Ordinal))
        {
            throw new ArgumentException($"'{transition}' is not a known transition state.");
        }
    }

    private static void RequireUtc(DateTime value)
    {
        // Local and Unspecified kinds are both rejected, so stored timestamps never mix time
        // zones.
        if (value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Timestamp must have DateTimeKind.Utc.");
    }
}
