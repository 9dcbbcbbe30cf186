using CalneRel.Core;

namespace CalneRel.Services.Sales;

/// <summary>
/// Per-item discount math. Pure on purpose so the clamp/validity rules are testable without
/// the MVVM shell or a prompt.
/// </summary>
public static class PosLineDiscount
{
    /// <summary>Percent accepts 0–100 inclusive.</summary>
    public static bool IsValidPercent(decimal percent) => percent >= 0m && percent <= 100m;

    /// <summary>Gross discount for a percent of the line total (grossUnit × qty, cents), clamped to the line.</summary>
    public static decimal FromPercent(decimal grossUnit, decimal quantity, decimal percent)
    {
        // The percent applies to the cent-rounded line gross, not to the raw unit times quantity.
        var lineGross = LineGross(grossUnit, quantity);
        var pct = Math.Clamp(percent, 0m, 100m);
        // Min guards rounding: e.g. 100% of 9.99 rounds to 9.99, never above the line.
        return Math.Min(lineGross, FiscalMath.RoundCents(lineGross * pct / 100m));
    }

    /// <summary>Gross line total, rounded to cents.</summary>
    public static decimal LineGross(decimal grossUnit, decimal quantity)
        => FiscalMath.RoundCents(grossUnit * quantity);

    /// <summary>A line's gross total after its per-item discount.</summary>
    public static decimal PaidGross(decimal grossUnit, decimal quantity, decimal discountGross)
        => LineGross(grossUnit, quantity) - discountGross;

    /// <summary>An explicit per-item gross discount must stay within [0, gross line total].</summary>
    public static bool IsValid(decimal discountGross, decimal grossUnit, decimal quantity)
        => discountGross >= 0 && discountGross <= LineGross(grossUnit, quantity);

    /// <summary>Clamp a per-item gross discount into [0, line gross]; <see cref="FromPercent"/> output passes through.</summary>
    public static decimal Clamp(decimal discountGross, decimal grossUnit, decimal quantity)
        => Math.Clamp(discountGross, 0m, LineGross(grossUnit, quantity));
}
