namespace CalneRel.Core;

/// <summary>
/// Pure header text for operator-configured fiscal identity and environment.
/// </summary>
public static class FiscalIdentityDisplay
{
    /// <summary>True when the operator has configured a non-zero business NUI.</summary>
    public static bool IsConfigured(string? nuiRaw)
    {
        return FiscalConfigIdentity.NormalizeId(nuiRaw) > 0;
    }

    /// <summary>
    /// Compact one-line header: BusinessName · NUI … · POS … and TEST when requested.
    /// Empty when NUI is unset. When BusinessName is blank, omits the dot separator.
    /// </summary>
    public static string Compact(string? businessName, string? nuiRaw, string? posRaw, bool isTest)
    {
        // Returns empty unless the NUI normalises to a positive number; a missing POS shows as 0.
        var nui = FiscalConfigIdentity.NormalizeId(nuiRaw);
        if (nui <= 0)
        {
            return string.Empty;
        }

        var pos = FiscalConfigIdentity.NormalizeId(posRaw);
        var name = (businessName ?? string.Empty).Trim();
        var sb = new System.Text.StringBuilder();
        if (name.Length > 0)
        {
            sb.Append(name).Append(" · ");
        }
        sb.Append("NUI ").Append(nui).Append(" · POS ").Append(pos);
        if (isTest)
        {
            sb.Append(" · TEST");
        }
        return sb.ToString();
    }

    /// <summary>True unless the operator selected the production environment.</summary>
    public static bool IsTestEnvironment(string? environment)
    {
        // A prefix test, so "Production" counts as production here, unlike
        // FiscalEnvironment.IsProduction, which needs exactly "Prod". Null counts as test.
        return !(environment ?? FiscalEnvironment.Test).Trim()
            .StartsWith(FiscalEnvironment.Prod, System.StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Pure formatting for the captured certificate identity snapshot.</summary>
public static class FiscalIdentitySnapshotDisplay
{
    public static bool IsCaptured(string? fingerprint, DateTime? capturedUtc)
    {
        // A fingerprint or a capture time alone is enough to count as captured.
        return !string.IsNullOrWhiteSpace(fingerprint) || capturedUtc.HasValue;
    }

    /// <summary>Whitespace-only returns empty; shorter than 21 chars unchanged; else 8...8.</summary>
    public static string ShortenFingerprint(string? fingerprint)
    {
        var normalized = (fingerprint ?? string.Empty).Trim();
        // Anything over 20 chars keeps the first 8 and last 8 around an ellipsis, giving 17 chars.
        return normalized.Length <= 20
            ? normalized
            : $"{normalized[..8]}…{normalized[^8..]}";
    }
}
