/*
 * Holds an SQL WHERE fragment for queued transactions: not sent, unsynced, with a non-blank fiscal
 * number. CANCEL or RETURN rows match only once CorrectionEffectsAppliedUtc is set.
 */
namespace CalneRel.Services;

public static class TransactionQueuePredicates
{
    public const string UnsyncedNotSentWhere =
        "SubmissionState = 'NotSent'\r\n              AND IsSynced = 0\r\n              AND FiscalNumber IS NOT NULL AND TRIM(FiscalNumber) <> ''\r\n              AND NOT (COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectionEffectsAppliedUtc IS NULL)";
}
