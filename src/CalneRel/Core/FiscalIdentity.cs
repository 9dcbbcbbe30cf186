/*
 * Holds the business NUI, POS id and branch id as normalised longs, reads them from a certificate
 * subject, and compares them with the configured profile. TryParseSubjectDn splits the subject
 * with SplitRdns, strips quoting with Unquote and normalises each value through FromRaw and
 * NormalizeId. FiscalIdentityGuard.Evaluate then lists each field that differs, returning the
 * shared Match instance when nothing does.
 */
namespace CalneRel.Core;

/// <summary>
/// Identity the business expects every issued fiscal receipt to carry.
/// </summary>
public sealed class FiscalConfigIdentity : IEquatable<FiscalConfigIdentity>
{
    public long BusinessNui { get; }
    public long PosId { get; }
    public long BranchId { get; }

    public FiscalConfigIdentity(long businessNui, long posId, long branchId)
    {
        BusinessNui = businessNui;
        PosId = posId;
        BranchId = branchId;
    }

    /// <summary>Digits only; unset or unparsable values normalise to zero.</summary>
    public static long NormalizeId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }
        // All non-digit characters are dropped, so NUI 81-234 becomes 81234; a string with no
        // digits, or with more digits than a long holds, fails TryParse and gives 0.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        return long.TryParse(digits, out var value) ? value : 0;
    }

    public static FiscalConfigIdentity FromRaw(string? business, string? pos, string? branch)
    {
        return new FiscalConfigIdentity(NormalizeId(business), NormalizeId(pos), NormalizeId(branch));
    }

    /// <summary>
    /// Parses the fiscalisation certificate subject: first O -> business NUI, first OU -> POS, first L -> branch.
    /// </summary>
    public static bool TryParseSubjectDn(string? subject, out FiscalConfigIdentity identity)
    {
        // identity is set to all zeros first, so a false return still leaves it non-null.
        identity = new FiscalConfigIdentity(0, 0, 0);
        if (string.IsNullOrWhiteSpace(subject))
        {
            return false;
        }

        string? businessNui = null;
        string? posId = null;
        string? branchId = null;
        foreach (var rdn in SplitRdns(subject!))
        {
            var separator = rdn.IndexOf('=');
            // Parts without an equals sign, or starting with one, carry no attribute name and are
            // skipped.
            if (separator <= 0)
            {
                continue;
            }
            var name = rdn[..separator].Trim();
            var value = Unquote(rdn[(separator + 1)..].Trim());
            if (name.Equals("OU", StringComparison.OrdinalIgnoreCase))
            {
                // ??= keeps the first occurrence of each attribute, so a later OU in the same
                // subject does not replace the POS id.
                posId ??= value;
            }
            else if (name.Equals("O", StringComparison.OrdinalIgnoreCase))
            {
                businessNui ??= value;
            }
            else if (name.Equals("L", StringComparison.OrdinalIgnoreCase))
            {
                branchId ??= value;
            }
        }

        // Only O is required; a missing OU or L becomes 0 through NormalizeId.
        if (businessNui is null)
        {
            return false;
        }
        identity = FromRaw(businessNui, posId, branchId);
        return true;
    }

    private static string Unquote(string value)
    {
        // Surrounding double quotes are removed, then escaped commas and quotes are unescaped;
        // other backslash escapes stay as written.
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            value = value[1..^1];
        }
        return value.Replace("\\,", ",").Replace("\\\"", "\"");
    }

    private static IEnumerable<string> SplitRdns(string dn)
    {
        var parts = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var index = 0; index < dn.Length; index++)
        {
            var ch = dn[index];
            // A backslash is copied together with the next character, so an escaped comma or quote
            // never splits the part or toggles quoting; Unquote removes the backslash later.
            if (ch == '\\' && index + 1 < dn.Length)
            {
                current.Append(ch).Append(dn[++index]);
                continue;
            }
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                current.Append(ch);
                continue;
            }
            // Commas split only outside double quotes, so O="Shop, Ltd" stays one part.
            if (ch == ',' && !inQuotes)
            {
                parts.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(ch);
        }
        // A trailing comma leaves no empty final part.
        if (current.Length > 0)
        {
            parts.Add(current.ToString());
        }
        return parts;
    }

    /// <summary>
    /// Equality and the hash both use exactly the three ids, so equal identities hash alike and
    /// work as dictionary keys.
    /// </summary>
    public bool Equals(FiscalConfigIdentity? other)
    {
        return other is not null
               && BusinessNui == other.BusinessNui
               && PosId == other.PosId
               && BranchId == other.BranchId;
    }

    public override bool Equals(object? obj) => Equals(obj as FiscalConfigIdentity);

    public override int GetHashCode() => HashCode.Combine(BusinessNui, PosId, BranchId);

    public override string ToString() => $"NUI={BusinessNui}, POS={PosId}, Branch={BranchId}";
}

/// <summary>Result of comparing the certificate identity with the configured profile.</summary>
public sealed class FiscalIdentityCheck
{
    public bool IsMatch { get; }
    public IReadOnlyList<string> Mismatches { get; }

    public FiscalIdentityCheck(bool isMatch, IReadOnlyList<string> mismatches)
    {
        IsMatch = isMatch;
        Mismatches = mismatches;
    }

    /// <summary>
    /// Mismatch texts are joined with semicolons, and a match gives an empty summary.
    /// </summary>
    public string Summary => IsMatch ? string.Empty : string.Join("; ", Mismatches);

    /// <summary>
    /// This one shared instance, with an empty array, is what Evaluate returns for every match.
    /// </summary>
    public static readonly FiscalIdentityCheck Match = new(true, Array.Empty<string>());
}

/// <summary>
/// Compares the certificate identity with the configured settings profile.
/// </summary>
public static class FiscalIdentityGuard
{
    public static FiscalIdentityCheck Evaluate(FiscalConfigIdentity? certificate, FiscalConfigIdentity configured)
    {
        var mismatches = new List<string>();
        // A null certificate gives a single mismatch and skips the field checks.
        if (certificate is null)
        {
            mismatches.Add("the certificate identity could not be read");
            return new FiscalIdentityCheck(false, mismatches);
        }
        // An unset configured NUI is reported whatever the certificate holds, while POS and branch
        // are compared directly, so 0 on both sides counts as a match.
        if (configured.BusinessNui == 0)
        {
            mismatches.Add("business NUI is not configured");
        }
        else if (certificate.BusinessNui != configured.BusinessNui)
        {
            mismatches.Add($"NUI: certificate {certificate.BusinessNui} vs configured {configured.BusinessNui}");
        }
        if (certificate.PosId != configured.PosId)
        {
            mismatches.Add($"POS id: certificate {certificate.PosId} vs configured {configured.PosId}");
        }
        if (certificate.BranchId != configured.BranchId)
        {
            mismatches.Add($"branch id: certificate {certificate.BranchId} vs configured {configured.BranchId}");
        }
        return mismatches.Count == 0 ? FiscalIdentityCheck.Match : new FiscalIdentityCheck(false, mismatches);
    }
}
