using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Durable boundary between acceptance and fiscal/print execution. Every
/// state-changing operation requires a transaction row id, so callers cannot
/// accidentally process a DTO outside the inbox claim/completion state machine.
/// </summary>
public interface IIntegrationProcessor
{
    /// <summary>
    /// Takes the full reference snapshot, not just a version string, unlike the correction
    /// processor.
    /// </summary>
    Task<ConnectorAcceptResult> AcceptAsync(
        SaleCommandV1 command,
        ReferenceDataSnapshot referenceData,
        DateTime receivedAtUtc,
        ConnectorDelivery delivery,
        CancellationToken ct = default);

    Task<ConnectorProcessResult> ProcessPendingAsync(int inboxId, CancellationToken ct = default);
}
