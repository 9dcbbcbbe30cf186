namespace CalneRel.Core.Ipc;

/// <summary>Admission outcome of <see cref="SalesAgentAuthorization.Decide(SalesAgentConsent, System.Collections.Generic.IReadOnlyList{string}?, string?)"/>.</summary>
public enum SalesAgentAuthorizationResult
{
    ConsentDisabled,
    PackageNotApproved,
    ReauthorizationRequired,
    NoCallerPackage,
    Allowed,
}
