using System;
using System.Linq;
using System.Text;

namespace CalneRel.Core.Identity;

/// <summary>
/// Email canonicalisation — and only that.
///
/// <para>This is deliberately NOT a general usernaming policy; the local username is not
/// normalised here.</para>
/// </summary>
public static class EmailNormalization
{
    /// <summary>Trim + ordinal lowercase. Empty input returns empty.</summary>
    public static string Normalize(string? email)
    {
        // Whitespace-only input collapses to empty before lowercasing.
        var trimmed = (email ?? string.Empty).Trim();
        return trimmed.Length == 0 ? string.Empty : trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// A DELIBERATELY modest shape check a human can read — NOT RFC 5322. It only stops the
    /// client spending a round trip on text nothing could ever send to.
    /// </summary>
    public static bool LooksLikeEmail(string? email)
    {
        var e = Normalize(email);

        if (e.Length is < 5 or > 254)            return false; // RFC 5321 path length
        var at = e.IndexOf('@');
        // IndexOf and LastIndexOf agreeing means a single @; at == 0 rejects an empty local part.
        if (at <= 0 || at != e.LastIndexOf('@')) return false;   // exactly one @, non-empty local
        // Needs at least three characters after the @, e.g. "x.y".
        if (at >= e.Length - 3)                  return false;   // room for "a.b"
        if (!e[(at + 1)..].Contains('.'))           return false;   // a dotless domain cannot receive mail
        if (e.Any(ch => char.IsWhiteSpace(ch) || ch is '<' or '>' or '"' or ','))
            return false;                                          // no display-name, no injection

        return true;
    }

    /// <summary>
    /// A redacted form for display.
    ///
    /// <para>The local part is masked, NOT the domain, so a wrong account stays
    /// recognisable at a glance. Anything that does not look like an email yields empty.</para>
    /// </summary>
    public static string RedactForDisplay(string? email)
    {
        // Normalizing first means the mask is built over lowercase text.
        var e = Normalize(email);
        if (!LooksLikeEmail(e))
            return string.Empty;

        // LooksLikeEmail has guaranteed exactly one @ with a non-empty local part, so local[0]
        // exists.
        var at = e.IndexOf('@');
        var local = e[..at];
        var domain = e[(at + 1)..];

        // Short local parts still get one visible character.
        return local.Length <= 2
            ? $"{local[0]}***@{domain}"
            : $"{local[0]}***{local[^1]}@{domain}";
    }

    /// <summary>
    /// Unicode NFC normalisation of the value; null reads as empty.
    /// </summary>
    public static string ToAsciiSafe(string? value) =>
        (value ?? string.Empty).Normalize(NormalizationForm.FormC);
}
