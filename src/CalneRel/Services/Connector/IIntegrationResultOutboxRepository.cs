/*
 * Declares storage for connector result records. Callers upsert a candidate result together with
 * its source key, an optional inbox id, the transport and a file-publish flag. Records can be read
 * back by message id, or as the latest accepted one for an operation and source key. Batch reads,
 * each capped by a limit, feed restart recovery and the file-publish loop, and
 * MarkFilePublishedAsync closes out a pending record.
 */
#nullable enable
using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

public interface IIntegrationResultOutboxRepository
{
    /// <summary>
    /// The caller passes nowUtc, so timestamps come from the caller's clock. integrationInboxId may
    /// be null.
    /// </summary>
    Task<ResultOutboxUpsert> UpsertAsync(
        ConnectorResultV1 candidate,
        string sourceKey,
        int? integrationInboxId,
        string transport,
        bool requiresFilePublish,
        DateTime nowUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Both lookups return a nullable record, so callers must handle null.
    /// </summary>
    Task<IntegrationResultOutbox?> GetByMessageIdAsync(string messageId, CancellationToken ct = default);
    Task<IntegrationResultOutbox?> GetLatestAcceptedByOperationAndSourceKeyAsync(string operation, string sourceKey, CancellationToken ct = default);

    /// <summary>Restart recovery: inbox rows with no result yet (Received/Hdm/Hold/Processing, no outbox).</summary>
    Task<IReadOnlyList<IntegrationInbox>> GetInboxRowsMissingResultAsync(int limit, CancellationToken ct = default);

    /// <summary>Worker: queued for file publish (Model A).</summary>
    Task<IReadOnlyList<IntegrationResultOutbox>> GetPendingFilePublishAsync(int limit, CancellationToken ct = default);

    /// <summary>
    /// Takes the record id and a revision and reports the outcome as a bool that callers need to
    /// check.
    /// </summary>
    Task<bool> MarkFilePublishedAsync(int id, long revision, DateTime nowUtc, CancellationToken ct = default);

    Task<IReadOnlyList<IntegrationResultOutbox>> GetNonTerminalWithInboxAsync(int limit, CancellationToken ct = default);
}
