namespace CalneRel.Core.Fiscal.Document;

/// <summary>Pure geometry for receipt paper, in millimetres converted to pixels at a given DPI.
/// Supported nominal roll widths are 58..100 mm.</summary>
public static class ReceiptGeometry
{
    /// <summary>
    /// Supported rolls run from 58 to 100 mm. Printable width is nominal minus 10 mm, so 80 mm
    /// gives 70 and 58 gives 48. The 40 mm floor only applies below 50 mm nominal.
    /// </summary>
    public const float MinimumNominalWidthMm = 58f;
    public const float MaximumNominalWidthMm = 100f;
    public const float MinimumPrintableWidthMm = 40f;
    public const float SideMarginMm = 1.5f;
    public const float TopMarginMm = 0.8f;
    public const float BottomMarginMm = 0.4f;
    public const float ColumnGutterMm = 2.5f;
    public const float MinimumNameColumnMm = 12f;

    public static bool SupportsNominalWidth(float nominalWidthMm) =>
        nominalWidthMm is >= MinimumNominalWidthMm and <= MaximumNominalWidthMm;

    /// <summary>Configured paper width minus 10 mm, floored at the supported printable minimum.</summary>
    public static float ExpectedPrintableWidthMm(float nominalWidthMm) =>
        MathF.Max(MinimumPrintableWidthMm, nominalWidthMm - 10f);

    /// <summary>
    /// Uses 25.4 mm per inch. For example, 10 mm at 203 dpi is about 79.9 px.
    /// </summary>
    public static float MillimetresToPixels(float millimetres, float dpi) =>
        millimetres / 25.4f * dpi;

    /// <summary>
    /// A zero or negative dpi yields 0 instead of a division by zero or a negative size.
    /// </summary>
    public static float PixelsToMillimetres(float pixels, float dpi) =>
        dpi <= 0f ? 0f : pixels / dpi * 25.4f;

    // Bounds keep metrics within small synthetic/width-probing canvases.
    public static float SideMarginPixels(float widthPx, float dpi) =>
        MathF.Min(MathF.Max(2f, MillimetresToPixels(SideMarginMm, dpi)), widthPx * 0.06f);

    /// <summary>
    /// The 1 px floors keep a margin at very low dpi. At 203 dpi the top margin is about 6.4 px and
    /// the bottom about 3.2 px.
    /// </summary>
    public static float TopMarginPixels(float dpi) => MathF.Max(1f, MillimetresToPixels(TopMarginMm, dpi));
    public static float BottomMarginPixels(float dpi) => MathF.Max(1f, MillimetresToPixels(BottomMarginMm, dpi));
    /// <summary>
    /// The result never drops below 1 px, even on a canvas narrower than both margins.
    /// </summary>
    public static float ContentWidthPixels(float widthPx, float dpi) => MathF.Max(1f, widthPx - SideMarginPixels(widthPx, dpi) * 2f);
    public static float ColumnGutterPixels(float dpi) => MathF.Max(2f, MillimetresToPixels(ColumnGutterMm, dpi));
    /// <summary>
    /// At 203 dpi the minimum name column is about 95.9 px.
    /// </summary>
    public static float MinimumNameColumnPixels(float dpi) => MillimetresToPixels(MinimumNameColumnMm, dpi);

    // The square QR edge: 38 mm, capped at the content width.
    public static float QrEdgePixels(float contentPx, float dpi) => MathF.Min(contentPx, MillimetresToPixels(38f, dpi));
}
