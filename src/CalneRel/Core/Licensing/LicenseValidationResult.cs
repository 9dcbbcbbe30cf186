/*
 * Outcome record of a license check, whose two computed flags derive from State, Payload and
 * BusinessScopeMatches.
 */
#nullable enable

namespace CalneRel.Core.Licensing;

public sealed record LicenseValidationResult
{
    public LicenseState State { get; init; }
    public string Code { get; init; } = "";
    public string Reason { get; init; } = "";
    public LicensePayload? Payload { get; init; }
    /// <summary>
    /// Defaults to true, so leaving it unset never turns IsWarning on.
    /// </summary>
    public bool BusinessScopeMatches { get; init; } = true;
    public int CanonicalVersion { get; init; }

    public bool HasVerifiedLicense => Payload is not null;
    /// <summary>
    /// Example: State Active with BusinessScopeMatches false still gives IsWarning true.
    /// </summary>
    public bool IsWarning => State != LicenseState.Active || !BusinessScopeMatches;
}
