using System.Text;
using System.Text.RegularExpressions;

namespace CalneRel.Core.Support;

/// <summary>
/// Privacy-bounding for uploaded telemetry. It strips any path-shaped segment and bounds the
/// length; it is never a rendered-HTML sink.
/// </summary>
public static class SupportTelemetry
{
    private static readonly Regex PathRx = new(
        @"(\\\\[^\s'""]+)|([A-Za-z]:\\[^\s'""]*)|(/(?:[A-Za-z0-9._ -]+/)+[A-Za-z0-9._-]+)",
        RegexOptions.Compiled);
    private static readonly Regex SegmentRx = new(
        @"[A-Za-z0-9._-]+(?:[\\/][A-Za-z0-9._-]+)+",
        RegexOptions.Compiled);
    private static readonly Regex TokenRx = new(
        @"[A-Za-z0-9+/_=-]{24,}",
        RegexOptions.Compiled);

    /// <summary>Collapses whitespace and truncates to maxChars; null for blank input. No redaction.</summary>
    public static string? Bounded(string? raw, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A maxChars below 1 is raised to 1, so non-blank input always keeps at least one
        // character.
        if (maxChars < 1) maxChars = 1;
        var sb = new StringBuilder(raw.Length);
        bool previousWasSpace = false;
        foreach (var ch in raw)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!previousWasSpace) sb.Append(' ');
                previousWasSpace = true;
                continue;
            }
            sb.Append(ch);
            previousWasSpace = false;
        }
        var collapsed = sb.ToString().Trim();
        if (collapsed.Length == 0) return null;
        return collapsed.Length <= maxChars ? collapsed : collapsed[..maxChars];
    }

    /// <summary>
    /// Bounded plus path/token redaction. Path-shaped segments (e.g. C:\Users\someone\coupon.pdf)
    /// become &lt;path&gt;; any remaining long token becomes &lt;token&gt;.
    /// </summary>
    public static string? Redact(string? raw, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Redaction runs before Bounded so that truncation can never leave part of a path or token
        // behind.
        var noPaths = PathRx.Replace(raw, "<path>");
        var noSegments = SegmentRx.Replace(noPaths, "<path>");
        var noTokens = TokenRx.Replace(noSegments, "<token>");
        return Bounded(noTokens, maxChars);
    }
}
