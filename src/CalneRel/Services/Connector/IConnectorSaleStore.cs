/*
 * Stores connector sales by inbox id and defines four fiscal dispositions: confirmed, not sent,
 * sent unconfirmed and rejected.
 */
using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

public enum ConnectorFiscalDisposition
{
    Confirmed,
    NotSent,
    SentUnconfirmed,
    Rejected
}

public interface IConnectorSaleStore
{
    Task<Transaction?> GetByInboxIdAsync(int inboxId, CancellationToken ct = default);
    /// <summary>
    /// productIdsByLineId maps each command line id to a product id, so products are resolved
    /// before the sale is created.
    /// </summary>
    Task<Transaction> CreateAsync(
        int inboxId,
        SaleCommandV1 command,
        IReadOnlyDictionary<string, int> productIdsByLineId,
        DateTime issuedAtUtc,
        CancellationToken ct = default);
    Task UpdateAsync(Transaction transaction, CancellationToken ct = default);
}
