using System.Collections.Generic;
using CalneRel.Models.Database;
using CalneRel.Models.Fiscal;

namespace CalneRel.Services.Connector;

/// <summary>
/// Narrow executor for durable connector RETURN/CANCEL intents. The processor
/// may claim/seal/finish state around this call, but all fiscal number, parser,
/// DLE, and print plumbing lives behind this boundary.
/// </summary>
public interface IConnectorCorrectionFiscalGateway
{
    /// <summary>
    /// Selections choose the returned items, and correctionInboxId ties the fiscal result back to
    /// the inbox row. Operator fields are optional.
    /// </summary>
    Task<ConnectorCorrectionFiscalResult> SubmitReturnAsync(
        Transaction original,
        IReadOnlyList<ReturnItemSelection> selections,
        string reason,
        int correctionInboxId,
        string? operatorDisplayName = null,
        string? operatorExternalId = null,
        CancellationToken ct = default);

    /// <summary>
    /// A cancel takes no item selections because it covers the whole receipt.
    /// </summary>
    Task<ConnectorCorrectionFiscalResult> SubmitCancelAsync(
        Transaction original,
        string reason,
        int correctionInboxId,
        string? operatorDisplayName = null,
        string? operatorExternalId = null,
        CancellationToken ct = default);
}
