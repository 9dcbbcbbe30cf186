namespace CalneRel.Core.Fiscal.Document;

/// <summary>The printable emblem size: the source aspect ratio fitted into a bounded absolute box
/// (at most 20 × 10 mm, scaled by a small headroom fraction). A result below the minimum size omits the emblem.
/// Pure arithmetic keeps both renderers on one verdict.</summary>
public static class ReceiptEmblemLayout
{
    /// <summary>
    /// Together these bounds admit only wide logos. Width needs a height/width ratio of at most
    /// about 0.65, and height needs at least about 0.41. A square logo yields 9.8 × 9.8 mm and is
    /// omitted.
    /// </summary>
    public const float MinWidthMm = 15.0f;
    public const float MinHeightMm = 8.0f;
    public const float MaxWidthMm = 20.0f;
    public const float MaxHeightMm = 10.0f;
    public const float HeadroomFraction = 0.98f;

    public static EmblemPlacement? Place(int sourceWidthPx, int sourceHeightPx)
    {
        // Degenerate data omits the logo rather than divide by zero.
        if (sourceWidthPx <= 0 || sourceHeightPx <= 0) return null;

        // For a 200 × 100 px source, aspect is 0.5. Width is min(20, 10 / 0.5) * 0.98 = 19.6 mm,
        // and height is 19.6 * 0.5 = 9.8 mm.
        float aspect = sourceHeightPx / (float)sourceWidthPx;
        float width = MathF.Min(MaxWidthMm, MaxHeightMm / aspect) * HeadroomFraction;
        float height = width * aspect;

        if (width < MinWidthMm || height < MinHeightMm) return null;
        if (width > MaxWidthMm || height > MaxHeightMm) return null;
        return new EmblemPlacement(width, height);
    }

    /// <summary>
    /// Zero means the emblem is omitted, and callers draw nothing.
    /// </summary>
    public static float WidthPixels(int sourceWidthPx, int sourceHeightPx, float dpi)
    {
        EmblemPlacement? placement = Place(sourceWidthPx, sourceHeightPx);
        return placement is null ? 0 : ReceiptTypography.PixelsForMillimetres(placement.WidthMm, dpi);
    }

    public static float WidthPoints(int sourceWidthPx, int sourceHeightPx)
    {
        EmblemPlacement? placement = Place(sourceWidthPx, sourceHeightPx);
        return placement is null ? 0 : ReceiptTypography.PointsForMillimetres(placement.WidthMm);
    }

    /// <summary>
    /// Only the width is guarded here. A zero width returns 0 instead of dividing by zero.
    /// </summary>
    public static float HeightFor(float width, int sourceWidthPx, int sourceHeightPx) =>
        sourceWidthPx <= 0 ? 0 : width * (sourceHeightPx / (float)sourceWidthPx);
}

/// <summary>The exact paper-domain size applied directly to both receipt renderers.</summary>
public sealed record EmblemPlacement(float WidthMm, float HeightMm);
