using System;

namespace CalneRel.Services
{
    /// <summary>
    /// Builds the paged SQL query for the LOGIN and LOGOUT rows of the fiscal audit logs.
    /// </summary>
    public static class AccessLogQuery
    {
        /// <param name="startDate">Inclusive lower bound.</param>
        /// <param name="endDate">Inclusive upper bound.</param>
        /// <param name="pageNumber">1-based page number.</param>
        /// <param name="pageSize">Rows per page.</param>
        public static AuditSearchQuery.SqlSpec Build(DateTime startDate, DateTime endDate, int pageNumber, int pageSize)
        {
            const string sql =
                "SELECT * FROM FiscalAuditLogs WHERE LogType IN (?, ?) AND Timestamp >= ? AND Timestamp <= ?" +
                " ORDER BY Timestamp DESC, Id DESC LIMIT ? OFFSET ?";
            return new AuditSearchQuery.SqlSpec(sql, new object[]
            {
                "LOGIN", "LOGOUT", startDate.Ticks, endDate.Ticks, pageSize, (pageNumber - 1) * pageSize
            });
        }
    }
}
