using System;

namespace CalneRel.Core.Printing;

/// <summary>
/// How a coupon artifact's pixels become physical size.
///
/// DIGITAL ARTIFACTS (SVG / PDF / PNG exports): the size is always the
/// paper's nominal mm, and dpi is only lifted to clear the 300 dpi floor.
///
/// ESC/POS (thermal printing): the printer prints a fixed number of dots per
/// line, so a raster render uses the printer's own head geometry. This module
/// is the single place that knows a printer's own dot count.
/// </summary>
public static class CouponTransportGeometry
{
    /// <summary>The dpi the ESC/POS thermal printers are built at (about 8 dots/mm).</summary>
    public const float ThermalDpi = 203f;

    // The 58 mm head's printed line at 203 dpi: 384 dots.
    private const int DotsAtFiftyEight = 384;

    // The 80 mm head's printed line at 203 dpi: 576 dots.
    private const int DotsAtEighty = 576;

    // Digital artifacts are never rendered below 300 dpi.
    public const float MinimumDigitalDpi = 300f;
    public const float PreferredDigitalDpi = 600f;

    /// <summary>The number of dots the printer prints per line at this nominal paper width.</summary>
    public static int EscPosHeadDots(float nominalWidthMm)
    {
        // Widths outside 58..100 mm are clamped first, so the formula only runs across that range.
        var mm = Math.Clamp(nominalWidthMm, 58f, 100f);
        // Linear through the two documented lengths, 384 dots at 58 mm and
        // 576 at 80 mm, rounded down to a whole number of 8-dot bytes.
        var slope = (DotsAtEighty - DotsAtFiftyEight) / (80f - 58f); // per mm
        // About 8.73 dots per mm; at 80 mm, 384 + 22 * 8.73 = 576, and 100 mm gives 750.5, which
        // floors to 744.
        return (int)(Math.Floor((DotsAtFiftyEight + (mm - 58f) * slope) / 8f) * 8);
    }

    /// <summary>
    /// The paper width a 1:1 raster render declares — the printer's own head
    /// geometry, NOT the nominal width.
    /// </summary>
    public static float EscPosPrintableWidthMm(float nominalWidthMm)
        => (EscPosHeadDots(nominalWidthMm) + 0.5f) / ThermalDpi * 25.4f;

    /// <summary>
    /// What a digital artifact (SVG/PDF/PNG) measures: nominal paper size, dpi
    /// only lifted if it would otherwise drop below the 300 dpi floor.
    /// </summary>
    public static (float nominalMm, float printableMm, float dpi) ForDigitalArtifact(
        float nominalWidthMm, float? dpi = null)
    {
        var mm = Math.Clamp(nominalWidthMm, 58f, 100f);
        // A requested dpi below 300 is raised to 300; no request means 600.
        return (mm, mm, Math.Max(MinimumDigitalDpi, dpi ?? PreferredDigitalDpi));
    }

    /// <summary>What an ESC/POS raster render measures: the printer's own head geometry.</summary>
    public static (float nominalMm, float printableMm, float dpi) ForEscPos(float nominalWidthMm)
    {
        var mm = Math.Clamp(nominalWidthMm, 58f, 100f);
        // The printable slot carries the width derived from head dots, not the nominal width.
        return (mm, EscPosPrintableWidthMm(mm), ThermalDpi);
    }
}
