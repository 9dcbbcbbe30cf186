/*
 * Reads a connector transaction with its items by inbox id, returning a nullable result.
 */
namespace CalneRel.Services.Connector;

public interface IConnectorCorrectionStore
{
    Task<ConnectorTransactionWithItems?> GetByInboxIdAsync(int inboxId, CancellationToken ct = default);
}
