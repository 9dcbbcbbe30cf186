using System;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// How one receipt item row arranges its name block against its
/// right-aligned columns. <c>SingleLine</c> shares one band: the name runs
/// from the left margin up to the qty/amount column. The stacked modes give
/// the name the full content width, above a band holding the qty/amount
/// cells; <c>StackedOperatorBelow</c> is used when the qty/price entry and
/// the widest amount do not fit side by side on that band.
/// </summary>
public enum ItemRowMode
{
    SingleLine,
    Stacked,
    StackedOperatorBelow,
}

/// <summary>
/// The row's column geometry as absolute x positions, decided before any
/// text is drawn so no cell depends on the advance of text drawn before it.
/// </summary>
public sealed record ItemRowPlan(
    ItemRowMode Mode,
    float NameLeft,
    float NameWidth,
    float QtyPriceRight,
    float NumericAmountRight,
    float TaxCodeRight)
{
    /// <summary>
    /// Both stacked modes give the name the full content width, so callers test this rather than
    /// each mode.
    /// </summary>
    public bool Stacked => Mode != ItemRowMode.SingleLine;

    /// <summary>Width of the right-aligned tax-code cell.</summary>
    public float TaxCodeCell => TaxCodeRight - NumericAmountRight;
}

/// <summary>Column placement for one receipt item row.</summary>
public static class ReceiptTableFit
{
    /// <summary>
    /// Decides how an item row is arranged. <paramref name="content"/> is
    /// the paper width minus both margins. <paramref name="widestAmount"/>
    /// is the numeric strip's width and <paramref name="taxCodeCell"/> the
    /// tax-code cell's. A single line wins when the qty/amount cells, their
    /// gutters and the minimum name width all fit the content width;
    /// otherwise the name takes the full width and the cells move to a row
    /// beneath it.
    /// </summary>
    public static ItemRowPlan Plan(
        float margin,
        float content,
        float widestAmount,
        float taxCodeCell,
        float widestQtyPrice,
        float gutter,
        float minimumNameWidth)
    {
        // The right edge of the content area; every column below is measured back from it, so the
        // plan is in absolute x and never depends on drawn text.
        float right = margin + content;
        float taxCodeRight = right - taxCodeCell;
        float numericRight = right - widestAmount - gutter;
        // Name width left after the amount strip, the qty/price cell and two gutters, e.g. margin
        // 2, content 70, amount 14, qty 16, gutter 1 gives 72-15-17-2 = 38.
        float nameWidth = numericRight - widestQtyPrice - gutter - margin;

        // Equality still counts as a fit, so a name exactly at the minimum keeps the single line.
        if (nameWidth >= minimumNameWidth)
            return new ItemRowPlan(
                ItemRowMode.SingleLine, margin, nameWidth, numericRight, taxCodeRight, right);

        // In stacked mode the qty/price entry is right-aligned at the numeric column, but never
        // placed so far left that it would cross the left margin.
        float entryRight = MathF.Max(numericRight, margin + widestQtyPrice);
        // The qty/price entry and the widest amount share the band only when a gutter still
        // separates them; otherwise the operator mode is chosen.
        bool taxCodeOnBaseline = entryRight + gutter <= right - widestAmount;
        return new ItemRowPlan(
            taxCodeOnBaseline ? ItemRowMode.Stacked : ItemRowMode.StackedOperatorBelow,
            margin,
            content,
            entryRight,
            taxCodeRight,
            right);
    }
}
