/*
 * Submits a return or a cancellation of an earlier sale through the fiscal service and reports the
 * outcome for the correction created under a given inbox id. Both public methods check the
 * cancellation token once, before the fiscal call starts, and then pass the response to
 * BuildAsync. BuildAsync maps the response to a disposition, picks a message and re-reads the
 * correction transaction row.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalneRel.Core.Fiscal;
using CalneRel.Models.Fiscal;
using CalneRel.Services.Interfaces;
using DbTxn = CalneRel.Models.Database.Transaction;

namespace CalneRel.Services.Connector;

/// <summary>
/// <see cref="IConnectorCorrectionFiscalGateway"/> backed by the real
/// <see cref="IFiscalService"/>. Maps the <see cref="FiscalResponse"/> onto a
/// <see cref="ConnectorFiscalDisposition"/>:
/// success → Confirmed; <c>RequiresReconciliation</c> → SentUnconfirmed; an offline
/// failure (<c>IsNetworkFailure</c> AND <c>SafeToRetry</c>) → NotSent; anything else → Rejected.
/// The result carries the disposition, the message and the refreshed correction row.
/// </summary>
public sealed class ConnectorCorrectionFiscalGateway : IConnectorCorrectionFiscalGateway
{
    private readonly IFiscalService _fiscal;
    private readonly IDatabaseService _database;

    public ConnectorCorrectionFiscalGateway(IFiscalService fiscal, IDatabaseService database)
    {
        _fiscal = fiscal;
        _database = database;
    }

    public async Task<ConnectorCorrectionFiscalResult> SubmitReturnAsync(DbTxn original,
        IReadOnlyList<ReturnItemSelection> selections, string reason, int correctionInboxId,
        string? operatorDisplayName = null, string? operatorExternalId = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var response = await _fiscal.ReturnTransactionAsync(original, selections, reason,
            correctionInboxId, operatorDisplayName, operatorExternalId, null, null);
        return await BuildAsync(response, correctionInboxId);
    }

    public async Task<ConnectorCorrectionFiscalResult> SubmitCancelAsync(DbTxn original, string reason,
        int correctionInboxId, string? operatorDisplayName = null, string? operatorExternalId = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var response = await _fiscal.CancelTransactionAsync(original, reason, correctionInboxId,
            operatorDisplayName, operatorExternalId, null);
        return await BuildAsync(response, correctionInboxId);
    }

    private async Task<ConnectorCorrectionFiscalResult> BuildAsync(FiscalResponse response, int correctionInboxId)
    {
        var disposition = MapDisposition(response);
        // The row is read after the fiscal call returns, so it shows whatever the fiscal service
        // stored. The lookup can return null when no transaction exists for that inbox id, and the
        // null is passed into the result unchanged.
        var correction = await _database.GetTransactionByIntegrationInboxIdAsync(correctionInboxId);
        // A null, empty or whitespace Message falls back to Error, and then to an empty string.
        // For example, Message "  " with Error "timeout" gives "timeout".
        var message = string.IsNullOrWhiteSpace(response.Message) ? response.Error ?? "" : response.Message;
        return new ConnectorCorrectionFiscalResult(disposition, message, correction);
    }

    /// <summary>
    /// The order of the checks decides overlapping flags. Success wins over everything, and a
    /// reconciliation flag beats a network failure. A network failure that is not marked safe to
    /// retry ends up Rejected.
    /// </summary>
    private static ConnectorFiscalDisposition MapDisposition(FiscalResponse r)
    {
        if (r.Success)
            return ConnectorFiscalDisposition.Confirmed;
        if (r.RequiresReconciliation)
            return ConnectorFiscalDisposition.SentUnconfirmed;
        if (r.IsNetworkFailure && r.SafeToRetry)
            return ConnectorFiscalDisposition.NotSent;
        return ConnectorFiscalDisposition.Rejected;
    }
}
