namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// How big the Business logo is drawn on the thermal coupon, decided from the image itself rather
/// than from a fixed fraction of the paper.
///
/// A logo is uploaded at whatever size its artist chose, so a fixed height is wrong at both ends.
/// Working from the source proportions lets one rule serve both — the box it may occupy is bounded,
/// and the image keeps its shape inside that box rather than being stretched to fill it.
/// </summary>
public static class BusinessLogoLayout
{
    /// <summary>
    /// The widest the logo may be, as a share of the content width.
    /// </summary>
    public const float MaxWidthFraction = 0.6f;

    /// <summary>
    /// The tallest the logo may be, in millimetres rather than a fraction, because the coupon has no
    /// fixed height.
    /// </summary>
    public const float MaxHeightMm = 18f;

    /// <summary>
    /// The drawn size (in device pixels) for a source image of the given proportions.
    /// An image wider (relative to its height) than the box is width-limited; one taller is
    /// height-limited. Returns <c>(0, 0)</c> for an unreadable source so the caller can skip drawing
    /// rather than dividing by zero.
    /// </summary>
    public static (float Width, float Height) Fit(int sourceWidthPx, int sourceHeightPx, float contentPx, float dpi)
    {
        // A zero or negative dimension returns an empty size. This guards the divisions by the
        // source dimensions below.
        if (sourceWidthPx <= 0 || sourceHeightPx <= 0 || contentPx <= 0) return (0, 0);

        var maxWidth = contentPx * MaxWidthFraction;
        var maxHeight = ReceiptGeometry.MillimetresToPixels(MaxHeightMm, dpi);
        // The smaller ratio wins so both limits hold at once. For example, with contentPx 480 the
        // width limit is 288. A 1000×200 source gives ratios 0.288 and maxHeight/200, and the
        // lower ratio is used.
        var scale = System.MathF.Min(maxWidth / sourceWidthPx, maxHeight / sourceHeightPx);

        // Never scale *up*. Small logos stay the size they were drawn; only oversized ones are brought down.
        scale = System.MathF.Min(scale, 1f);
        // Both sides are multiplied by the same scale, so the aspect ratio is kept.
        return (sourceWidthPx * scale, sourceHeightPx * scale);
    }

    /// <summary>
    /// The box a logo of unknown shape could at most occupy — the upper bound
    /// <see cref="Fit"/> can never exceed.
    /// </summary>
    public static (float Width, float Height) Box(float contentPx, float dpi)
        => (contentPx * MaxWidthFraction, ReceiptGeometry.MillimetresToPixels(MaxHeightMm, dpi));
}
