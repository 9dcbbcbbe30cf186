using System;
using System.Threading.Tasks;
using CalneRel.Core.Licensing;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Licence surface of the operator: status, import and state reporting. The
/// UI consumes this interface instead of inventing its own enforcement rules;
/// the fiscal issuance gate consumes the same <c>LicenseValidator</c>
/// (<see cref="IFiscalLicenseGuard"/>). Validation and enforcement decisions
/// live in <c>CalneRel.Core/Licensing</c> and are unit-tested there; this
/// interface only feeds the services with live context and persistence.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Current state of the stored MimeNia licence for the active business.
    /// </summary>
    Task<LicenseUiStatus> GetStatusAsync();

    /// <summary>
    /// Verifies a MimeNia licence token and stores it only after successful
    /// verification. Replaces any existing token atomically on success; on
    /// failure the existing token (if any) remains untouched. The outcome
    /// (accepted/rejected, state reported) materialises through
    /// `GetStatusAsync` and the visible Reason / ExpiryDate UI treatment.
    /// </summary>
    Task<LicenseImportResult> ImportAsync(string tokenText);

    /// <summary>
    /// Removes the stored token. The caller is expected to surface the
    /// consequence (fiscal issuance then denies SEND/OFFLINE/GENERATE).
    /// </summary>
    Task<LicenseUiStatus> RemoveAsync();

    /// <summary>
    /// Evaluates the same gate the fiscal issuance path uses
    /// (<see cref="LicenseEnforcementPolicy.DecideForNewIssuance"/>) so the
    /// status screen never disagrees with the real transaction gate.
    /// </summary>
    Task<LicenseIssuanceDecision> EvaluateForIssuanceAsync(LicenseClockInputs? clock = null);
}

/// <summary>
/// Persisted clock evidence fed into issuance evaluation (dep.31/3). A
/// missing field simply contributes nothing; an advance never shortens a
/// debt, only ever moves the mark forward. <see cref="TrustedOnlineUtc"/> is
/// the server receipt time whose online/certified-channel proof is
/// established upstream by ATK's fiscal transport &mdash; it is never accepted
/// from the PC.
/// </summary>
public sealed class LicenseClockInputs
{
    /// <summary>
    /// Evaluation instant. Resolved once per issuance so the clock block and
    /// grace window agree within the same request (finding 2).
    /// </summary>
    public required DateTime NowUtc { get; init; }

    /// <summary>Advance the persisted high-water mark after evaluation.</summary>
    public bool Advance { get; init; } = true;

    /// <summary>A date ATK/BH already accepted on the fiscal path (proof of
    /// real present time; never trusted from the PC alone).</summary>
    public DateTime? LatestFiscalUtc { get; init; }

    /// <summary>A verified server receipt/validity time proven over a
    /// certified channel; never accepted from the PC alone. ATK currently
    /// sends <c>TransactionDtime</c> as an informational datetime and never
    /// reads a server response time back, so this stays absent and only the
    /// high-water mark built from the PC clock itself (plus fiscal evidence)
    /// can re-flag a rollback.</summary>
    public DateTime? TrustedOnlineUtc { get; init; }
}

/// <summary>
/// Stored is false both when verification rejects the token and when a verified token could not be
/// written; in both cases any previous token file stays in place. Status then reflects the
/// validated text, while HasToken reports whatever file exists on disk.
/// </summary>
public sealed class LicenseImportResult
{
    /// <summary>Whether the token was stored.</summary>
    public bool Stored { get; init; }

    /// <summary>Resulting state for the UI.</summary>
    public LicenseUiStatus Status { get; init; } = new();

    /// <summary>
    /// Human readable reason when <see cref="Stored"/> is false
    /// (e.g. LICENSE_INVALID_SIGNATURE). The previous license, if any,
    /// remains in place unchanged.
    /// </summary>
    public string? Message { get; init; }
}

/// <summary>
/// Snapshot for the status screen; every member is init-only, so each evaluation builds a new
/// instance. The defaults describe "no licence": Missing state, empty Code, no payload or scope,
/// not in grace and zero grace days. Grace fields come from the same grace calculation the issuance
/// gate uses, so the screen and the gate report the same deadline.
/// </summary>
public sealed class LicenseUiStatus
{
    /// <summary>True when a token file exists on disk.</summary>
    public bool HasToken { get; init; }

    /// <summary>
    /// Defaults to Missing so an instance built without validation, such as the error fallback in
    /// GetStatusAsync, reports no licence rather than a valid one.
    /// </summary>
    public LicenseState State { get; init; } = LicenseState.Missing;

    /// <summary>Stable code from the verifier (e.g. LICENSE_VALID).</summary>
    public string Code { get; init; } = "";

    /// <summary>Operator-facing reason text, or null when valid.</summary>
    public string? Reason { get; init; }

    /// <summary>Verified licence claims, or null when missing/invalid.</summary>
    public PlanetLicensePayload? Payload { get; init; }

    /// <summary>True when the verified licence's NUI ∈ license_nuis.</summary>
    public bool BusinessScopeMatches { get; init; }

    /// <summary>
    /// Full locked-scope evaluation for issuance (null when there is no
    /// verified licence). Scope problems surface here as blocking
    /// <see cref="LicenseScopeBlocker"/> values rather than a UI-only match.
    /// </summary>
    public LicenseScopeResult? Scope { get; init; }

    /// <summary>
    /// True when the verified licence is past expiry but still inside the
    /// limited renewal grace window: issuance stays allowed with documented
    /// audit trail, and every UI surface shows the deadline instead of a
    /// silent "Valid" (dep.31 within-grace gate path).
    /// </summary>
    public bool ExpiredInGrace { get; init; }

    /// <summary>End of the renewal grace window (UTC), or null.</summary>
    public DateTime? GraceEndsAtUtc { get; init; }

    /// <summary>Whole grace days left (0 when not in grace / ended).</summary>
    public int GraceDaysRemaining { get; init; }
}
