using System.Text;

namespace CalneRel.Core;

/// <summary>
/// Pure text normalisation for item names.
/// </summary>
public static class FiscalText
{
    public const int MaxItemNameLength = 100;

    public const string FallbackItemName = "Artikull";

    /// <summary>
    /// Trims the catalog/receipt name to at most 100 characters.
    /// Missing names use a non-empty fallback.
    /// </summary>
    public static string SanitizeItemName(string raw)
    {
        // Null, empty and whitespace-only names all get the fallback.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return FallbackItemName;
        }

        // Composed form first, so a letter plus combining mark counts as one char toward the 100
        // limit.
        var normalized = raw.Normalize(NormalizationForm.FormC);
        var builder = new StringBuilder(normalized.Length);
        var previousWasSpace = false;
        foreach (var current in normalized)
        {
            var cat = char.GetUnicodeCategory(current);
            // Format characters such as U+200B are dropped, so a name made only of them
            // falls through to the non-empty fallback below.
            if (cat == System.Globalization.UnicodeCategory.Format)
            {
                continue;
            }
            var isWhitespace = char.IsControl(current)
                || char.IsWhiteSpace(current)
                || cat is System.Globalization.UnicodeCategory.LineSeparator
                   or System.Globalization.UnicodeCategory.ParagraphSeparator;
            if (isWhitespace)
            {
                // Runs of control, whitespace and separator chars collapse to one space, and
                // leading ones are dropped.
                if (!previousWasSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                }
                previousWasSpace = true;
            }
            else
            {
                builder.Append(current);
                previousWasSpace = false;
            }
        }

        var value = builder.ToString().TrimEnd();
        if (value.Length == 0)
        {
            return FallbackItemName;
        }
        if (value.Length > MaxItemNameLength)
        {
            // Cutting at 100 chars can leave a trailing space from a collapsed run, so it is
            // trimmed again.
            value = value[..MaxItemNameLength].TrimEnd();
        }
        // Never returns an empty string.
        return value.Length == 0 ? FallbackItemName : value;
    }
}
