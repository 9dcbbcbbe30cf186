/*
 * Checks a configured VAT number: an absent value is allowed, while a present one must trim to 8
 * to 12 ASCII digits. Validate turns a malformed value into a SnapshotProblem, and rendering
 * depends only on presence, not on shape.
 */
namespace CalneRel.Core.Fiscal.Document;

public static class VatNumberPolicy
{
    public const int MinimumDigits = 8;

    public const int MaximumDigits = 12;

    public static bool IsDeclared(string? value) => !string.IsNullOrWhiteSpace(value);

    public static bool HasRequiredShape(string? value)
    {
        var text = (value ?? "").Trim();
        // Only the ends are trimmed, so " 12345678 " passes while "1234-5678" or inner spaces
        // fail.
        return text.Length is >= MinimumDigits and <= MaximumDigits && text.All(char.IsAsciiDigit);
    }

    public static SnapshotProblem? Validate(string? value)
    {
        if (!IsDeclared(value))
        {
            return null;
        }

        var text = value!.Trim();
        if (HasRequiredShape(text))
        {
            return null;
        }

        return new SnapshotProblem(
            nameof(FiscalReceiptSnapshot.VatNumber),
            $"The configured VAT number ('{text}') is not a valid Kosovo VAT number: it must be {MinimumDigits}–{MaximumDigits} digits. " +
            "Correct it in Settings, or clear it if this business is not VAT-registered.");
    }

    public static bool IsUsable(string? value) => Validate(value) is null;

    /// <summary>
    /// A malformed but non-blank value still renders here; IsUsable is the check that requires a
    /// valid shape.
    /// </summary>
    public static bool ShouldRender(string? value) => IsDeclared(value);
}
