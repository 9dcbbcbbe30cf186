namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The receipt type scale, shared by the PDF and the thermal renderers so
/// the two printouts match point for point: ~8.5 pt for the compact header
/// and body, ~7.5 pt for the operator and quantity lines, a distinctly
/// larger grand total and title.
/// </summary>
public static class ReceiptTypography
{
    public const float TitlePt = 16f;
    public const float GrandTotalPt = 14f;
    public const float GrandTotalLabelPt = 14f;
    public const float GrandTotalCompactPt = 10.5f;
    /// <summary>
    /// Ratio applied to a label drawn smaller than its value, e.g. 14 pt gives 10.5 pt.
    /// </summary>
    public const float ReducedLabelRatio = 0.75f;
    /// <summary>
    /// Floor for the grand total when it is shrunk to fit; it equals the body size so the total
    /// never prints smaller than the body.
    /// </summary>
    public const float MinimumGrandTotalPt = 8.5f;
    public const float HeaderPt = 8.5f;
    public const float BodyPt = 8.5f;
    public const float OperatorPt = 7.5f;
    public const float QtyPricePt = 7.5f;
    public const float TaxCodeGapMm = 0.9f;
    public const float SectionHeaderPt = 10.5f;
    public const float StampPt = 11f;
    public const float FooterIdentifierPt = 7f;
    public const float OriginalReferencePt = 8.5f;
    public const float MinimumTitlePt = 9.5f;
    /// <summary>
    /// Smallest size any scaled text is allowed to reach.
    /// </summary>
    public const float MinimumLegiblePt = 7f;
    public const float TitleSpaceBelowMm = 3.2f;
    /// <summary>
    /// Fraction of a line, not millimetres, unlike the neighbouring spacing values.
    /// </summary>
    public const float StampTitleGapFraction = 0.35f;
    public const float TitleSpaceAboveMm = 0.8f;
    public const float GrandTotalLineHeightMultiplier = 1.14f;
    public const float GrandTotalSpaceBelowMm = 1.4f;
    public const float GrandTotalSpaceAboveMm = 0.3f;
    public const float DailyFiscalNumberSpaceAboveMm = 1.2f;
    public const float DailyFiscalNumberLineHeightMultiplier = 1.05f;

    /// <summary>Points to device pixels at the given print DPI.</summary>
    public static float PixelsFor(float points, float dpi) => points / 72f * dpi;

    /// <summary>Points to layout millimetres for stacked line spacing.</summary>
    public static float MillimetresFor(float points) => points / 72f * 25.4f;
    /// <summary>
    /// 72 points per inch and 25.4 mm per inch; e.g. 25.4 mm at 203 dpi is 203 px.
    /// </summary>
    public static float PixelsForMillimetres(float millimetres, float dpi) => millimetres / 25.4f * dpi;
    public static float PointsForMillimetres(float millimetres) => millimetres / 25.4f * 72f;
}
