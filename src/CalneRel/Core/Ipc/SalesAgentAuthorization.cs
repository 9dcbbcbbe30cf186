namespace CalneRel.Core.Ipc;

/// <summary>
/// Pure caller gate for the Sales-only connector: settings toggle + exact approved package.
/// Callers are used only for allowlist comparison — never echoed, persisted, or logged.
/// </summary>
public static class SalesAgentAuthorization
{
    /// <summary>Production Sales sender package.</summary>
    public const string DefaultApprovedPackage = "org.peldavia.sale";

    /// <summary>True when consent is enabled, locally approved, and bound to the configured package.</summary>
    public static bool IsConsentCurrent(
        SalesAgentConsent consent,
        string configuredApprovedPackage) =>
        consent is not null
        && consent.Enabled
        && !string.IsNullOrWhiteSpace(configuredApprovedPackage)
        && string.Equals(consent.ApprovedPackage, configuredApprovedPackage, StringComparison.Ordinal);

    /// <summary>True only for the single exceptional case: enabled consent whose package binding is stale.</summary>
    public static bool RequiresReauthorization(
        SalesAgentConsent consent,
        string configuredApprovedPackage) =>
        consent is not null
        && consent.Enabled
        && !IsConsentCurrent(consent, configuredApprovedPackage);

    /// <summary>
    /// Decide admission. Precedence is fixed: consent → package-not-configured → reauthorization →
    /// no-caller → exact package match. Consent alone never grants — a non-empty caller list must
    /// exactly match the configured identity.
    /// </summary>
    public static SalesAgentAuthorizationResult Decide(
        SalesAgentConsent consent,
        System.Collections.Generic.IReadOnlyList<string>? callerPackages) =>
        Decide(consent, callerPackages, DefaultApprovedPackage);

    /// <summary>
    /// Decide admission against an explicit configured package. Precedence: disabled → no package
    /// configured → reauthorization → no caller → exact match.
    /// </summary>
    public static SalesAgentAuthorizationResult Decide(
        SalesAgentConsent consent,
        System.Collections.Generic.IReadOnlyList<string>? callerPackages,
        string? configuredApprovedPackage)
    {
        // A null or disabled consent is refused before anything else is inspected, so no caller
        // list, however it reads, can be admitted while the toggle is off.
        if (consent is null || !consent.Enabled)
        {
            return SalesAgentAuthorizationResult.ConsentDisabled;
        }

        // With consent live but no identity configured there is nothing a caller could match
        // against, so reauthorization is not a recoverable action.
        if (string.IsNullOrWhiteSpace(configuredApprovedPackage))
        {
            return SalesAgentAuthorizationResult.PackageNotApproved;
        }

        // Consent bound to a package other than the configured one is stale: the operator must
        // approve again before any caller is compared.
        if (!string.Equals(consent.ApprovedPackage, configuredApprovedPackage, StringComparison.Ordinal))
        {
            return SalesAgentAuthorizationResult.ReauthorizationRequired;
        }

        // A null or empty caller list is reported separately from a mismatch, so the caller can
        // tell "unknown sender" from "wrong sender".
        if (callerPackages is null || callerPackages.Count == 0)
        {
            return SalesAgentAuthorizationResult.NoCallerPackage;
        }

        var sawPackage = false;
        foreach (var candidate in callerPackages)
        {
            // Blank entries are skipped and do not count as a seen package; a list of only blanks
            // ends as NoCallerPackage, not PackageNotApproved.
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            sawPackage = true;
            // Ordinal comparison is case-sensitive and exact, so a package that differs only in
            // letter case is refused.
            if (string.Equals(candidate, configuredApprovedPackage, StringComparison.Ordinal))
            {
                return SalesAgentAuthorizationResult.Allowed;
            }
        }

        // Reached only when no entry matched; at least one non-blank entry means a real but
        // unapproved sender.
        return sawPackage
            ? SalesAgentAuthorizationResult.PackageNotApproved
            : SalesAgentAuthorizationResult.NoCallerPackage;
    }
}
