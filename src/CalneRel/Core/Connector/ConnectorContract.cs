/*
 * Holds the contract's schema version and its closed code sets as read-only string sets. Every set
 * compares ordinally, so membership checks are case-sensitive: "sale" does not match "SALE".
 */
namespace CalneRel.Core.Connector;

/// <summary>Schema version and the closed code sets this connector accepts (<c>connector-v1.md</c>).</summary>
public static class ConnectorContract
{
    public const string SchemaVersion = "1.0";

    /// <summary>
    /// The sets apply no trimming, so a padded code such as " A" is not a member.
    /// </summary>
    public static readonly IReadOnlySet<string> VatCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "A", "C", "D", "E"
    };

    public static readonly IReadOnlySet<string> Operations = new HashSet<string>(StringComparer.Ordinal)
    {
        "SALE", "RETURN", "CANCEL"
    };

    /// <summary>
    /// The set holds a single currency, so any other code fails the membership check.
    /// </summary>
    public static readonly IReadOnlySet<string> Currencies = new HashSet<string>(StringComparer.Ordinal) { "EUR" };

    public static readonly IReadOnlySet<string> CatalogPolicies = new HashSet<string>(StringComparer.Ordinal)
    {
        "NONE", "CREATE_IF_MISSING", "SYNC_IF_ERP_MANAGED"
    };

    public static readonly IReadOnlySet<string> PaymentMethods = new HashSet<string>(StringComparer.Ordinal)
    {
        "CASH", "CARD", "VOUCHER", "CHEQUE", "CRYPTO", "OTHER"
    };

    public static readonly IReadOnlySet<string> ResultModes = new HashSet<string>(StringComparer.Ordinal)
    {
        "NONE", "ACK_ONLY", "QUERYABLE", "RESULT_FILE"
    };
}
