/*
 * Prints or renders a transaction with its items, yielding a print result.
 */
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

public interface IConnectorPrintGateway
{
    Task<ConnectorPrintResult> PrintOrRenderAsync(
        Transaction transaction,
        IReadOnlyList<TransactionItem> items,
        CancellationToken ct = default);
}
