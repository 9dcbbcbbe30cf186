using System;
using System.Collections.Generic;
using System.Text;

namespace CalneRel.Services
{
    /// <summary>
    /// Builds the LIKE-filtering SQL query for searching the fiscal audit logs.
    /// Pure (no DB, no Preferences), so the term escaping & query
    /// shape can be unit-tested.
    /// </summary>
    public static class AuditSearchQuery
    {
        /// <param name="startDate">Inclusive lower bound (UTC).</param>
        /// <param name="endDate">Inclusive upper bound (UTC).</param>
        /// <param name="searchTerm">Optional free-text term matched against Details, Username, TransactionNumber, ErrorCode, ModificationType, AffectedTable and RecordId.</param>
        /// <param name="logType">Optional LogType filter (e.g. "TRANSACTION").</param>
        /// <param name="limit">Hard cap on rows returned (clamped 1-1000).</param>
        public static SqlSpec Build(DateTime startDate, DateTime endDate, string? searchTerm, string? logType, int limit = 1000)
        {
            // Both bounds are inclusive, and Timestamp is compared as raw DateTime ticks, so rows
            // must store ticks of the same kind (UTC) as the arguments.
            var sql = new StringBuilder(
                "SELECT * FROM FiscalAuditLogs WHERE Timestamp >= ? AND Timestamp <= ?");
            // Argument order must follow placeholder order: range, then optional LogType, then
            // seven search terms, then the limit.
            var args = new List<object?> { startDate.Ticks, endDate.Ticks };

            if (!string.IsNullOrWhiteSpace(logType))
            {
                sql.Append(" AND LogType = ?");
                args.Add(logType.Trim());
            }

            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // Contains-match on the trimmed term, e.g. "50%_off" becomes "%50\%\_off%".
                var term = "%" + EscapeLike(searchTerm.Trim()) + "%";
                sql.Append(" AND (");
                sql.Append("COALESCE(Details,'') COLLATE NOCASE LIKE ? ESCAPE '\\' OR ");
                sql.Append("COALESCE(Username,'') COLLATE NOCASE LIKE ? ESCAPE '\\' OR ");
                sql.Append("COALESCE(TransactionNumber,'') COLLATE NOCASE LIKE ? ESCAPE '\\' OR ");
                sql.Append("COALESCE(ErrorCode,'') COLLATE NOCASE LIKE ? ESCAPE '\\' OR ");
                sql.Append("COALESCE(ModificationType,'') COLLATE NOCASE LIKE ? ESCAPE '\\' OR ");
                sql.Append("COALESCE(AffectedTable,'') COLLATE NOCASE LIKE ? ESCAPE '\\' OR ");
                sql.Append("COALESCE(RecordId,'') COLLATE NOCASE LIKE ? ESCAPE '\\')");
                // One argument per LIKE placeholder above, so adding or removing a column means
                // changing this count too.
                for (var i = 0; i < 7; i++) args.Add(term);
            }

            // Id breaks ties between equal timestamps, keeping the order stable across calls.
            sql.Append(" ORDER BY Timestamp DESC, Id DESC LIMIT ?");
            // Out-of-range values are pulled in, e.g. 0 becomes 1 and 5000 becomes 1000.
            args.Add(Math.Clamp(limit, 1, 1000));

            return new SqlSpec(sql.ToString(), args.ToArray());
        }

        /// <summary>
        /// The backslash must be doubled first, otherwise the escapes added for % and _ would
        /// themselves be doubled.
        /// </summary>
        private static string EscapeLike(string term)
        {
            // Escape %, _ and the backslash so user input is treated literally.
            return term
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("%", "\\%", StringComparison.Ordinal)
                .Replace("_", "\\_", StringComparison.Ordinal);
        }

        public sealed record SqlSpec(string Sql, object[] Args);
    }
}
