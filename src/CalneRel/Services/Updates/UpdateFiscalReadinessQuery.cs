namespace CalneRel.Services.Updates;

/// <summary>
/// Counting is small, but it needs one definition shared by the preparation
/// flow and its tests. Keep it outside MAUI UI: data access remains independent
/// of a modal view.
/// </summary>
public static class UpdateFiscalReadinessQuery
{
    /// <summary>
    /// The exact fiscal-coupon population the preparation protects. A cancel or return correction
    /// counts once its effect has been applied; one whose effect was never applied is left
    /// out, as in every other count of issued corrections.
    /// </summary>
    public const string IssuedCouponWhere
        = "FiscalNumber IS NOT NULL AND TRIM(FiscalNumber) <> '' "
          + "AND NOT (COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') "
          + "AND CorrectionEffectsAppliedUtc IS NULL)";

    /// <summary>
    /// Each condition repeats IssuedCouponWhere inline; if that filter changes, all three copies
    /// here must change with it or the counts will disagree with it.
    /// </summary>
    public static string Sql => @"SELECT
                COALESCE(SUM(CASE WHEN SubmissionState = 'NotSent'
              AND IsSynced = 0
              AND FiscalNumber IS NOT NULL AND TRIM(FiscalNumber) <> ''
              AND NOT (COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectionEffectsAppliedUtc IS NULL)
                                  THEN 1 ELSE 0 END), 0) AS CouponsNotSent,
                COALESCE(SUM(CASE WHEN SubmissionState = 'SentUnconfirmed'
                                       AND IsSynced = 0
                                       AND FiscalNumber IS NOT NULL AND TRIM(FiscalNumber) <> '' AND NOT (COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectionEffectsAppliedUtc IS NULL)
                                  THEN 1 ELSE 0 END), 0) AS CouponsUnconfirmed,
                MAX(CASE WHEN FiscalNumber IS NOT NULL AND TRIM(FiscalNumber) <> '' AND NOT (COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectionEffectsAppliedUtc IS NULL)
                         THEN TransactionDate ELSE NULL END) AS LastIssuedCouponTicks
              FROM ""Transaction""";
}
