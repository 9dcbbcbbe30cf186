using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Connector;

/// <summary>
/// Byte-exact building blocks of the canonical command text: length-prefixed tokens, NFC text,
/// invariant upper-case tokens, normalized decimals and the SHA-256 hex digest.
/// </summary>
internal static class CanonicalEncoding
{
    internal static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

    // <UTF-8 byte count>:<value>,
    internal static void AppendToken(StringBuilder sb, string value) =>
        sb.Append(Utf8NoBom.GetByteCount(value)).Append(':').Append(value).Append(',');

    /// <summary>
    /// The text is trimmed and NFC-normalized so that precomposed and decomposed forms of the same
    /// name hash to the same bytes; null becomes empty.
    /// </summary>
    internal static string Text(string? v) => (v ?? string.Empty).Trim().Normalize(NormalizationForm.FormC);

    /// <summary>
    /// ToUpperInvariant keeps the token stable whatever the machine culture.
    /// </summary>
    internal static string Upper(string? v) => (v ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Invariant decimal text without trailing fraction zeros; negative zero becomes "0" and an
    /// unparsable value is kept verbatim behind a "!" marker.
    /// </summary>
    internal static string NormalizeDecimal(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) { return string.Empty; }
        var trimmed = raw.Trim();
        // Only a sign and a decimal point are allowed, so thousands separators and exponents fall
        // through to the "!" form.
        if (!decimal.TryParse(trimmed, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
        {
            // The "!" prefix keeps an unparsable value distinct from every parsed decimal while
            // still hashing it verbatim.
            return "!" + trimmed;
        }
        var text = value.ToString(CultureInfo.InvariantCulture);
        if (text.IndexOf('.') >= 0)
        {
            // Zeros are trimmed only after a point, so "100" stays "100"; "1.500" becomes "1.5"
            // and "2.0" becomes "2".
            text = text.TrimEnd('0').TrimEnd('.');
        }
        // "-0.00" parses to a negative zero whose trimmed text is "-0", so it is mapped to "0".
        return text is "-0" or "" ? "0" : text;
    }

    /// <summary>
    /// The hex string comes out upper-case, 64 characters long.
    /// </summary>
    internal static string Sha256Hex(string canonical) =>
        Convert.ToHexString(SHA256.HashData(Utf8NoBom.GetBytes(canonical)));
}
