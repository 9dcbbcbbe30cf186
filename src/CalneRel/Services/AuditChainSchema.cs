namespace CalneRel.Services
{
    using CalneRel.Models.Database;
    using SQLite;

    /// <summary>Transactional schema support for the chain bookkeeping.
    /// Every statement is written so startup and restore are idempotent.</summary>
    public static class AuditChainSchema
    {
        public static void CreateSequenceIndex(SQLiteConnection connection)
        {
            // Partial unique index: rows without Seq are exempt, but two sequenced rows can never
            // share a Seq.
            connection.Execute(@"CREATE UNIQUE INDEX IF NOT EXISTS UX_FiscalAuditLogs_Seq
              ON FiscalAuditLogs(Seq) WHERE Seq IS NOT NULL");
        }

        /// <summary>New canonical rows are hard-bounded at the database boundary so no
        /// writer, migration, restore, or repair path can create a missing-field row
        /// that a peerless table would otherwise have to guess about.</summary>
        public static void CreateCanonicalInsertGuard(SQLiteConnection connection)
        {
            // RAISE(ABORT) fails the insert statement, so the closure's Insert throws and is
            // rolled back; the marker row sets every field this trigger checks, with version 3.
            connection.Execute(@"
            CREATE TRIGGER IF NOT EXISTS TR_FiscalAuditLogs_CanonicalInsert
            BEFORE INSERT ON FiscalAuditLogs
            WHEN NEW.Seq IS NULL OR NEW.Seq <= 0
              OR NEW.PrevHash IS NULL OR TRIM(NEW.PrevHash) = ''
              OR NEW.HashValue IS NULL OR TRIM(NEW.HashValue) = ''
              OR NEW.HashVersion IS NULL OR NEW.HashVersion <> 3
              OR NEW.ChainVersion IS NULL OR NEW.ChainVersion <> 3
            BEGIN
              SELECT RAISE(ABORT, 'canonical audit-chain fields are required');
            END;");
        }

        /// <summary>
        /// Both paths return false, so this never permits a purge, whether the state table is
        /// readable or not.
        /// </summary>
        public static bool MayPurgeAuditRows(SQLiteConnection connection)
        {
            try
            {
                connection.Table<AuditChainStateRow>().FirstOrDefault();
                return false;
            }
            catch (SQLiteException)
            {
                return false;
            }
        }

        public static string EnsureDatabaseInstanceId(SQLiteConnection connection)
        {
            // A fresh candidate is generated on every call but is stored only when the row is new
            // or its id is null or blank; the stored id is what gets returned.
            string candidate = Guid.NewGuid().ToString("N");
            // A newly created state row starts as Legacy.
            connection.Execute(@"INSERT OR IGNORE INTO AuditChainState (Id, State, DatabaseInstanceId) VALUES (1, ?, ?)",
                "Legacy", candidate);
            connection.Execute(@"UPDATE AuditChainState SET DatabaseInstanceId = ?
              WHERE Id = 1 AND (DatabaseInstanceId IS NULL OR TRIM(DatabaseInstanceId) = '')", candidate);
            return connection.ExecuteScalar<string>("SELECT DatabaseInstanceId FROM AuditChainState WHERE Id = 1")!;
        }
    }
}
