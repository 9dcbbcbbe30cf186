using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;

namespace CalneRel.Services.Printing;

/// <summary>
/// Paints an inspection sheet (<c>InspectionPrintService</c>) as a one-bit
/// thermal raster that always carries the non-fiscal banner.
/// </summary>
public static class InspectionSheet
{
    public static RasterSheet Paint(IReadOnlyList<ReceiptBlock> blocks, int widthPx, float dpi, IReadOnlyList<string> bannerLines)
    {
        if (blocks == null) throw new ArgumentNullException(nameof(blocks));
        // A null or empty banner is rejected outright, so every painted sheet carries the
        // non-fiscal marking.
        if (bannerLines == null || bannerLines.Count == 0)
            throw new ArgumentException("An inspection sheet must carry its non-fiscal banner; without it the page is indistinguishable from a real coupon.", nameof(bannerLines));

        // The banner is passed into the renderer itself, so it is drawn as part of the raster and
        // not added afterwards.
        return ReceiptRasterRenderer.Render(blocks, widthPx, dpi, bannerLines, RasterQuality.ThermalOneBit);
    }
}
