using CalneRel.Models.Database;
using CalneRel.Models.Fiscal;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Wires transaction completion to the fiscalization pipeline.
/// </summary>
public interface ITransactionFiscalService
{
    /// <summary>
    /// Returns false when the transaction was not fiscalized, so the caller can leave it for a
    /// later retry.
    /// </summary>
    Task<bool> ProcessTransactionForFiscalizationAsync(Transaction transaction);

    /// <summary>Generates a base64 fiscal QR if the transaction is fiscalized and the connector is up.</summary>
    Task<string?> GenerateReceiptAsync(Transaction transaction, bool includeQrCode = true);

    /// <summary>Retries fiscalising a single transaction by id.</summary>
    Task<FiscalResponse> RetryFailedFiscalizationAsync(int transactionId);

    /// <summary>Returns all completed transactions that haven't been fiscalised yet.</summary>
    Task<List<Transaction>> GetUnfiscalizedTransactionsAsync();
}
