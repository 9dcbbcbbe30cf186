/*
 * Builds parameterized SQLite queries for a date-ranged transaction list: a keyset-paged page
 * query and a matching count query. BuildListWhere produces the shared WHERE text and appends its
 * values to the caller's argument list in the same order as its ? placeholders. Status filtering
 * is handed to TransactionPresentationPolicy.AppendFilter. When full-text search is enabled and
 * ProductPageQuery.BuildFtsQuery returns an expression, the search goes through a
 * TransactionSearch MATCH join instead of LIKE.
 */
using System.Text;

namespace CalneRel.Services;

public static class TransactionListQuery
{
    /// <summary>
    /// Values are appended to args in the same order as the placeholders are written. A caller that
    /// adds arguments first must place their placeholders before this text. Dates are compared as
    /// Ticks.
    /// </summary>
    public static string BuildListWhere(
        DateTime start, DateTime endExclusive, bool includeUpperBound,
        IReadOnlyList<string>? rawStatuses, string? paymentMethod, string? search,
        List<object> args, string colPrefix = "")
    {
        var sql = new StringBuilder($"{colPrefix}TransactionDate >= ?");
        args.Add(start.Ticks);
        if (includeUpperBound)
        {
            sql.Append($" AND {colPrefix}TransactionDate < ?");
            args.Add(endExclusive.Ticks);
        }

        TransactionPresentationPolicy.AppendFilter(sql, rawStatuses, args, colPrefix);
        if (!string.IsNullOrWhiteSpace(paymentMethod))
        {
            var method = paymentMethod!.Trim();
            // Matches either the PaymentMethod column or a fragment of the payments JSON; for
            // "Cash" the pattern is %"Method":"Cash"%.
            sql.Append($" AND ({colPrefix}PaymentMethod = ? OR {colPrefix}PaymentsJson LIKE ?)");
            args.Add(method);
            args.Add("%\"Method\":\"" + method + "\"%");
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            sql.Append($" AND ({colPrefix}TransactionNumber LIKE ? ESCAPE '\\' OR {colPrefix}CustomerName LIKE ? ESCAPE '\\')");
            // The backslash is escaped first so the escapes added afterwards are not doubled; for
            // example, 50%_a becomes %50\%\_a%.
            var kw = "%" + search.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            args.Add(kw);
            args.Add(kw);
        }

        return sql.ToString();
    }

    public static (string Query, object[] Args) BuildPageQuery(
        DateTime start, DateTime endExclusive,
        IReadOnlyList<string>? rawStatuses, string? paymentMethod, string? search,
        long? lastDateTicks, long? lastId, int pageSize, bool ftsAvailable = false)
    {
        var args = new List<object>();
        // A cursor counts only when both values are present; if only one is present, the first
        // page is returned.
        bool hasCursor = lastDateTicks.HasValue && lastId.HasValue;

        // matchExpr is null when full-text search is off or BuildFtsQuery returns null, and then
        // the LIKE search is used.
        string? matchExpr = ftsAvailable ? ProductPageQuery.BuildFtsQuery(search) : null;
        string tableClause;
        string where;
        if (matchExpr != null)
        {
            tableClause = "TransactionSearch JOIN \"Transaction\" t ON t.Id = TransactionSearch.rowid";
            // The MATCH argument is added before the WHERE arguments because its placeholder comes
            // first. The search is passed as null here so it is not also applied through LIKE.
            args.Add(matchExpr);
            where = "TransactionSearch MATCH ? AND "
                    + BuildListWhere(start, endExclusive, !hasCursor, rawStatuses, paymentMethod, null, args, "t.");
        }
        else
        {
            tableClause = "\"Transaction\" t";
            where = BuildListWhere(start, endExclusive, !hasCursor, rawStatuses, paymentMethod, search, args, "t.");
        }

        // The row-value comparison continues below the last row seen, in descending order, with Id
        // breaking ties on equal dates. The upper bound is dropped because that row already lay
        // inside the range.
        if (hasCursor)
        {
            where += " AND (t.TransactionDate, t.Id) < (?, ?)";
            args.Add(lastDateTicks!.Value);
            args.Add(lastId!.Value);
        }

        // This ordering must match the cursor comparison, and the LIMIT value is the final
        // argument.
        var query = $"SELECT t.* FROM {tableClause} WHERE {where}\r\n                        ORDER BY t.TransactionDate DESC, t.Id DESC LIMIT ?";
        args.Add(pageSize);

        return (query, args.ToArray());
    }

    public static (string Query, object[] Args) BuildCountQuery(
        DateTime start, DateTime endExclusive,
        IReadOnlyList<string>? rawStatuses, string? paymentMethod, string? search,
        bool ftsAvailable = false)
    {
        // A count has no cursor, so it always applies both date bounds.
        var args = new List<object>();
        string? matchExpr = ftsAvailable ? ProductPageQuery.BuildFtsQuery(search) : null;

        string tableClause;
        string where;
        if (matchExpr != null)
        {
            tableClause = "TransactionSearch JOIN \"Transaction\" t ON t.Id = TransactionSearch.rowid";
            args.Add(matchExpr);
            where = "TransactionSearch MATCH ? AND "
                    + BuildListWhere(start, endExclusive, includeUpperBound: true, rawStatuses, paymentMethod, null, args, "t.");
        }
        else
        {
            tableClause = "\"Transaction\" t";
            where = BuildListWhere(start, endExclusive, includeUpperBound: true, rawStatuses, paymentMethod, search, args, "t.");
        }

        return ("SELECT COUNT(*) FROM " + tableClause + " WHERE " + where, args.ToArray());
    }
}
