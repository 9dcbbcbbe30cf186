/*
 * Pairs a synchronizer that turns a sale command into a catalog sync result with the store port it
 * works through. That port offers a settings lookup with a default, product lookup by code,
 * create, update, and action logging.
 */
using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

public interface IConnectorCatalogSynchronizer
{
    Task<ConnectorCatalogSyncResult> SynchronizeAsync(SaleCommandV1 command, CancellationToken ct = default);
}

public interface IConnectorCatalogStore
{
    Task<string?> GetSettingAsync(string key, string? defaultValue = null);
    Task<Product?> GetProductByCodeAsync(string code);
    Task<Product> CreateProductAsync(Product product);
    Task<bool> UpdateProductAsync(Product product);
    Task LogActionAsync(string tableName, string action, string recordId, object? oldValues, object? newValues, int userId);
}
