namespace CalneRel.Services;

/// <summary>
/// Searchable product index: an FTS5 virtual table with external content over the Products table,
/// kept in step by triggers. Its columns are the ones the non-FTS product search matches with LIKE.
/// </summary>
public static class ProductSearchSchema
{
    public const string FtsTableName = "ProductSearch";

    /// <summary>
    /// rowid maps to Products.Id; prefix indexes serve the quoted prefix terms ProductPageQuery builds.
    /// </summary>
    public const string CreateTableSql = @"
CREATE VIRTUAL TABLE IF NOT EXISTS ProductSearch USING fts5(
    Name, ProductCode, Category,
    content='Products', content_rowid='Id',
    tokenize='unicode61 remove_diacritics 2', prefix='2 3 4'
)";

    public const string InsertTriggerSql = @"
CREATE TRIGGER IF NOT EXISTS Products_Search_Insert AFTER INSERT ON Products BEGIN
  INSERT INTO ProductSearch(rowid, Name, ProductCode, Category)
  VALUES (new.Id, COALESCE(new.Name,''), COALESCE(new.ProductCode,''), COALESCE(new.Category,''));
END";

    public const string DeleteTriggerSql = @"
CREATE TRIGGER IF NOT EXISTS Products_Search_Delete AFTER DELETE ON Products BEGIN
  INSERT INTO ProductSearch(ProductSearch, rowid, Name, ProductCode, Category)
  VALUES ('delete', old.Id, COALESCE(old.Name,''), COALESCE(old.ProductCode,''), COALESCE(old.Category,''));
END";

    public const string UpdateTriggerSql = @"
CREATE TRIGGER IF NOT EXISTS Products_Search_Update
AFTER UPDATE OF Name, ProductCode, Category ON Products BEGIN
  INSERT INTO ProductSearch(ProductSearch, rowid, Name, ProductCode, Category)
  VALUES ('delete', old.Id, COALESCE(old.Name,''), COALESCE(old.ProductCode,''), COALESCE(old.Category,''));
  INSERT INTO ProductSearch(rowid, Name, ProductCode, Category)
  VALUES (new.Id, COALESCE(new.Name,''), COALESCE(new.ProductCode,''), COALESCE(new.Category,''));
END";

    public const string RebuildSql =
        "INSERT INTO ProductSearch(ProductSearch) VALUES('rebuild')";

    public static IReadOnlyList<string> SetupStatements { get; } = new[]
    {
        CreateTableSql,
        InsertTriggerSql,
        DeleteTriggerSql,
        UpdateTriggerSql,
    };
}
