using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services.Connector;

public static class IntegrationInboxSchema
{
    /// <summary>Creates the inbox table only; the unique index is applied in <see cref="MigrateAsync"/> after additive columns exist.</summary>
    public static Task CreateTableAsync(SQLiteAsyncConnection conn)
        => conn.CreateTableAsync<IntegrationInbox>();

    public static async Task MigrateAsync(SQLiteAsyncConnection conn)
    {
        await EnsureColumnAsync(conn, nameof(IntegrationInbox), "ClaimedAtUtc", "INTEGER NULL");
        await EnsureColumnAsync(conn, nameof(IntegrationInbox), "CompletedAtUtc", "INTEGER NULL");
        await EnsureColumnAsync(conn, nameof(IntegrationInbox), "CorrelationId", "TEXT NULL");
        // SQLite requires a default when adding a NOT NULL column. Existing rows receive 'SALE'
        // and become sale rows under the composite key.
        await EnsureColumnAsync(conn, nameof(IntegrationInbox), "Operation", "TEXT NOT NULL DEFAULT 'SALE'");
        await EnsureColumnAsync(conn, nameof(IntegrationInbox), "Transport", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(conn, nameof(IntegrationInbox), "ResultMode", "TEXT NOT NULL DEFAULT ''");
        // The old index must be dropped before the composite one is relied on. While it exists, a
        // RETURN sharing a SourceKey with a stored SALE would still violate it. Operation must
        // also exist before the composite index is created.
        await DropLegacyUniqueSourceKeyIndexAsync(conn);
        await conn.ExecuteAsync(
            $@"CREATE UNIQUE INDEX IF NOT EXISTS UX_IntegrationInbox_Operation_SourceKey
               ON {nameof(IntegrationInbox)}(Operation, SourceKey)");
        // This non-unique index keeps lookups on SourceKey alone indexed once the single-column
        // unique index is gone.
        await conn.ExecuteAsync(
            $@"CREATE INDEX IF NOT EXISTS IX_IntegrationInbox_SourceKey
               ON {nameof(IntegrationInbox)}(SourceKey)");

        await EnsureColumnAsync(conn, "Transaction", "IntegrationInboxId", "INTEGER NULL");
        await EnsureColumnAsync(conn, "Transaction", "OperatorExternalId", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(conn, "TransactionItems", "SourceLineId", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(conn, "TransactionItems", "ExternalProductId", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(conn, "TransactionItems", "UnitPriceGross", "NUMERIC NOT NULL DEFAULT 0");
        await EnsureColumnAsync(conn, "TransactionItems", "DiscountGross", "NUMERIC NOT NULL DEFAULT 0");
        await EnsureColumnAsync(conn, "TransactionItems", "LineTotalGross", "NUMERIC NOT NULL DEFAULT 0");

        await conn.ExecuteAsync(
            $@"CREATE INDEX IF NOT EXISTS IX_IntegrationInbox_State_Received
               ON {nameof(IntegrationInbox)}(ProcessingState, ReceivedAtUtc)");
        // Allows at most one transaction per inbox row. Rows with a null IntegrationInboxId are
        // excluded, so any number of unlinked transactions may exist.
        await conn.ExecuteAsync(
            @"CREATE UNIQUE INDEX IF NOT EXISTS UX_Transaction_IntegrationInboxId ON ""Transaction""(IntegrationInboxId)
              WHERE IntegrationInboxId IS NOT NULL");
    }

    private static async Task EnsureColumnAsync(SQLiteAsyncConnection conn, string table, string column, string columnDef)
    {
        // The table name is interpolated into the SQL and the column name is left unquoted.
        // Callers pass only constants.
        var cols = await conn.QueryAsync<TableColumnInfo>($"PRAGMA table_info(\"{table}\")");
        // Names are compared case-insensitively, matching how SQLite treats identifiers.
        if (cols.Any(c => string.Equals(c.name, column, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        await conn.ExecuteAsync($"ALTER TABLE \"{table}\" ADD COLUMN {column} {columnDef}");
    }

    private sealed class TableColumnInfo
    {
        public string name { get; set; } = "";
    }

    private sealed class IndexListRow
    {
        public int unique { get; set; }

        public string name { get; set; } = "";
    }

    private sealed class IndexInfoRow
    {
        public string name { get; set; } = "";
    }

    /// <summary>
    /// Removes every unique index on the inbox table whose definition consists of exactly
    /// one column named <c>SourceKey</c>.
    /// </summary>
    private static async Task DropLegacyUniqueSourceKeyIndexAsync(SQLiteAsyncConnection conn)
    {
        var list = await conn.QueryAsync<IndexListRow>(
            $"PRAGMA index_list(\"{nameof(IntegrationInbox)}\")");
        foreach (var idx in list)
        {
            // Non-unique and unnamed indexes are skipped.
            if (idx.unique != 1 || string.IsNullOrEmpty(idx.name))
            {
                continue;
            }

            var members = await conn.QueryAsync<IndexInfoRow>($"PRAGMA index_info(\"{idx.name}\")");
            // Only an index made of exactly one column named SourceKey is dropped. The composite
            // UX_IntegrationInbox_Operation_SourceKey has two columns and survives.
            if (members.Count != 1 || !string.Equals(members[0].name, "SourceKey", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            await conn.ExecuteAsync($"DROP INDEX IF EXISTS \"{idx.name}\"");
        }
    }
}
