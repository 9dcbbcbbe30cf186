#nullable enable

namespace CalneRel.Core.Licensing;

/// <summary>The state a licence validation resolves to.</summary>
public enum LicenseState
{
    Missing,
    Invalid,
    NotYetValid,
    Active,
    ExpiringSoon,
    Expired,
    Tampered,
    Revoked,
}
