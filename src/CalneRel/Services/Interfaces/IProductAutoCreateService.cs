using CalneRel.Models.Database;
using CalneRel.Models.JsonReceipt;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Service for automatically creating products from JSON receipt items
/// </summary>
public interface IProductAutoCreateService
{
    /// <summary>
    /// Check if products exist and create missing ones
    /// </summary>
    /// <param name="receiptItems">Items from JSON receipt</param>
    /// <returns>Result of auto-create operation</returns>
    Task<ProductAutoCreateResult> EnsureProductsExistAsync(List<JsonReceiptItem> receiptItems);

    /// <summary>
    /// Create a product from a receipt item
    /// </summary>
    /// <param name="receiptItem">Receipt item data</param>
    /// <param name="categoryName">Default category name</param>
    /// <returns>Created product or null if creation failed</returns>
    Task<Product?> CreateProductFromReceiptItemAsync(JsonReceiptItem receiptItem, string categoryName = "Auto-Created");

    /// <summary>
    /// Find existing product by receipt item data
    /// </summary>
    /// <param name="receiptItem">Receipt item to match</param>
    /// <returns>Matching product or null if not found</returns>
    Task<Product?> FindExistingProductAsync(JsonReceiptItem receiptItem);

    /// <summary>
    /// Validate receipt item data for product creation
    /// </summary>
    /// <param name="receiptItem">Receipt item to validate</param>
    /// <returns>Validation errors</returns>
    Task<List<string>> ValidateProductDataAsync(JsonReceiptItem receiptItem);

    /// <summary>
    /// Get auto-create statistics
    /// </summary>
    /// <returns>Statistics about auto-created products</returns>
    Task<ProductAutoCreateStats> GetAutoCreateStatsAsync();

    /// <summary>
    /// Update auto-create settings
    /// </summary>
    /// <param name="settings">New settings</param>
    /// <returns>Task</returns>
    Task SetAutoCreateSettingsAsync(ProductAutoCreateSettings settings);

    /// <summary>
    /// Get current auto-create settings
    /// </summary>
    /// <returns>Current settings</returns>
    Task<ProductAutoCreateSettings> GetAutoCreateSettingsAsync();
}
