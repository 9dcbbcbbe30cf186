/*
 * Holds the SQL text for a SQLite FTS5 full-text index over six text columns of the Transaction
 * table. SetupStatements creates the virtual table and then the three sync triggers.
 * DropSyncTriggersSql and CreateSyncTriggersSql remove and restore those triggers as a pair.
 * RebuildSql refills the index from the Transaction table, which brings it back in line after rows
 * changed while the triggers were absent.
 */
namespace CalneRel.Services;

using System.Collections.Generic;

/// <summary>
/// Searchable transaction index — an FTS5 virtual table with
/// external content over the existing <c>Transaction</c> table, kept in
/// sync by triggers.
/// </summary>
public static class TransactionSearchSchema
{
    /// <summary>
    /// The SQL strings below spell this name out literally rather than reading this constant, so
    /// renaming the table means editing every statement.
    /// </summary>
    public const string FtsTableName = "TransactionSearch";

    /// <summary>
    /// content_rowid='Id' ties each index rowid to Transaction.Id. remove_diacritics 2 folds
    /// accents, so a search for "jose" matches "José". prefix='2 3 4' keeps prefix indexes of two
    /// to four characters, so queries such as "ab*" do not scan every term.
    /// </summary>
    public const string CreateTableSql = @"
CREATE VIRTUAL TABLE IF NOT EXISTS TransactionSearch USING fts5(
    TransactionNumber, CustomerName, CustomerTaxId, OperatorNameOverride, OperatorExternalId, ReferenceNo,
    content='Transaction', content_rowid='Id',
    tokenize='unicode61 remove_diacritics 2', prefix='2 3 4'
)";

    /// <summary>
    /// Null columns are indexed as empty text, so one missing field does not leave the whole row
    /// unindexed.
    /// </summary>
    public const string InsertTriggerSql = @"
CREATE TRIGGER IF NOT EXISTS Transaction_Search_Insert AFTER INSERT ON ""Transaction"" BEGIN
  INSERT INTO TransactionSearch(rowid, TransactionNumber, CustomerName, CustomerTaxId, OperatorNameOverride, OperatorExternalId, ReferenceNo)
  VALUES (new.Id, COALESCE(new.TransactionNumber,''), COALESCE(new.CustomerName,''), COALESCE(new.CustomerTaxId,''),
          COALESCE(new.OperatorNameOverride,''), COALESCE(new.OperatorExternalId,''), COALESCE(new.ReferenceNo,''));
END";

    /// <summary>
    /// For an external-content table, the 'delete' command must receive the values that were
    /// indexed, which is why the COALESCE calls mirror the insert trigger; other values would leave
    /// stale tokens behind.
    /// </summary>
    public const string DeleteTriggerSql = @"
CREATE TRIGGER IF NOT EXISTS Transaction_Search_Delete AFTER DELETE ON ""Transaction"" BEGIN
  INSERT INTO TransactionSearch(TransactionSearch, rowid, TransactionNumber, CustomerName, CustomerTaxId, OperatorNameOverride, OperatorExternalId, ReferenceNo)
  VALUES ('delete', old.Id, COALESCE(old.TransactionNumber,''), COALESCE(old.CustomerName,''), COALESCE(old.CustomerTaxId,''),
          COALESCE(old.OperatorNameOverride,''), COALESCE(old.OperatorExternalId,''), COALESCE(old.ReferenceNo,''));
END";

    // Firing only on the indexed columns: updates to any other column
    // never run the trigger
    public const string UpdateTriggerSql = @"
CREATE TRIGGER IF NOT EXISTS Transaction_Search_Update
AFTER UPDATE OF TransactionNumber, CustomerName, CustomerTaxId, OperatorNameOverride, OperatorExternalId, ReferenceNo ON ""Transaction"" BEGIN
  INSERT INTO TransactionSearch(TransactionSearch, rowid, TransactionNumber, CustomerName, CustomerTaxId, OperatorNameOverride, OperatorExternalId, ReferenceNo)
  VALUES ('delete', old.Id, COALESCE(old.TransactionNumber,''), COALESCE(old.CustomerName,''), COALESCE(old.CustomerTaxId,''),
          COALESCE(old.OperatorNameOverride,''), COALESCE(old.OperatorExternalId,''), COALESCE(old.ReferenceNo,''));
  INSERT INTO TransactionSearch(rowid, TransactionNumber, CustomerName, CustomerTaxId, OperatorNameOverride, OperatorExternalId, ReferenceNo)
  VALUES (new.Id, COALESCE(new.TransactionNumber,''), COALESCE(new.CustomerName,''), COALESCE(new.CustomerTaxId,''),
          COALESCE(new.OperatorNameOverride,''), COALESCE(new.OperatorExternalId,''), COALESCE(new.ReferenceNo,''));
END";

    /// <summary>
    /// The 'rebuild' command discards the index and rereads every row of Transaction.
    /// </summary>
    public const string RebuildSql =
        "INSERT INTO TransactionSearch(TransactionSearch) VALUES('rebuild')";

    /// <summary>
    /// Lists the same six columns in the same order as the virtual table declaration.
    /// </summary>
    public static IReadOnlyList<string> Columns { get; } = new[]
    {
        "TransactionNumber", "CustomerName", "CustomerTaxId", "OperatorNameOverride", "OperatorExternalId", "ReferenceNo",
    };

    /// <summary>
    /// The table comes first because each trigger writes into it.
    /// </summary>
    public static IReadOnlyList<string> SetupStatements { get; } = new[]
    {
        CreateTableSql,
        InsertTriggerSql,
        DeleteTriggerSql,
        UpdateTriggerSql,
    };

    public static IReadOnlyList<string> DropSyncTriggersSql { get; } = new[]
    {
        "DROP TRIGGER IF EXISTS Transaction_Search_Insert",
        "DROP TRIGGER IF EXISTS Transaction_Search_Delete",
        "DROP TRIGGER IF EXISTS Transaction_Search_Update",
    };

    public static IReadOnlyList<string> CreateSyncTriggersSql { get; } = new[]
    {
        InsertTriggerSql,
        DeleteTriggerSql,
        UpdateTriggerSql,
    };
}
