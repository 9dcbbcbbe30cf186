using System.Text;
using System.Text.Json.Serialization;

namespace CalneRel.Core.Support;

/// <summary>
/// What the OPERATOR reports — "what I was doing / what I expected / what happened". This is
/// operator-supplied TEXT, not observed evidence, so it is a separate artifact from
/// <see cref="SupportDiagnosticResult"/> rather than a check in it.
///
/// Cleaning happens ONCE, where this object is BUILT (SupportOperatorContext.From), so every
/// consumer downstream sees the same normalized, length-bounded text.
/// </summary>
public sealed class SupportOperatorContext
{
    /// <summary>Per-field ceiling (chars). A complaint is a few sentences; an unbounded field would let
    /// one diagnostic bundle be made arbitrarily large.</summary>
    public const int FieldMax = 500;
    /// <summary>
    /// Categories get a much tighter bound than free-text fields; the same Clean routine enforces
    /// both.
    /// </summary>
    public const int CategoryMax = 32;

    [JsonPropertyName("category")] public string? Category { get; init; }
    [JsonPropertyName("whatIWasDoing")] public string? WhatIWasDoing { get; init; }
    [JsonPropertyName("whatIExpected")] public string? WhatIExpected { get; init; }
    [JsonPropertyName("whatHappened")] public string? WhatHappened { get; init; }
    /// <summary>Capture time, not export time.</summary>
    [JsonPropertyName("capturedAtUtc")] public string CapturedAtUtc { get; init; } = "";

    /// <summary>True when the operator actually entered something in at least one field.</summary>
    [JsonPropertyName("provided")] public bool Provided { get; init; }

    public static SupportOperatorContext From(string? category, string? doing, string? expected, string? happened,
                                              string capturedAtUtc)
    {
        // Every field passes through Clean here, so no unbounded or control-laden text reaches the
        // object.
        var c = Clean(category, CategoryMax);
        var d = Clean(doing, FieldMax);
        var x = Clean(expected, FieldMax);
        var h = Clean(happened, FieldMax);
        return new SupportOperatorContext
        {
            Category = c,
            WhatIWasDoing = d,
            WhatIExpected = x,
            WhatHappened = h,
            CapturedAtUtc = capturedAtUtc,
            Provided = c is not null || d is not null || x is not null || h is not null
        };
    }

    /// <summary>
    /// Normalizes line endings, drops control characters other than newlines, bounds the length and
    /// trims. Blank input (or input that is blank after cleaning) yields null.
    /// </summary>
    private static string? Clean(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Done before filtering so each CRLF pair becomes one newline instead of leaving a stray
        // carriage return.
        var stripped = value.Replace("\r\n", "\n");
        // The capacity is capped at max because the loop never appends more than that.
        var sb = new StringBuilder(Math.Min(stripped.Length, max));
        foreach (var ch in stripped)
        {
            // Stops at max characters; for 600 typed characters only the first 500 survive, then
            // get trimmed.
            if (sb.Length >= max) break;
            // Newline is kept even though it is a control character; tabs and other controls are
            // dropped.
            if (ch is '\n' || !char.IsControl(ch)) sb.Append(ch);
        }
        // Trimming after truncation can leave fewer than max characters.
        var cleaned = sb.ToString().Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }
}
