using System.Collections.Generic;
using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Binds a processed/rejected/conflict inbox outcome to its durable connector
/// result row. The outcome itself is recorded independently, so a later result
/// write/read/publish failure cannot rewrite, classify, or retry the original
/// business outcome.
/// </summary>
public interface IConnectorResultService
{
    /// <summary>
    /// Each record method takes the delivery message id plus the transport, and says whether a
    /// result file must also be published.
    /// </summary>
    Task<ConnectorResultRecorded> RecordProcessedAsync(
        string deliveryMessageId,
        IntegrationInbox row,
        ConnectorProcessResult processResult,
        string transport,
        bool requiresFilePublish,
        CancellationToken ct = default);

    Task<ConnectorResultRecorded> RecordValidationRejectedAsync(
        string deliveryMessageId,
        byte[] rawBody,
        IReadOnlyList<ValidationError> errors,
        string transport,
        bool requiresFilePublish,
        CancellationToken ct = default);

    Task<ConnectorResultRecorded> RecordConflictAsync(
        string deliveryMessageId,
        IntegrationInbox existingRow,
        string transport,
        bool requiresFilePublish,
        CancellationToken ct = default);

    /// <summary>
    /// A false return means the file for messageId was not published; the recorded outcome itself
    /// stays unchanged.
    /// </summary>
    Task<bool> PublishFileAsync(
        string rootPath,
        string messageId,
        CancellationToken ct = default);

    /// <summary>
    /// limit caps how many pending files one call handles, and the return value is the count.
    /// </summary>
    Task<int> PublishPendingFilesAsync(string rootPath, int limit, CancellationToken ct = default);

    /// <summary>
    /// limit bounds how many non-terminal results are refreshed per call.
    /// </summary>
    Task<int> RefreshNonTerminalAsync(int limit, CancellationToken ct = default);

    Task<ConnectorResultRecorded> GetForQueryAsync(
        string messageId,
        CancellationToken ct = default);
}
