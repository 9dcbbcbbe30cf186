using System.Threading;
using System.Threading.Tasks;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Connector;

/// <summary>
/// Reads the original sale that a correction (CANCEL/RETURN) command refers to, by the
/// <c>IntegrationInbox</c> id it was created under (the correction's
/// <c>ReferencedMessageId</c>).
/// </summary>
public sealed class ConnectorCorrectionStore : IConnectorCorrectionStore
{
    private readonly IDatabaseService _database;

    public ConnectorCorrectionStore(IDatabaseService database) => _database = database;

    public async Task<ConnectorTransactionWithItems?> GetByInboxIdAsync(int inboxId, CancellationToken ct = default)
    {
        // Cancellation is only checked before the first query; once the reads start they run to
        // completion.
        ct.ThrowIfCancellationRequested();
        var txn = await _database.GetTransactionByIntegrationInboxIdAsync(inboxId);
        if (txn == null)
            return null;
        // Items are read only after a matching transaction is found; no inbox match returns null
        // rather than an empty item list.
        var items = await _database.GetTransactionItemsAsync(txn.Id);
        return new ConnectorTransactionWithItems(txn, items);
    }
}
