namespace CalneRel.Core.Connector;

/// <summary>
/// ERP-to-POS catalog policy. The command may REQUEST a weaker mutation; the EFFECTIVE policy is
/// min(requested, local admin cap), so a signed payload can never force a stronger local mutation than
/// the operator's local cap allows. Tokens are compared case-insensitively through CanonicalEncoding.Upper.
/// </summary>
public static class ConnectorCatalogPolicy
{
    public const string None = "NONE";
    public const string CreateIfMissing = "CREATE_IF_MISSING";
    public const string SyncIfErpManaged = "SYNC_IF_ERP_MANAGED";

    public const string DefaultAdminCap = CreateIfMissing;

    /// <summary>
    /// Any unknown or blank token ranks as NONE.
    /// </summary>
    public static ConnectorCatalogPolicyRank Rank(string? policy) =>
        CanonicalEncoding.Upper(policy) switch
        {
            CreateIfMissing => ConnectorCatalogPolicyRank.CreateIfMissing,
            SyncIfErpManaged => ConnectorCatalogPolicyRank.SyncIfErpManaged,
            _ => ConnectorCatalogPolicyRank.None,
        };

    /// <summary>Blank admin cap = DEFAULT_ADMIN_CAP, so a missing row can never disable the behavior.</summary>
    public static ConnectorCatalogPolicyRank AdminCapRank(string? adminCap)
    {
        var token = CanonicalEncoding.Upper(adminCap);
        // An empty or whitespace cap falls back to CREATE_IF_MISSING, but an unknown non-empty
        // token ranks as NONE.
        return token.Length == 0 ? Rank(DefaultAdminCap) : Rank(token);
    }

    /// <summary>Returns (token the policy applies, whether the command request was capped down).</summary>
    public static (string Applied, bool Downgraded) Effective(string? requested, string? adminCap)
    {
        var req = Rank(requested);
        var cap = AdminCapRank(adminCap);
        // The ranks compare by their numeric enum order, and the lower of the request and the cap
        // wins.
        var effective = (int)req <= (int)cap ? req : cap;
        // Downgraded is set only when the request outranked the cap; a weaker request is applied
        // as it is.
        return (Token(effective), (int)req > (int)cap);
    }

    public static string Token(ConnectorCatalogPolicyRank rank) =>
        rank switch
        {
            ConnectorCatalogPolicyRank.CreateIfMissing => CreateIfMissing,
            ConnectorCatalogPolicyRank.SyncIfErpManaged => SyncIfErpManaged,
            _ => None,
        };

    /// <summary>
    /// POS-safe changed-product predicate: Name byte-identical (NFC + Ordinal through
    /// CanonicalEncoding.Text), NetPrice compared as a DECIMAL value (never a double round-trip),
    /// TaxFraction exact, TaxCode and Unit/Category case-insensitive.
    /// </summary>
    public static bool Differs(
        string? existingName, decimal existingNetPrice, decimal existingTaxFraction, string? existingTaxCode,
        string? existingUnit, string? existingCategory,
        string? incomingName, decimal incomingNetPrice, decimal incomingTaxFraction, string? incomingTaxCode,
        string? incomingUnit, string? incomingCategory) =>
        !string.Equals(CanonicalEncoding.Text(existingName), CanonicalEncoding.Text(incomingName), StringComparison.Ordinal)
        || existingNetPrice != incomingNetPrice
        || existingTaxFraction != incomingTaxFraction
        || !string.Equals(CanonicalEncoding.Upper(existingTaxCode), CanonicalEncoding.Upper(incomingTaxCode), StringComparison.Ordinal)
        || !string.Equals(CanonicalEncoding.Upper(existingUnit), CanonicalEncoding.Upper(incomingUnit), StringComparison.Ordinal)
        || !string.Equals(CanonicalEncoding.Upper(existingCategory), CanonicalEncoding.Upper(incomingCategory), StringComparison.Ordinal);
}
