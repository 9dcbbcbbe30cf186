/*
 * Connects transactions to the fiscal service. It submits them, marks accepted ones Fiscalized,
 * turns the fiscal QR payload into a PNG and lists recent rows still waiting.
 */
using CalneRel.Models.Database;
using CalneRel.Models.Fiscal;
using CalneRel.Services.Interfaces;
using QRCoder;

namespace CalneRel.Services;

/// <summary>
/// Wires a completed transaction to <see cref="IFiscalService"/>: fiscalises it, retries it and
/// lists what still waits.
/// </summary>
public class TransactionFiscalService : ITransactionFiscalService
{
    private readonly IFiscalService _fiscal;
    private readonly IDatabaseService _db;

    public TransactionFiscalService(IFiscalService fiscal, IDatabaseService db)
    {
        _fiscal = fiscal;
        _db = db;
    }

    public async Task<bool> ProcessTransactionForFiscalizationAsync(Transaction transaction)
    {
        // An already fiscalized transaction returns true without being submitted again; one that
        // cannot be fiscalized returns false.
        if (transaction.IsFiscalized()) return true;
        if (!transaction.CanBeFiscalized()) return false;
        var response = await _fiscal.SubmitTransactionAsync(transaction);
        if (!response.Success) return false;
        // The row is reread after submission so the status is written on top of the row as it now
        // stands in the database, then copied to the caller's object.
        var stored = await _db.GetTransactionByIdAsync(transaction.Id) ?? transaction;
        stored.Status = "Fiscalized";
        await _db.UpdateTransactionAsync(stored);
        transaction.Status = stored.Status;
        return true;
    }

    public async Task<string?> GenerateReceiptAsync(Transaction transaction, bool includeQrCode = true)
    {
        // Returns null when the transaction is not fiscalized, no QR is wanted or the payload is
        // empty. Otherwise it returns a base64 PNG at error-correction level M with 8 pixels per
        // module.
        if (!transaction.IsFiscalized() || !includeQrCode) return null;
        var payload = await _fiscal.GenerateReceiptQrCodeAsync(transaction);
        if (string.IsNullOrEmpty(payload)) return null;
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(8));
    }

    public async Task<FiscalResponse> RetryFailedFiscalizationAsync(int transactionId)
    {
        var transaction = await _db.GetTransactionByIdAsync(transactionId);
        if (transaction is null)
            return new FiscalResponse { Success = false, Error = $"Transaction {transactionId} does not exist." };
        // A row that needs nothing is not resubmitted; it reports success only if it is
        // fiscalized, with its status as the message.
        if (!transaction.NeedsFiscalization())
            return new FiscalResponse { Success = transaction.IsFiscalized(), Message = transaction.Status, ResultTransaction = transaction };
        var response = await _fiscal.SubmitTransactionAsync(transaction);
        if (response.Success)
        {
            var stored = await _db.GetTransactionByIdAsync(transactionId) ?? transaction;
            stored.Status = "Fiscalized";
            await _db.UpdateTransactionAsync(stored);
        }
        return response;
    }

    public async Task<List<Transaction>> GetUnfiscalizedTransactionsAsync()
    {
        // Only rows from the last month, by local time, are considered.
        var rows = await _db.GetTransactionsByDateRangeAsync(DateTime.Now.AddMonths(-1), DateTime.Now);
        return rows.Where(t => t.NeedsFiscalization()).ToList();
    }
}
