using CalneRel.Core.Fiscal.Conformance;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// One printable element of a receipt, or of the KRA <em>Invoice View</em>.
///
/// The engine and renderer draw these blocks in order; neither one formats
/// block content. Content is resolved to a block, in the order the pipeline
/// emits, before the engine sees it.
///
/// A block carries already-resolved text or image bytes, never a live
/// reference to a database record.
/// </summary>
public abstract record ReceiptBlock
{
    /// <summary>The business logo or a brand mark, as PNG bytes.</summary>
    public sealed record BusinessLogo(byte[] Png) : ReceiptBlock;

    /// <summary>The fiscal emblem, as PNG bytes.</summary>
    public sealed record FiscalEmblem(byte[] Png) : ReceiptBlock;

    /// <summary>Centered on its own, before the title.</summary>
    public sealed record Stamp(string Text) : ReceiptBlock;

    /// <summary>Centered, the document's own title ("Original / Duplicate
    /// Cash Memo").</summary>
    public sealed record Title(string Text) : ReceiptBlock;

    /// <summary>The reference number and date of the original document,
    /// each with its label.</summary>
    public sealed record OriginalReference(
        string NumberLabel, string NumberText,
        string DateLabel, string DateText) : ReceiptBlock;

    /// <summary>Centered text. <paramref name="Section"/> marks a section
    /// heading.</summary>
    public sealed record Centered(string Text, bool Emphasis = false, bool Section = false) : ReceiptBlock;

    /// <summary>The reason line printed under the Original/Duplicate title
    /// block: a label followed by its text.</summary>
    public sealed record CorrectionReasonLine(string Label, string Text) : ReceiptBlock;

    /// <summary>Left-aligned free text (mid-document notices, re-issue
    /// notice, return-of-goods recording).</summary>
    public sealed record LeftAligned(string Text, bool Emphasis = false) : ReceiptBlock;

    /// <summary>Left-aligned label/value pair.</summary>
    public sealed record LabelledLeft(string Label, string Value, bool LabelEmphasis = false) : ReceiptBlock;

    /// <summary>An empty vertical gap between two pieces of a section.</summary>
    /// <param name="Millimetres">The height of the gap.</param>
    public sealed record Spacer(float Millimetres) : ReceiptBlock;

    /// <summary>The fiscal number, drawn on its own.</summary>
    public sealed record DailyFiscalNumber(string Text) : ReceiptBlock;

    /// <summary>A label/value pair in the footer.</summary>
    public sealed record FooterIdentifier(string Label, string Value) : ReceiptBlock;

    /// <summary>A label-and-value row rendered centered as one line.</summary>
    public sealed record LabelledCentered(string Label, string Value, bool Emphasis = false) : ReceiptBlock;

    /// <summary>A full-width rule; see <see cref="ReceiptRuleStyle"/> and
    /// <see cref="ReceiptRuleRole"/>.</summary>
    public sealed record Rule(ReceiptRuleStyle Style, ReceiptRuleRole Role) : ReceiptBlock;

    /// <summary>Right-aligned: the SIM stamps and the traceability footer.</summary>
    public sealed record RightAligned(string Text) : ReceiptBlock;

    /// <summary>The operator text.</summary>
    public sealed record Operator(string Text) : ReceiptBlock;

    /// <summary>The item table header: Item / Qty and Price / Amount.</summary>
    public sealed record ColumnHeader(string Item, string QtyPrice, string Amount) : ReceiptBlock;

    /// <summary>One line item; <paramref name="TaxCode"/> is the tax code
    /// followed by a space, or empty (a bank deposit carries none).</summary>
    public sealed record ItemRow(string Name, string QtyPrice, string Amount, string TaxCode) : ReceiptBlock;

    /// <summary>One line of the discount section; <paramref name="Indented"/>
    /// marks an indented line.</summary>
    public sealed record DiscountRow(string Label, string Amount, bool Indented) : ReceiptBlock;

    /// <summary>A two-word row: a label and its value, with the kind of
    /// amount, the row weight and whether the value aligns to the amount
    /// column.</summary>
    public sealed record TwoColumn(string Label, string Value,
        ReceiptAmountKind Amount = ReceiptAmountKind.NotAnAmount,
        ReceiptRowWeight Weight = ReceiptRowWeight.Normal,
        bool AlignToAmountColumn = false) : ReceiptBlock;

    /// <summary>The QR code image for the given payload.</summary>
    public sealed record Qr(string Payload) : ReceiptBlock;

    /// <summary>A mid-page note.</summary>
    public sealed record FreeText(string Text) : ReceiptBlock;
}
