using System;
using System.Collections.Generic;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// One original line's return progress: the paid quantity, the quantity
/// already returned across every adjustment note against the same original,
/// and that line's paid gross in exact cents.
/// </summary>
public readonly record struct ReturnedLineState(
    decimal Quantity,
    decimal ReturnedQuantity,
    long PaidLineGrossCents);

/// <summary>
/// The remaining refundable value of an original receipt, computed once
/// here so every caller agrees: original gross, minus the proportional
/// gross value of every already-returned unit on the original's adjustment
/// chain.
/// </summary>
public static class ReturnRemainingPolicy
{
    /// <param name="originalTotalGrossCents">The original receipt's
    /// gross total, in exact cents.</param>
    /// <param name="lines">One <see cref="ReturnedLineState"/> per
    /// original line. A line that was never returned anywhere on the
    /// chain belongs here with <see cref="ReturnedLineState.ReturnedQuantity"/>
    /// = 0, contributing nothing.</param>
    public static long RemainingCents(
        long originalTotalGrossCents,
        IReadOnlyList<ReturnedLineState> lines)
    {
        if (lines == null || lines.Count == 0)
            return originalTotalGrossCents;

        long returnedCents = 0;
        foreach (ReturnedLineState line in lines)
        {
            // Lines with nothing paid or nothing returned add no refund; this also keeps a zero
            // quantity out of the proportional division.
            if (line.Quantity <= 0 || line.ReturnedQuantity <= 0)
                continue;
            decimal paidGross = line.PaidLineGrossCents / 100m;
            // Returns beyond the paid quantity are capped so a line never refunds more than its
            // paid gross.
            decimal coveringReturned = Math.Min(
                line.ReturnedQuantity, line.Quantity);
            // Computed from units alone, not by subtracting earlier refunds, so the result does
            // not depend on how the returns were split across notes.
            decimal gross = FiscalMath.ProportionalRefundGross(
                paidGross, line.Quantity, 0, coveringReturned);
            // Each line is rounded to cents before summing, half away from zero, e.g. 3.335
            // becomes 334 cents.
            returnedCents += ToCents(gross);
        }
        // The result is not floored, so it can go negative if the lines' gross exceeds the stated
        // original total.
        return originalTotalGrossCents - returnedCents;
    }

    static long ToCents(decimal value)
        => decimal.ToInt64(Math.Round(value * 100m, 0, MidpointRounding.AwayFromZero));
}
