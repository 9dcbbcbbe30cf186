namespace CalneRel.Core.Fiscal;

/// <summary>The evidence of the original coupon behind a legacy correction override.</summary>
public enum CorrectionEvidenceKind
{
    None,
    PrintedCouponId,
}
