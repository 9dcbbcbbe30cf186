namespace CalneRel.Core.Fiscal.Document;

/// <summary>Which path a coupon is rendered through; see <see cref="SnapshotRequirementPolicy"/>.</summary>
public enum CouponRenderRoute
{
    Canonical,
    HistoricalLegacyReprint,
    RefusedManualReview,
}
