namespace CalneRel.Core.Fiscal;

/// <summary>A normalised legal-entity scope. Keep the three components distinct.</summary>
public sealed record CorrectionScope(string Nui, string UnitNumber, string Pastil);

/// <summary>
/// A legacy correction override naming the administrator, the operator, the
/// reason and the evidence behind it.
/// </summary>
public sealed record CorrectionLegacyOverride(
    string AdministratorId,
    string OperatorId,
    string Reason,
    CorrectionEvidenceKind Evidence,
    string? EvidenceReference,
    DateTime? ReauthenticatedAtUtc);

/// <summary>A cloud correction authorisation and whether its signature was verified.</summary>
public sealed record CloudCorrectionAuthorization(
    string Nui,
    string OriginalCouponId,
    string DestinationUnitNumber,
    string DestinationPastil,
    bool Verified);
