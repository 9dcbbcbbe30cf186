using CalneRel.Models.Database;

namespace CalneRel.Services;

public partial class SyncService
{
    /// <summary>
    /// Sends one queued coupon through the fiscal service. True only when ATK confirmed it; any other
    /// outcome is recorded on the row (attempt time, note, retry count).
    /// </summary>
    public async Task<bool> SyncTransactionAsync(int transactionId)
    {
        Transaction? transaction = await _databaseService.GetTransactionByIdAsync(transactionId);
        if (transaction == null)
            return false;
        if (transaction.SubmissionState == "Confirmed")
            return true;

        var response = await _fiscalService.SubmitTransactionAsync(transaction);
        if (response.Success)
            return true;

        // The fiscal service stored its outcome on the row; the failure note and count go on top of it.
        Transaction current = await _databaseService.GetTransactionByIdAsync(transactionId) ?? transaction;
        await UpdateTransactionSyncError(current, string.IsNullOrWhiteSpace(response.Error) ? response.Message : response.Error);
        return false;
    }
}
