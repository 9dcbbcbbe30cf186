/*
 * Stops startup when the feature gate judges the identity setup to be a misconfigured release
 * build; every other decision returns without effect.
 */
namespace CalneRel.Core.Identity;

/// <summary>A release build whose identity configuration is not usable stops at start.</summary>
public static class IdentityReleaseGate
{
    public static void AssertCustomerReleaseReady(IdentityFeatureOptions options)
    {
        // Only MisconfiguredRelease throws; legacy local auth and cloud identity both let the
        // start continue.
        if (IdentityFeatureGate.Decide(options) == IdentityFeatureDecision.MisconfiguredRelease)
            throw new InvalidOperationException(
                "Cloud identity is misconfigured for a release build: an https PlanetIdentityBaseUrl and a trusted " +
                $"identity signing key ({IdentityProductionKeyLoader.MetadataKid}/{IdentityProductionKeyLoader.MetadataSpkiB64}) are required.");
    }
}
