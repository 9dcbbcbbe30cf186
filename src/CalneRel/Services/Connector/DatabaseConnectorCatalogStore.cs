/*
 * Implements the connector catalog port by forwarding each call directly to the database service,
 * adding no caching, validation or error handling of its own. Results and exceptions come back
 * exactly as the database service produces them.
 */
namespace CalneRel.Services.Connector;

/// <summary>
/// Maps catalog persistence onto IDatabaseService.
/// </summary>
public sealed class DatabaseConnectorCatalogStore : IConnectorCatalogStore
{
    private readonly Interfaces.IDatabaseService database;

    public DatabaseConnectorCatalogStore(Interfaces.IDatabaseService database) =>
        this.database = database;

    public System.Threading.Tasks.Task<string> GetSettingAsync(string key, string defaultValue = null) =>
        database.GetSettingAsync(key, defaultValue);

    public System.Threading.Tasks.Task<Models.Database.Product> GetProductByCodeAsync(string code) =>
        database.GetProductByCodeAsync(code);

    public System.Threading.Tasks.Task<Models.Database.Product> CreateProductAsync(Models.Database.Product product) =>
        database.CreateProductAsync(product);

    /// <summary>
    /// The database update takes two extra arguments, and this port always passes null and false
    /// for them, so connector callers cannot choose those values.
    /// </summary>
    public System.Threading.Tasks.Task<bool> UpdateProductAsync(Models.Database.Product product) =>
        database.UpdateProductAsync(product, null, false);

    public System.Threading.Tasks.Task LogActionAsync(
        string tableName, string action, string recordId, object oldValues, object newValues, int userId) =>
        database.LogActionAsync(tableName, action, recordId, oldValues, newValues, userId);
}
