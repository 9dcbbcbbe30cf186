using CalneRel.Models.Database;
using CalneRel.Models.JsonReceipt;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Service for converting JSON receipt data into Transaction objects
/// </summary>
public interface IReceiptTransactionService
{
    /// <summary>
    /// Create a transaction from JSON receipt data
    /// </summary>
    /// <param name="receiptData">Parsed JSON receipt data</param>
    /// <param name="products">Products matching receipt items</param>
    /// <param name="fileName">Original file name that was imported (optional)</param>
    /// <returns>Created transaction with items or error</returns>
    Task<ReceiptTransactionResult> CreateTransactionFromReceiptAsync(
        JsonReceiptData receiptData,
        List<Product> products,
        string fileName = "");

    /// <summary>
    /// Validate that all receipt items have matching products
    /// </summary>
    /// <param name="receiptItems">Items from JSON receipt</param>
    /// <param name="products">Available products</param>
    /// <returns>Validation result with matching products</returns>
    Task<ProductMatchValidationResult> ValidateProductMatchAsync(
        List<JsonReceiptItem> receiptItems,
        List<Product> products);

    /// <summary>
    /// Generate unique transaction number
    /// </summary>
    /// <param name="issuedCivil">Civil issue date</param>
    /// <param name="prefix">Transaction prefix (default: "RCP")</param>
    /// <returns>Unique transaction number</returns>
    Task<string> GenerateTransactionNumberAsync(DateTime issuedCivil, string prefix = "RCP");

    /// <summary>
    /// Calculate transaction totals from receipt data
    /// </summary>
    /// <param name="receiptData">JSON receipt data</param>
    /// <param name="transactionItems">Transaction items</param>
    /// <returns>Calculated totals</returns>
    Task<TransactionCalculationResult> CalculateTransactionTotalsAsync(
        JsonReceiptData receiptData,
        List<TransactionItem> transactionItems);

    /// <summary>
    /// Create transaction items from receipt items and products
    /// </summary>
    /// <param name="receiptItems">JSON receipt items</param>
    /// <param name="products">Matching products</param>
    /// <param name="transactionId">Transaction ID to attach items to</param>
    /// <returns>Created transaction items</returns>
    Task<List<TransactionItem>> CreateTransactionItemsAsync(
        List<JsonReceiptItem> receiptItems,
        List<Product> products,
        int transactionId);

    /// <summary>
    /// Determine primary payment method from multiple payments
    /// </summary>
    /// <param name="payments">Receipt payment details</param>
    /// <returns>Primary payment method</returns>
    string DeterminePrimaryPaymentMethod(List<JsonReceiptPayment> payments);

    /// <summary>
    /// Validate transaction data before saving
    /// </summary>
    /// <param name="transaction">Transaction to validate</param>
    /// <param name="transactionItems">Transaction items to validate</param>
    /// <returns>Validation errors</returns>
    Task<List<string>> ValidateTransactionDataAsync(Transaction transaction, List<TransactionItem> transactionItems);
}
