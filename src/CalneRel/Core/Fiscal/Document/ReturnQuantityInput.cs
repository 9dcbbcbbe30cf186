using System;
using System.Globalization;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The one canonical conversion from return or corrective-note quantity
/// text to the decimal entered onto an adjustment line. Accepts a comma or
/// point decimal separator and treats anything unparsable as zero, so a
/// quantity a cashier types does not abort tendering with a
/// <see cref="FormatException"/>.
/// </summary>
public static class ReturnQuantityInput
{
    /// <summary>
    /// No sign flag: a negative quantity such as "-1" fails to parse rather than reaching the
    /// clamp.
    /// </summary>
    const NumberStyles Styles =
        NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint;

    /// <summary>
    /// Parses and clamps in one step against the returnable ceiling.
    /// </summary>
    public static decimal Parse(string text, decimal returnable)
    {
        // Unparsable text becomes zero instead of an error, so a cashier's typo returns nothing
        // rather than aborting.
        if (!TryParseRaw(text, out decimal quantity))
            return 0;
        return Clamp(quantity, returnable);
    }

    /// <summary>
    /// Parses the text to its decimal quantity without applying any ceiling,
    /// so a caller can still reject a parseable quantity that exceeds what
    /// remains returnable instead of silently clamping it. Returns false
    /// when the text does not parse at all.
    /// </summary>
    public static bool TryParseRaw(string text, out decimal quantity)
    {
        // Replacing commas also turns a thousands separator into a second point, so "1,234.5"
        // fails to parse and counts as zero.
        string normalized = (text ?? string.Empty)
            .Trim()
            .Replace(',', '.');
        // Invariant culture makes the point the only separator, whatever the device locale.
        return decimal.TryParse(
            normalized, Styles, CultureInfo.InvariantCulture, out quantity);
    }

    /// <summary>
    /// Clamps a raw quantity to the returnable ceiling and to non-negative.
    /// </summary>
    public static decimal Clamp(decimal quantity, decimal returnable)
    {
        // A zero or negative ceiling means nothing is left to return, so any entry becomes zero.
        if (returnable <= 0 || quantity <= 0)
            return 0;
        return quantity > returnable ? returnable : quantity;
    }

    /// <summary>Raw, unpadded, invariant quantity text for writing back into the input box, so existing input is never overwritten with a padded or locale-specific value.</summary>
    public static string Format(decimal quantity)
        => quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
