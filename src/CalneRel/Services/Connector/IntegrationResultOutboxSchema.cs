using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services.Connector;

/// <summary>
/// Additive schema creation/migration for <see cref="IntegrationResultOutbox"/>.
///
/// Kept separate from the general database service so the connector result store ships as a
/// self-contained slice. Idempotent by construction: every index statement uses IF NOT EXISTS, so
/// it is safe to run at every startup.
///
/// MessageId is unique for every row; (Operation, SourceKey) and the publish/terminal lookups are
/// plain, non-unique indexes. There is no unique constraint on IntegrationResultOutbox.SourceKey.
/// </summary>
public static class IntegrationResultOutboxSchema
{
    /// <summary>
    /// Creates the table. CreateTable itself is non-destructive and idempotent; the indexes are
    /// created separately by <see cref="MigrateAsync"/>.
    /// </summary>
    public static Task CreateTableAsync(SQLiteAsyncConnection conn)
    {
        return conn.CreateTableAsync<IntegrationResultOutbox>();
    }

    public static async Task MigrateAsync(SQLiteAsyncConnection conn)
    {
        // This unique index is what raises the constraint error the upsert treats as a lost insert
        // race.
        await conn.ExecuteAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_IntegrationResultOutbox_MessageId ON IntegrationResultOutbox(MessageId)");

        await conn.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS IX_IntegrationResultOutbox_FilePublish ON IntegrationResultOutbox(RequiresFilePublish, PublishedRevision)");

        await conn.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS IX_IntegrationResultOutbox_Terminal_Inbox ON IntegrationResultOutbox(Terminal, IntegrationInboxId)");

        await conn.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS IX_IntegrationResultOutbox_Operation_SourceKey ON IntegrationResultOutbox(Operation, SourceKey)");
    }
}
