namespace CalneRel.Services.Printing;

/// <summary>
/// A rendered coupon sheet together with its receipt geometry.
/// </summary>
public sealed record CouponArtifact(RasterSheet Sheet, ReceiptSheetGeometry Geometry)
{
    /// <summary>
    /// Exposes the sheet's PNG bytes directly, so callers get whatever Sheet.Png holds.
    /// </summary>
    public byte[] Png => Sheet.Png;
}
