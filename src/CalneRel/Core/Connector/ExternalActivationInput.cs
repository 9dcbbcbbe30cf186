/*
 * Holds, as an immutable record with init-only properties, the facts an external activation is
 * judged against; unset flags read false, the count zero and texts null.
 */
namespace CalneRel.Core.Connector;

using CalneRel.Core.Models;

/// <summary>
/// The already-validated facts an EXTERNAL_MANAGED activation is checked against
/// (<see cref="SalesChannelPolicy.ValidateExternalActivation"/>).
/// </summary>
public sealed record ExternalActivationInput
{
    /// <summary>
    /// Defaults to SalesChannelMode.Internal rather than null, though a caller may still set null
    /// explicitly.
    /// </summary>
    public string? CurrentMode { get; init; } = SalesChannelMode.Internal;
    public bool ActorIsAdmin { get; init; }
    public bool FiscalIdentityConfigured { get; init; }
    public bool LicenseValid { get; init; }
    public bool LicenseHasConnectorModule { get; init; }
    public bool CertificateValid { get; init; }
    public bool ScopeMatches { get; init; }
    public string? Transport { get; init; }
    public string? SourceSystem { get; init; }
    public string? SourceInstanceId { get; init; }
    public bool BindingConfigured { get; init; }
    /// <summary>
    /// Commands still in flight; zero when left unset.
    /// </summary>
    public int InFlightCommandCount { get; init; }
    public bool HandshakeSucceeded { get; init; }
    public string? ResultCapability { get; init; }
    public bool ResultQuerySucceeded { get; init; }
}
