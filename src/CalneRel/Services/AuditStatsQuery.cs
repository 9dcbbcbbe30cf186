using System.Collections.Generic;
using System.Linq;

namespace CalneRel.Services
{
    /// <summary>
    /// Provides SQL and helpers to compute audit statistics in the database layer
    /// instead of loading large numbers of rows into memory.
    /// 
    /// Ticks are converted to Unix epoch using the formula:
    /// (ticks - 621355968000000000) / 10000000
    /// </summary>
    public static class AuditStatsQuery
    {
        /// <summary>
        /// Tick count at the Unix epoch; subtracting it and dividing by TicksPerSecond yields Unix
        /// seconds.
        /// </summary>
        private const long UnixEpochTicks = 621_355_968_000_000_000L;
        private const long TicksPerSecond = 10_000_000L;

        public sealed class TypeAggRow
        {
            public string LogType { get; set; } = "";
            public int Cnt { get; set; }
            public decimal AmountSum { get; set; }
            public int FailedCnt { get; set; }
        }

        public sealed class CodeCountRow
        {
            public string Code { get; set; } = "";
            public int Cnt { get; set; }
        }

        public sealed class DayCountRow
        {
            public string Day { get; set; } = "";
            public int Cnt { get; set; }
        }

        /// <summary>
        /// SQL that aggregates counts, amounts and failures grouped by LogType for a date range.
        /// Parameters: (startTicks, endTicks)
        /// </summary>
        public static (string Sql, object[] Args) TypeAggregates(long startTicks, long endTicks)
        {
            var sql = @"SELECT LogType AS LogType,
                          COUNT(*) AS Cnt,
                          COALESCE(SUM(Amount), 0) AS AmountSum,
                          SUM(CASE WHEN Success = 0 THEN 1 ELSE 0 END) AS FailedCnt
                   FROM FiscalAuditLogs
                   WHERE Timestamp >= ? AND Timestamp <= ?
                   GROUP BY LogType";

            return (sql, new object[] { startTicks, endTicks });
        }

        /// <summary>
        /// SQL that counts errors grouped by error code (substituted as UNKNOWN when null).
        /// Parameters: (startTicks, endTicks)
        /// </summary>
        public static (string Sql, object[] Args) ErrorsByType(long startTicks, long endTicks)
        {
            // COALESCE must match in SELECT and GROUP BY so all null codes fold into one UNKNOWN
            // bucket, which also merges with a stored code of "UNKNOWN".
            var sql = @"SELECT COALESCE(ErrorCode, 'UNKNOWN') AS Code, COUNT(*) AS Cnt
                   FROM FiscalAuditLogs
                   WHERE LogType = 'ERROR' AND Timestamp >= ? AND Timestamp <= ?
                   GROUP BY COALESCE(ErrorCode, 'UNKNOWN')";

            return (sql, new object[] { startTicks, endTicks });
        }

        /// <summary>
        /// SQL that counts transactions per UTC day.
        /// Parameters: (startTicks, endTicks)
        /// </summary>
        public static (string Sql, object[] Args) TransactionsByDay(long startTicks, long endTicks)
        {
            // Integer division drops sub-second ticks, e.g. UnixEpochTicks + 864_000_000_000 is
            // 86400 seconds, the day after the epoch. The constants are inlined; only the range is
            // passed as arguments.
            var sql = $@"SELECT date((Timestamp - {UnixEpochTicks}) / {TicksPerSecond}, 'unixepoch') AS Day, COUNT(*) AS Cnt
                   FROM FiscalAuditLogs
                   WHERE LogType = 'TRANSACTION' AND Timestamp >= ? AND Timestamp <= ?
                   GROUP BY Day";

            return (sql, new object[] { startTicks, endTicks });
        }

        /// <summary>
        /// Merge raw aggregate rows into a final AuditStatsResult instance.
        /// This is a thin, testable step so the service can stay focused on DB access.
        /// </summary>
        public static AuditStatsResult Build(IEnumerable<TypeAggRow> typeRows,
                                             IEnumerable<CodeCountRow> errorRows,
                                             IEnumerable<DayCountRow> dayRows)
        {
            // Null inputs are treated as empty, and duplicate LogType rows keep the first instead
            // of making ToDictionary throw.
            var byType = (typeRows ?? Enumerable.Empty<TypeAggRow>()).GroupBy(r => r.LogType)
                 .ToDictionary(g => g.Key, g => g.First());

            // Types absent from the range default to zero. The error and day dictionaries throw on
            // duplicate keys, which the GROUP BY in their queries rules out.
            var stats = new AuditStatsResult
            {
                TotalTransactions = Get("TRANSACTION")?.Cnt ?? 0,
                TotalErrors = Get("ERROR")?.Cnt ?? 0,
                TotalLogins = Get("LOGIN")?.Cnt ?? 0,
                FailedLogins = Get("LOGIN")?.FailedCnt ?? 0,
                SystemModifications = Get("SYSTEM_MODIFICATION")?.Cnt ?? 0,
                TotalRevenue = Get("TRANSACTION")?.AmountSum ?? decimal.Zero,

                ErrorsByType = (errorRows ?? Enumerable.Empty<CodeCountRow>()).ToDictionary(r => r.Code, r => r.Cnt),

                TransactionsByDay = (dayRows ?? Enumerable.Empty<DayCountRow>()).ToDictionary(r => r.Day, r => r.Cnt)
            };

            return stats;

            TypeAggRow? Get(string type) => byType.TryGetValue(type, out var v) ? v : null;
        }

        public sealed class AuditStatsResult
        {
            public int TotalTransactions { get; set; }
            public int TotalErrors { get; set; }
            public int TotalLogins { get; set; }
            public int FailedLogins { get; set; }
            public int SystemModifications { get; set; }
            public decimal TotalRevenue { get; set; }
            public Dictionary<string, int> ErrorsByType { get; set; } = new();
            public Dictionary<string, int> TransactionsByDay { get; set; } = new();
        }
    }
}
