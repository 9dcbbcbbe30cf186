/*
 * The three answers the identity feature gate can give.
 */
namespace CalneRel.Core.Identity;

/// <summary>What <see cref="IdentityFeatureGate.Decide"/> answers.</summary>
public enum IdentityFeatureDecision
{
    UseLegacyLocalAuth,
    UseCloudIdentity,
    MisconfiguredRelease,
}
