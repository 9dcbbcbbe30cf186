namespace CalneRel.Services;

using CalneRel.Core.Audit;

/// <param name="Outcome">What the stored anchor resolved to.</param>
/// <param name="HeadSeq">The present head's sequence.</param>
/// <param name="HeadHash">The present head's terminal hash.</param>
public sealed record TransmissionLedgerAnchorResult(
    TransmissionLedgerAnchorOutcome Outcome,
    long HeadSeq,
    string HeadHash);

/// <summary>
/// Verification of a stored anchor against the observed head.
/// </summary>
public sealed record TransmissionLedgerAnchorVerification(
    bool Sound,
    AuditChainAnchor Anchor,
    long ObservedHeadSeq,
    string ObservedHeadHash);
