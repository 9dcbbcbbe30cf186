/*
 * Keeps one connector result per message ID in SQLite, with a revision counter, a content hash and
 * file-publish bookkeeping. UpsertAsync normalizes the ID, hashes the result and, under a
 * per-instance lock, either inserts revision 1, returns the stored row unchanged when the hash
 * matches, or writes the next revision. Every update is guarded by "WHERE Id = ? AND Revision =
 * ?", and inserts depend on the unique MessageId index, so a lost race is detected and the row is
 * re-read. Publishers read rows whose PublishedRevision lags Revision and then mark them
 * published. Reconciliation queries find inbox rows without a result and results that are not yet
 * terminal.
 */
using CalneRel.Core.Connector;
using CalneRel.Models.Database;
using SQLite;
using System.Data;

namespace CalneRel.Services.Connector;

/// <summary>
/// SQLite implementation for the connector replay oracle. The invariant boundary is the database:
/// MessageId is unique case-insensitively, while ContentHash keeps that ID immutable.
/// </summary>
public sealed class IntegrationResultOutboxRepository : IIntegrationResultOutboxRepository
{
    readonly ISqliteConnectionProvider _provider;
    /// <summary>
    /// Serializes UpsertAsync calls within this instance. Writers outside it are caught by the
    /// Revision guard and by the insert constraint.
    /// </summary>
    readonly SemaphoreSlim _writeLock = new(1, 1);

    public IntegrationResultOutboxRepository(ISqliteConnectionProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public async Task<ResultOutboxUpsert> UpsertAsync(
        ConnectorResultV1 candidate,
        string sourceKey,
        int? integrationInboxId,
        string transport,
        bool requiresFilePublish,
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        // The repository enforces MessageId stability and revision monotonicity only.
        if (candidate is null)
        {
            throw new ArgumentNullException(nameof(candidate));
        }

        // Trims the ID and accepts only a non-empty "D"-format GUID, then re-emits it in lowercase
        // "D" form. The same canonical ID is therefore both stored and queried.
        var messageId = NormalizeMessageId(candidate.MessageId)
            ?? throw new ArgumentException("Result messageId must be a non-empty GUID in D format.", nameof(candidate));
        if (string.IsNullOrWhiteSpace(sourceKey))
        {
            throw new ArgumentException("SourceKey is required.", nameof(sourceKey));
        }
        RequireUtc(nowUtc, nameof(nowUtc));

        // The hash is taken once from the revision-1 stamping. It is stored on insert, compared
        // against existing rows and also written on later revisions.
        candidate = candidate with { MessageId = messageId };
        var initial = StampAndValidate(candidate, revision: 1, nowUtc);
        var contentHash = ConnectorResultCodec.ContentSha256Hex(initial);
        var conn = _provider.GetConnection();

        // The wait sits outside the try, so a cancellation while waiting never reaches the Release
        // in finally.
        await _writeLock.WaitAsync(ct);
        try
        {
            // Each pass re-reads the row. A constraint collision or a zero-row update both use up
            // one of the three passes.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var existing = await GetByMessageIdAsync(messageId, ct);

                if (existing is null)
                {
                    var row = new IntegrationResultOutbox
                    {
                        MessageId = messageId,
                        Operation = (candidate.Operation ?? "").Trim(),
                        SourceKey = sourceKey,
                        IntegrationInboxId = integrationInboxId,
                        Revision = 1,
                        ContentHash = contentHash,
                        ResultJson = ConnectorResultCodec.Serialize(initial),
                        Terminal = ConnectorResultV1.IsTerminal(initial),
                        LastTransport = transport ?? "",
                        RequiresFilePublish = requiresFilePublish,
                        PublishedRevision = 0,
                        CreatedAtUtc = nowUtc,
                        UpdatedAtUtc = nowUtc,
                    };
                    try
                    {
                        // If a concurrent writer inserted the same MessageId first, the unique
                        // index raises a constraint error. The loop then re-reads and handles that
                        // row as existing.
                        await conn.InsertAsync(row);
                        return new ResultOutboxUpsert(row, true);
                    }
                    catch (SQLiteException ex) when (ex.Result == SQLite3.Result.Constraint)
                    {
                        continue; // Another thread inserted this MessageId first; reclassify below.
                    }
                }

                // Identical content creates no new revision, and the result reports the row as not
                // written. Only delivery metadata may change here.
                if (string.Equals(existing.ContentHash, contentHash, StringComparison.Ordinal))
                {
                    // Delivery metadata may change without changing the result. Never regress a
                    // already-published marker, and never decrease the publish obligation.
                    if (requiresFilePublish && !existing.RequiresFilePublish)
                    {
                        // Guarded by the current Revision. If another writer bumped the revision
                        // in between, no row matches and the loop re-reads.
                        var affected = await conn.ExecuteAsync(
                            @"UPDATE IntegrationResultOutbox
                                  SET RequiresFilePublish = 1, LastTransport = ?, UpdatedAtUtc = ?
                                  WHERE Id = ? AND Revision = ?",
                            transport ?? "",
                            nowUtc,
                            existing.Id,
                            existing.Revision);
                        if (affected != 1)
                        {
                            continue;
                        }
                        existing.RequiresFilePublish = true;
                        existing.LastTransport = transport ?? "";
                    }
                    return new ResultOutboxUpsert(existing, false);
                }

                // New content raises the revision by one, for example 3 to 4. PublishedRevision is
                // left alone, so a row flagged for file publishing becomes pending again.
                var next = existing.Revision + 1;
                var updated = StampAndValidate(candidate, next, nowUtc);
                var json = ConnectorResultCodec.Serialize(updated);
                var terminal = ConnectorResultV1.IsTerminal(updated);
                // "RequiresFilePublish OR ?" means the flag can be raised but never cleared.
                // COALESCE keeps the stored inbox link when the caller passes null.
                var updatedRows = await conn.ExecuteAsync(
                    @"UPDATE IntegrationResultOutbox
                          SET Revision = ?, ContentHash = ?, ResultJson = ?, Terminal = ?,
                              LastTransport = ?, RequiresFilePublish = (RequiresFilePublish OR ?),
                              IntegrationInboxId = COALESCE(?, IntegrationInboxId), UpdatedAtUtc = ?
                          WHERE Id = ? AND Revision = ?",
                    next,
                    contentHash,
                    json,
                    terminal,
                    transport ?? "",
                    requiresFilePublish,
                    integrationInboxId,
                    nowUtc,
                    existing.Id,
                    existing.Revision);
                // On success the row is re-read so the caller gets the database state. Zero
                // affected rows means a lost race, and the loop retries.
                if (updatedRows == 1)
                {
                    return new ResultOutboxUpsert(
                        await GetByMessageIdAsync(messageId, ct)
                        ?? throw new InvalidOperationException("Result outbox row vanished after update."),
                        true);
                }
            }

            // Reached only after three passes that each ended in a constraint collision or a
            // zero-row update.
            throw new InvalidOperationException(
                $"Result outbox upsert for '{messageId}' kept losing optimistic races.");
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<IntegrationResultOutbox?> GetByMessageIdAsync(
        string messageId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var normalized = NormalizeMessageId(messageId);
        if (normalized is null)
        {
            return null;
        }

        // A normalized ID is compared case-insensitively. If several rows match, the one with the
        // lowest Id is returned.
        var rows = await _provider.GetConnection().QueryAsync<IntegrationResultOutbox>(
            @"SELECT * FROM IntegrationResultOutbox
                  WHERE MessageId = ? COLLATE NOCASE
                  ORDER BY Id ASC
                  LIMIT 1",
            normalized);
        return rows.Count == 0 ? null : rows[0];
    }

    public async Task<IntegrationResultOutbox?> GetLatestAcceptedByOperationAndSourceKeyAsync(
        string operation, string sourceKey, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Only rows linked to an inbox row count. The newest UpdatedAtUtc wins, then the higher
        // Id. Null arguments are queried as empty strings.
        var rows = await _provider.GetConnection().QueryAsync<IntegrationResultOutbox>(
            @"SELECT * FROM IntegrationResultOutbox
                  WHERE Operation = ? AND SourceKey = ? AND IntegrationInboxId IS NOT NULL
                  ORDER BY UpdatedAtUtc DESC, Id DESC
                  LIMIT 1",
            operation ?? "",
            sourceKey ?? "");
        return rows.Count == 0 ? null : rows[0];
    }

    public async Task<IReadOnlyList<IntegrationInbox>> GetInboxRowsMissingResultAsync(
        int limit, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A non-positive limit returns an empty list without touching the database.
        if (limit <= 0)
        {
            return [];
        }

        // Read-only reconciliation. It does not invent a message and does not vouch that the
        // original request was a sale: the caller must decide from its own operation metadata.
        return await _provider.GetConnection().QueryAsync<IntegrationInbox>(
            @"SELECT i.* FROM IntegrationInbox i
                  WHERE NOT EXISTS (
                      SELECT 1 FROM IntegrationResultOutbox r
                      WHERE r.IntegrationInboxId = i.Id
                  )
                  ORDER BY i.ReceivedAtUtc ASC, i.Id ASC
                  LIMIT ?",
            limit);
    }

    public async Task<IReadOnlyList<IntegrationResultOutbox>> GetPendingFilePublishAsync(
        int limit, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (limit <= 0)
        {
            return [];
        }
        // A row is pending when it is flagged and its published revision is behind the current
        // one. The least recently updated rows come first.
        return await _provider.GetConnection().QueryAsync<IntegrationResultOutbox>(
            @"SELECT * FROM IntegrationResultOutbox
                  WHERE RequiresFilePublish = 1 AND PublishedRevision < Revision
                  ORDER BY UpdatedAtUtc ASC, Id ASC
                  LIMIT ?",
            limit);
    }

    public async Task<bool> MarkFilePublishedAsync(
        int id, long revision, DateTime nowUtc, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        RequireUtc(nowUtc, nameof(nowUtc));
        // Succeeds only if the given revision is still current and ahead of PublishedRevision. For
        // example, with Revision 2 and PublishedRevision 1, marking revision 2 returns true, and a
        // repeat call returns false. If the row has moved on to revision 3, the call returns false
        // and the row stays pending.
        var affected = await _provider.GetConnection().ExecuteAsync(
            @"UPDATE IntegrationResultOutbox
                  SET PublishedRevision = ?, UpdatedAtUtc = ?
                  WHERE Id = ? AND Revision = ? AND PublishedRevision < ?",
            revision,
            nowUtc,
            id,
            revision,
            revision);
        return affected == 1;
    }

    public async Task<IReadOnlyList<IntegrationResultOutbox>> GetNonTerminalWithInboxAsync(
        int limit, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (limit <= 0)
        {
            return [];
        }
        return await _provider.GetConnection().QueryAsync<IntegrationResultOutbox>(
            @"SELECT * FROM IntegrationResultOutbox
                  WHERE Terminal = 0 AND IntegrationInboxId IS NOT NULL
                  ORDER BY UpdatedAtUtc ASC, Id ASC
                  LIMIT ?",
            limit);
    }

    static ConnectorResultV1 StampAndValidate(
        ConnectorResultV1 candidate, long revision, DateTime nowUtc)
    {
        // Stamps the revision and the formatted UTC time before validation, so the contract check
        // sees the exact values that will be stored.
        var stamped = candidate with
        {
            Revision = revision,
            UpdatedAt = ConnectorResultCodec.FormatUtc(nowUtc),
        };
        var errors = ConnectorResultV1.Validate(stamped);
        if (errors.Count > 0)
        {
            // Only the first validation error goes into the exception message.
            var first = errors[0];
            throw new InvalidOperationException(
                $"Invalid connector result contract ({first.Code}): {first.Message}");
        }
        return stamped;
    }

    static string? NormalizeMessageId(string? value)
    {
        // Guid.Empty is rejected, as is any value with braces or in a format other than "D".
        return Guid.TryParseExact((value ?? "").Trim(), "D", out var parsed)
            && parsed != Guid.Empty
            ? parsed.ToString("D")
            : null;
    }

    static void RequireUtc(DateTime value, string parameterName)
    {
        // Both Local and Unspecified kinds are rejected. A timestamp whose Kind is not Utc cannot
        // be stored.
        if (value.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Timestamp must have DateTimeKind.Utc.", parameterName);
        }
    }
}
