/*
 * Sorts transactions into display categories given as string tokens. There are three fixed kind
 * tokens, for incomplete, return and cancel documents, and raw status tokens made of RawPrefix
 * plus the trimmed Status. Classify applies the rules in C# to a single transaction.
 * SqlFacetExpression and AppendFilter state the same kind of rules in SQL, so lists can be grouped
 * and filtered in the database. Both sides test incomplete first, then return, then cancel, then
 * cancelled original, so changing one side means checking the other.
 */
using CalneRel.Models.Database;
using System.Text;

namespace CalneRel.Services;

public static class TransactionPresentationPolicy
{
    /// <summary>
    /// The prefix separates raw status tokens from the kind tokens below.
    /// </summary>
    public const string RawPrefix = "@txn-status:";
    public const string ReturnDocument = "@txn-kind:return";
    public const string CancelDocument = "@txn-kind:cancel";
    public const string Incomplete = "@txn-kind:incomplete";

    public static string Classify(Transaction? transaction)
    {
        // A missing transaction is shown as a raw Pending status.
        if (transaction is null)
            return Raw("Pending");
        // Incomplete is checked first, so an unapplied RETURN correction is classified Incomplete
        // and not Return.
        if (IsIncomplete(transaction))
            return Incomplete;
        if (IsReturnDocument(transaction))
            return ReturnDocument;
        if (IsCancelDocument(transaction))
            return CancelDocument;
        // An original whose cancellation is committed is reported as raw Cancelled, whatever its
        // own Status says.
        if (transaction.HasCommittedCancellation)
            return Raw("Cancelled");

        return Raw(transaction.Status);
    }

    public static string Raw(string status) => RawPrefix + (status ?? string.Empty).Trim();

    public static bool TryGetRaw(string? token, out string status)
    {
        status = string.Empty;
        // The prefix match is ordinal and case-sensitive. A token without the prefix returns false
        // with an empty status.
        if (string.IsNullOrWhiteSpace(token) || !token.StartsWith(RawPrefix, StringComparison.Ordinal))
            return false;
        status = token.Substring(RawPrefix.Length);
        return true;
    }

    private static bool IsIncomplete(Transaction transaction)
    {
        if (string.Equals(transaction.Status, "Draft", StringComparison.OrdinalIgnoreCase))
            return true;

        // A RETURN or CANCEL correction with no applied timestamp counts as incomplete.
        return IsFrozenCorrectionType(transaction.FiscalCouponTypeAtIssue)
               && !transaction.CorrectionEffectsAppliedUtc.HasValue;
    }

    private static bool IsReturnDocument(Transaction transaction)
    {
        // A typed return counts only once its effects are applied; before that, IsIncomplete has
        // already claimed it.
        if (string.Equals(transaction.FiscalCouponTypeAtIssue, "RETURN", StringComparison.OrdinalIgnoreCase))
            return transaction.CorrectionEffectsAppliedUtc.HasValue;
        // Rows with no coupon type but with a ReferenceNo count as returns when Status is Refunded
        // or Notes start with "Return from ".
        if (string.IsNullOrWhiteSpace(transaction.FiscalCouponTypeAtIssue)
            && !string.IsNullOrWhiteSpace(transaction.ReferenceNo))
        {
            return string.Equals(transaction.Status,
                       "Refunded",
                       StringComparison.OrdinalIgnoreCase)
                   || (transaction.Notes ?? string.Empty)
                       .StartsWith("Return from ", StringComparison.Ordinal);
        }

        return false;
    }

    private static bool IsCancelDocument(Transaction transaction)
    {
        if (string.Equals(transaction.FiscalCouponTypeAtIssue, "CANCEL", StringComparison.OrdinalIgnoreCase))
            return transaction.CorrectionEffectsAppliedUtc.HasValue;
        if (string.IsNullOrWhiteSpace(transaction.FiscalCouponTypeAtIssue)
            && !string.IsNullOrWhiteSpace(transaction.ReferenceNo))
        {
            return string.Equals(transaction.Status,
                       "Cancelled",
                       StringComparison.OrdinalIgnoreCase)
                   || (transaction.Notes ?? string.Empty)
                       .StartsWith("Cancellation of ", StringComparison.Ordinal);
        }

        return false;
    }

    private static bool IsFrozenCorrectionType(string? type)
        => string.Equals(type, "RETURN", StringComparison.OrdinalIgnoreCase)
           || string.Equals(type, "CANCEL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The CASE branches follow Classify's order; the ELSE branch repeats Raw with COALESCE and
    /// TRIM.
    /// </summary>
    public static string SqlFacetExpression(string prefix = "") => $@"CASE
                 WHEN {IncompleteSql(prefix)} THEN '{Incomplete}'
                 WHEN {ReturnDocumentSql(prefix)} THEN '{ReturnDocument}'
                 WHEN {CancelDocumentSql(prefix)} THEN '{CancelDocument}'
                 WHEN {OriginalCancelledSql(prefix)} THEN '{RawPrefix}Cancelled'
                 ELSE '{RawPrefix}' || TRIM(COALESCE({prefix}Status,''))
               END";

    /// <summary>
    /// Each criterion becomes one OR branch, and the whole group is joined with AND. A null or
    /// empty list adds nothing.
    /// </summary>
    public static void AppendFilter(StringBuilder sql, IReadOnlyList<string>? criteria, List<object> args, string prefix = "")
    {
        if (criteria == null || criteria.Count == 0)
            return;

        sql.Append(" AND (");
        for (int i = 0; i < criteria.Count; i++)
        {
            if (i > 0) sql.Append(" OR ");
            string token = criteria[i] ?? string.Empty;
            // Kind tokens add only SQL and no arguments.
            if (token == Incomplete)
            {
                sql.Append('(').Append(IncompleteSql(prefix)).Append(')');
                continue;
            }
            if (token == ReturnDocument)
            {
                sql.Append('(').Append(ReturnDocumentSql(prefix)).Append(')');
                continue;
            }
            if (token == CancelDocument)
            {
                sql.Append('(').Append(CancelDocumentSql(prefix)).Append(')');
                continue;
            }
            // A token without the prefix is used as the raw status itself.
            string raw = TryGetRaw(token, out var parsed) ? parsed : token;
            sql.Append('(');
            // Cancelled also matches originals that a cancel document refers to, in line with the
            // CASE branch that labels them Cancelled.
            if (string.Equals(raw, "Cancelled", StringComparison.OrdinalIgnoreCase))
                sql.Append('(').Append(OriginalCancelledSql(prefix)).Append(") OR ");
            // Rows that the CASE places in an earlier category are excluded, so the filter agrees
            // with the facet. For example, a return document with Status Refunded does not match a
            // raw Refunded filter.
            sql.Append("(TRIM(COALESCE(").Append(prefix).Append("Status,'')) = ? AND NOT (")
                .Append(IncompleteSql(prefix)).Append(" OR ").Append(ReturnDocumentSql(prefix))
                .Append(" OR ").Append(CancelDocumentSql(prefix)).Append(" OR ")
                .Append(OriginalCancelledSql(prefix)).Append("))")
                .Append(')');
            // One argument is added for the single placeholder in this raw branch.
            args.Add(raw);
        }
        sql.Append(')');
    }

    /// <summary>
    /// UPPER makes the coupon-type comparison case-insensitive, mirroring the OrdinalIgnoreCase
    /// checks in C#.
    /// </summary>
    private static string IncompleteSql(string p) => $@"({p}Status COLLATE NOCASE = 'Draft'
                OR (UPPER(COALESCE({p}FiscalCouponTypeAtIssue,'')) IN ('RETURN','CANCEL')
                    AND {p}CorrectionEffectsAppliedUtc IS NULL))";

    /// <summary>
    /// 12 is the length of "Return from " including its trailing space. BINARY collation keeps the
    /// check case-sensitive, like the ordinal StartsWith.
    /// </summary>
    private static string ReturnDocumentSql(string p) => $@"((UPPER(COALESCE({p}FiscalCouponTypeAtIssue,'')) = 'RETURN'
                  AND {p}CorrectionEffectsAppliedUtc IS NOT NULL)
                OR (TRIM(COALESCE({p}FiscalCouponTypeAtIssue,'')) = ''
                    AND TRIM(COALESCE({p}ReferenceNo,'')) <> ''
                    AND ({p}Status COLLATE NOCASE = 'Refunded'
                         OR SUBSTR(COALESCE({p}Notes,''), 1, 12) COLLATE BINARY = 'Return from ')))";

    /// <summary>
    /// 16 is the length of "Cancellation of " including its trailing space.
    /// </summary>
    private static string CancelDocumentSql(string p) => $@"((UPPER(COALESCE({p}FiscalCouponTypeAtIssue,'')) = 'CANCEL'
                  AND {p}CorrectionEffectsAppliedUtc IS NOT NULL)
                OR (TRIM(COALESCE({p}FiscalCouponTypeAtIssue,'')) = ''
                    AND TRIM(COALESCE({p}ReferenceNo,'')) <> ''
                    AND ({p}Status COLLATE NOCASE = 'Cancelled'
                         OR SUBSTR(COALESCE({p}Notes,''), 1, 16) COLLATE BINARY = 'Cancellation of ')))";

    public static string CancelDocumentPredicateSql(string prefix = "") => CancelDocumentSql(prefix);

    /// <summary>
    /// An original counts as cancelled when some row whose ReferenceNo equals its TransactionNumber
    /// is a cancel document. The prefix qualifies the outer row's column.
    /// </summary>
    private static string OriginalCancelledSql(string p) => $@"EXISTS (SELECT 1 FROM ""Transaction"" correction
                       WHERE correction.ReferenceNo = {p}TransactionNumber
                         AND {CancelDocumentSql("correction.")})";
}
