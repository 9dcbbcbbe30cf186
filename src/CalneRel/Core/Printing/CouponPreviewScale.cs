using System;

namespace CalneRel.Core.Printing;

/// <summary>
/// The size at which a produced coupon artifact is shown for reading.
///
/// The image is only drawn at a different size, never resized on disk, so
/// nothing exported, printed or authenticated changes size.
/// </summary>
public static class CouponPreviewScale
{
    /// <summary>A reading width that suits the page, and the size a coupon assumes unmeasured.</summary>
    public const double PreferredWidthDip = 380;

    /// <summary>Never shown smaller than this, however narrow the window.</summary>
    public const double MinimumWidthDip = 240;

    /// <summary>The screen's page margins, which the width that fits a window gives back.</summary>
    public const double HorizontalChromeDip = 48;

    /// <summary>
    /// The viewport's headings, margins and action row, which a height that fits
    /// gives back.
    /// </summary>
    public const double VerticalChromeDip = 190;

    /// <summary>
    /// The width to draw a coupon at and the height that follows it, in device
    /// independent pixels.
    ///
    /// The width is capped by the preferred width, the available viewport width
    /// and the raster's own pixel width, so the raster is never drawn enlarged.
    ///
    /// A viewport height, when given, may shrink the width down to the minimum,
    /// but the result never exceeds the available width or the raster's width.
    /// </summary>
    public static (double widthDip, double heightDip) Fit(
        double viewportWidthDip, int rasterWidthPx, int rasterHeightPx, double viewportHeightDip = 0)
    {
        // A raster with no pixels has no aspect ratio, so nothing is drawn.
        if (rasterWidthPx <= 0 || rasterHeightPx <= 0) return (0, 0);
        // An unknown viewport width (zero or less) assumes the preferred width; a known one never
        // drops below the minimum.
        var available = viewportWidthDip > 0
            ? Math.Max(viewportWidthDip - HorizontalChromeDip, MinimumWidthDip)
            : PreferredWidthDip;
        var width = Math.Min(PreferredWidthDip, available);
        // Never wider than the raster's own pixels, so a 300 px raster in a 1000 dip window draws
        // at 300.
        width = Math.Min(width, rasterWidthPx);
        var aspect = (double)rasterHeightPx / rasterWidthPx;
        if (viewportHeightDip > 0)
        {
            // The height budget is floored at 1 dip so a very short viewport cannot give a zero or
            // negative width.
            var byHeight = Math.Max(viewportHeightDip - VerticalChromeDip, 1) / aspect;
            width = Math.Max(Math.Min(width, byHeight), MinimumWidthDip);
            // The floor can name a width a narrow viewport cannot contain; the
            // available and raster widths still hold against it.
            width = Math.Min(width, Math.Min(available, rasterWidthPx));
        }
        return (width, width * aspect);
    }
}
