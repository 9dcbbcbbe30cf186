using System;

namespace CalneRel.Core.Identity;

/// <summary>
/// Inputs to the identity feature decision.
/// </summary>
public sealed class IdentityFeatureOptions
{
    /// <summary>The release switch for Cloud identity.</summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Empty by default, so an unset URL never counts as secure.
    /// </summary>
    public string BaseUrl { get; init; } = "";

    /// <summary>Does the binary carry at least one trusted signing key?</summary>
    public bool HasTrustedSigningKeys { get; init; }

    /// <summary>Is this a release build? Debug builds never hard-fail.</summary>
    public bool IsReleaseBuild { get; init; }

    /// <summary>
    /// Carried for the caller; <see cref="IdentityFeatureGate.Decide"/> does not read it.
    /// </summary>
    public bool RequireStrictCloudCutover { get; init; }
}

/// <summary>
/// The single client predicate for the identity feature.
///
/// <para>Pure and independently testable: the caller constructs the options, this decides,
/// and nothing here touches a store, a network or a widget.</para>
///
/// <para><b>Misconfiguration fails CLOSED in release.</b> A debug build may silently fall
/// back for developer convenience, but a release build without a trustworthy Cloud and key
/// path surfaces <see cref="IdentityFeatureDecision.MisconfiguredRelease"/>.</para>
/// </summary>
public static class IdentityFeatureGate
{
    public static IdentityFeatureDecision Decide(IdentityFeatureOptions options)
    {
        // No options is treated as no configuration and gets the offline path.
        if (options is null)
            return IdentityFeatureDecision.UseLegacyLocalAuth;

        // Strict parse: an absolute URL with the https scheme, never a naked StartsWith.
        bool secureBaseUrl = System.Uri.TryCreate(
            options.BaseUrl?.Trim(), System.UriKind.Absolute, out var baseUri)
            && string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

        // A release build with the switch off but a URL or key present is refused as partial
        // rather than silently going offline.
        if (!options.Enabled)
        {
            // Release + any part of the configuration present without the switch ⇒ a PARTIAL
            // release configuration.
            bool partialRelease = options.IsReleaseBuild
                && (secureBaseUrl || options.HasTrustedSigningKeys);

            return partialRelease
                ? IdentityFeatureDecision.MisconfiguredRelease
                : IdentityFeatureDecision.UseLegacyLocalAuth;
        }

        // Both a secure URL and a trusted key are required; either alone is not enough.
        bool cloudReady = secureBaseUrl && options.HasTrustedSigningKeys;

        // Release fails closed; a debug build with the same gap falls through to legacy below.
        if (!cloudReady && options.IsReleaseBuild)
            return IdentityFeatureDecision.MisconfiguredRelease;

        if (!cloudReady)
            return IdentityFeatureDecision.UseLegacyLocalAuth;

        // Reached only with the switch on, an https absolute URL and trusted keys.
        return IdentityFeatureDecision.UseCloudIdentity;
    }

    /// <summary>
    /// Is the OFFLINE-ONLY local auth path permitted under this decision?
    ///
    /// <para>A release build with a bad configuration gets
    /// <see cref="IdentityFeatureDecision.MisconfiguredRelease"/>, and that is turned AWAY from
    /// the offline path. Spelled out once here so callers do not write
    /// <c>!= UseCloudIdentity</c>.</para>
    /// </summary>
    public static bool LocalLegacyAuthAllowed(IdentityFeatureDecision decision)
        => decision == IdentityFeatureDecision.UseLegacyLocalAuth;

    /// <summary>The counterpart: only the Cloud decision permits the Cloud flows.</summary>
    public static bool CloudFlowsAllowed(IdentityFeatureDecision decision)
        => decision == IdentityFeatureDecision.UseCloudIdentity;
}
