namespace CalneRel.Core.Printing;

/// <summary>
/// Shared thermal QR sizing: every derived size aims at a printed square of <see cref="TargetEdgeMm"/>
/// on a <see cref="ThermalDpi"/> head, clamped to the thermal-safe module band.
/// </summary>
public static class ThermalQrLayout
{
    public const double TargetEdgeMm = 38d;
    public const int ThermalDpi = 203;
    public const int QuietModules = 4;
    public const int MinModuleDots = 2;
    public const int MaxModuleDots = 8;

    // One Windows print unit is a hundredth of an inch.
    private const double MmPerWindowsUnit = 0.254;

    /// <summary>
    /// 38 mm at 203 dpi is 38 / 25.4 * 203 ≈ 303.7, which rounds to 304 dots.
    /// </summary>
    public static int TargetEdgeDots() => (int)System.Math.Round(TargetEdgeMm / 25.4d * ThermalDpi);

    /// <summary>Dots per module for an ESC/POS QR, capped to 92% of the paper width when it is known.</summary>
    public static int EscPosModuleSize(int moduleCount, int paperWidthDots)
    {
        // An empty or negative module count would divide by zero, so the smallest module size is
        // returned instead.
        if (moduleCount <= 0) { return MinModuleDots; }
        var edge = TargetEdgeDots();
        if (paperWidthDots > 0)
        {
            // 92% of the paper width leaves a margin; a 384-dot head caps the edge at 353, so the
            // 304-dot target stays.
            edge = System.Math.Min(edge, (int)(paperWidthDots * 0.92));
        }
        // A 25-module code at 304 dots gives 12 per module, clamped down to 8; a 177-module code
        // gives 2 once the 1.7 rounds up.
        return System.Math.Clamp((int)System.Math.Round((double)edge / moduleCount), MinModuleDots, MaxModuleDots);
    }

    /// <summary>
    /// The printed edge is the module count times the clamped module size, so it can differ from
    /// the target edge.
    /// </summary>
    public static int EscPosEdgeDots(int moduleCount, int paperWidthDots) =>
        moduleCount * EscPosModuleSize(moduleCount, paperWidthDots);

    /// <summary>
    /// 38 mm over 0.254 mm per unit is about 149.6, which rounds to 150 hundredths of an inch.
    /// </summary>
    public static int WindowsBitmapTargetPx() => (int)System.Math.Round(TargetEdgeMm / MmPerWindowsUnit);

    public static int PixelsPerModule(int moduleCount, int targetEdgePx)
    {
        if (moduleCount <= 0) { return MinModuleDots; }
        // There is no upper clamp here, only the lower bound of MinModuleDots; a 21-module code at
        // 150 px gives 7.
        return System.Math.Max(MinModuleDots, (int)System.Math.Round((double)targetEdgePx / moduleCount));
    }
}
