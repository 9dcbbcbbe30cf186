using System.Text.RegularExpressions;
using SQLite;

namespace CalneRel.Services.Archival;

/// <summary>
/// Copies one fiscal year's rows from the live database into a new archive database file, in one
/// transaction: the archive is attached (under its own key) to the source connection, each table
/// is created from the live table's own definition and filled from the same half-open range the
/// purge later deletes.
/// </summary>
public static class FiscalYearArchiveCopier
{
    public sealed class CopyCounts
    {
        public long Transactions { get; init; }
        public long Items { get; init; }
        public long AuditLogs { get; init; }
        public long AuditTrail { get; init; }
        public long AccessLogs { get; init; }
        public long ErrorLogs { get; init; }
        public long LedgerRows { get; init; }
    }

    private const string Alias = "arch";
    private static readonly Regex CreateTable = new(@"^\s*create\s+table\s+(if\s+not\s+exists\s+)?", RegexOptions.IgnoreCase);

    public static CopyCounts CopyYear(SQLiteConnection src, string archivePath, string? key, long startTicks, long endExclusiveTicks)
    {
        // The source connection is opened without the create flag, so ATTACH cannot make the file:
        // it is created here, under its own key.
        using (new SQLiteConnection(new SQLiteConnectionString(archivePath,
                   SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true, key: key)))
        {
        }
        // An empty key attaches the archive unencrypted; leaving KEY out would reuse the live key.
        src.Execute($"ATTACH DATABASE ? AS {Alias} KEY ?", archivePath, key ?? "");
        try
        {
            CopyCounts counts = null!;
            src.RunInTransaction(() =>
            {
                long Copy(string table, string where)
                {
                    var ddl = src.ExecuteScalar<string>(
                        "SELECT sql FROM main.sqlite_master WHERE type = 'table' AND name = ?", table);
                    src.Execute(CreateTable.Replace(ddl, $"CREATE TABLE {Alias}."));
                    return src.Execute($"INSERT INTO {Alias}.\"{table}\" SELECT * FROM main.\"{table}\" WHERE {where}",
                        startTicks, endExclusiveTicks);
                }

                counts = new CopyCounts
                {
                    Transactions = Copy("Transaction", "TransactionDate >= ? AND TransactionDate < ?"),
                    Items = Copy("TransactionItems",
                        "TransactionId IN (SELECT Id FROM main.\"Transaction\" WHERE TransactionDate >= ? AND TransactionDate < ?)"),
                    AuditLogs = Copy("FiscalAuditLogs", "Timestamp >= ? AND Timestamp < ?"),
                    AuditTrail = Copy("TransactionAuditTrail", "TransactionDateTime >= ? AND TransactionDateTime < ?"),
                    AccessLogs = Copy("SystemAccessLogs", "LoginTime >= ? AND LoginTime < ?"),
                    ErrorLogs = Copy("SystemErrorLogs", "Timestamp >= ? AND Timestamp < ?"),
                    LedgerRows = Copy("FiscalTransmissionLog", "TimestampUtc >= ? AND TimestampUtc < ?"),
                };
            });
            return counts;
        }
        finally
        {
            src.Execute($"DETACH DATABASE {Alias}");
        }
    }
}
