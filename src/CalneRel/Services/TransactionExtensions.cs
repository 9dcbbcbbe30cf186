using CalneRel.Models.Database;

namespace CalneRel.Services;

/// <summary>
/// Extension methods for Transaction entity to determine fiscalization state.
/// </summary>
public static class TransactionExtensions
{
    /// <summary>
    /// Determines if a transaction has been successfully fiscalized with the Tax Administration.
    /// A transaction is considered fiscalized when its status is "Fiscalized".
    /// </summary>
    /// <param name="transaction">The transaction to check.</param>
    /// <returns>True if the transaction is fiscalized; otherwise, false.</returns>
    public static bool IsFiscalized(this Transaction transaction)
    {
        // Exact, case-sensitive match, so "fiscalized" or " Fiscalized" returns false.
        return transaction.Status == "Fiscalized";
    }

    /// <summary>
    /// Determines if a transaction requires fiscalization.
    /// Transactions require fiscalization if they are printed or previously failed fiscalization.
    /// </summary>
    /// <param name="transaction">The transaction to check.</param>
    /// <returns>True if the transaction needs fiscalization; otherwise, false.</returns>
    public static bool NeedsFiscalization(this Transaction transaction)
    {
        // Only these two statuses qualify. Draft, Fiscalized or Cancelled return false.
        return transaction.Status == "Printed" || transaction.Status == "Fiscal Failed";
    }

    /// <summary>
    /// Determines if a transaction can be fiscalized.
    /// A transaction can be fiscalized if it has a positive total, a customer name and is not in a cancelled state.
    /// </summary>
    /// <param name="transaction">The transaction to check.</param>
    /// <returns>True if the transaction can be fiscalized; otherwise, false.</returns>
    public static bool CanBeFiscalized(this Transaction transaction)
    {
        // A zero or negative total fails. A whitespace-only customer name passes, since only null
        // and empty are rejected.
        return transaction.TotalAmount > 0 &&
               !string.IsNullOrEmpty(transaction.CustomerName) &&
               transaction.Status != "Cancelled";
    }
}
