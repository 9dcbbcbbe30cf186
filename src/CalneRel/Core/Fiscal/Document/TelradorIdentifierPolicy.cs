using System;
using System.Linq;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The [Numri i Njësisë]-[NUJ]-[Pastil] component shape of the
/// <c>NR. IDENTIFIKUES I TELRADOR</c> identifier, as a structured value rather
/// than a raw field string.
/// </summary>
public sealed record TelradorIdentifierParts(string UnitNumber, string Nui, string Pastil)
{
    /// <summary>
    /// The canonical [Numri i Njësisë]-[NUJ]-[Pastil] form, printed and
    /// QR-encoded verbatim.
    /// </summary>
    public string Value => $"{UnitNumber}-{Nui}-{Pastil}";
}

/// <summary>
/// Validates the TELRADOR identifier before it prints or encodes as
/// NR. IDENTIFIKUES I TELRADOR. An empty identifier must never reach a printed
/// or QR-encoded legal document. A stored identifier must also carry the
/// business's own NUI as its middle component; a bare UUID or any other
/// token is rejected rather than silently trusted.
/// </summary>
public static class TelradorIdentifierPolicy
{
    /// <summary>
    /// An example identifier in the [Numri i Njësisë]-[NUJ]-[Pastil] form.
    /// </summary>
    public const string DocumentationExample = "5130484-812345678-11";

    /// <summary>
    /// char.IsAsciiLetterOrDigit rejects letters with diacritics and any inner space, so a
    /// component must be plain ASCII letters and digits.
    /// </summary>
    static bool IsComponent(string value)
        => !string.IsNullOrWhiteSpace(value)
           && value.Trim().All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Splits a value into its three components only when it is exactly three
    /// dash-separated parts, each a non-empty all-alphanumeric token
    /// (trimmed); a missing part, an extra part, or a bare UUID all return
    /// <c>null</c>.
    /// </summary>
    public static TelradorIdentifierParts Parse(string value)
    {
        // Splitting on every dash means a UUID's five groups give five parts and fail the
        // three-part check.
        string[] parts = (value ?? "").Trim().Split('-');
        if (parts.Length != 3 || !parts.All(IsComponent))
            return null;
        // Each part is trimmed again because spaces around the dashes survive the outer trim.
        return new TelradorIdentifierParts(parts[0].Trim(), parts[1].Trim(), parts[2].Trim());
    }

    /// <summary>Whether a value is exactly three non-empty dash-separated components.</summary>
    public static bool HasRequiredShape(string value) => Parse(value) is not null;

    /// <summary>
    /// Assembles the canonical identifier, validating each component;
    /// returns <c>null</c> when any component is empty or not alphanumeric.
    /// </summary>
    public static string Compose(string unitNumber, string nui, string pastil)
    {
        // Components are checked individually because a dash inside one would shift the parts when
        // the composed value is parsed again.
        if (!IsComponent(unitNumber) || !IsComponent(nui) || !IsComponent(pastil))
            return null;
        return new TelradorIdentifierParts(unitNumber.Trim(), nui.Trim(), pastil.Trim()).Value;
    }

    /// <summary>
    /// The problem an identifier would print or encode, or <c>null</c> when
    /// it is printable. When <paramref name="expectedNui"/> is given, an
    /// identifier whose middle component names a different NUI is rejected.
    /// </summary>
    public static SnapshotProblem Validate(string value, string expectedNui = null)
    {
        // A null value is treated the same as an empty one and reported as missing configuration,
        // not as a bad shape.
        string trimmed = (value ?? "").Trim();
        if (trimmed.Length == 0)
            return new SnapshotProblem(
                "TelradorIdentifier",
                "No `NR. IDENTIFIKUES I TELRADOR` is available. It is composed from the unit number, the business NUI and the device's fiscalisation number (Pastil); one of those is not configured.");
        TelradorIdentifierParts parts = Parse(trimmed);
        if (parts is null)
            return new SnapshotProblem(
                "TelradorIdentifier",
                $"The TELRADOR identifier ('{trimmed}') is not in the required "
                + "[Numri i Njësisë]-[NUJ]-[Pastil] form of three non-empty components.");
        // The NUI check is skipped when no expected NUI is given, so shape alone decides
        // printability then.
        if (!string.IsNullOrWhiteSpace(expectedNui)
            && !string.Equals(parts.Nui, expectedNui.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new SnapshotProblem(
                "TelradorIdentifier",
                $"The TELRADOR identifier ('{trimmed}') carries NUJ '{parts.Nui}', but this business's NUI "
                + $"is '{expectedNui.Trim()}'. The identifier would name a different taxpayer.");
        }
        return null;
    }

    /// <summary>Whether a raw value would print and encode as a legal TELRADOR field unchanged.</summary>
    public static bool IsPrintable(string value, string expectedNui = null)
        => Validate(value, expectedNui) is null;
}
