namespace CalneRel.Core.Audit;

/// <summary>
/// Result of verifying the audit trail.
/// </summary>
public sealed record AuditIntegrityVerdict(
    AuditIntegrityOutcome Outcome,
    int RecordsChecked,
    int? FirstBrokenId)
{
    /// <summary>
    /// Left at its default value by Intact and NotChecked, which set no reason.
    /// </summary>
    public AuditIntegrityReason Reason { get; init; }

    public static AuditIntegrityVerdict Intact(int recordsChecked) =>
        new(AuditIntegrityOutcome.Verified, recordsChecked, null);

    /// <summary>
    /// The chain verified end to end, but an incident was recorded. The
    /// incident id is carried so a UI can disclose it alongside an
    /// otherwise-green result.
    /// </summary>
    public static AuditIntegrityVerdict IntactWithIncident(int recordsChecked, int incidentId) =>
        new(AuditIntegrityOutcome.VerifiedWithIncident, recordsChecked, incidentId)
        {
            Reason = AuditIntegrityReason.RecoveryIncident
        };

    /// <summary>
    /// Broken and SequenceGap share the Failed outcome; only Reason tells them apart.
    /// </summary>
    public static AuditIntegrityVerdict Broken(int recordsChecked, int firstBrokenId) =>
        new(AuditIntegrityOutcome.Failed, recordsChecked, firstBrokenId)
        {
            Reason = AuditIntegrityReason.BrokenRow
        };

    /// <summary>
    /// The chain breaks sequence continuity somewhere.
    /// </summary>
    public static AuditIntegrityVerdict SequenceGap(int recordsChecked, int firstBrokenId) =>
        new(AuditIntegrityOutcome.Failed, recordsChecked, firstBrokenId)
        {
            Reason = AuditIntegrityReason.SequenceGap
        };

    /// <summary>
    /// Reached the end of the chain but landed on a different row than the
    /// anchor records.
    /// </summary>
    public static AuditIntegrityVerdict HeadMismatch(int recordsChecked) =>
        new(AuditIntegrityOutcome.Failed, recordsChecked, null)
        {
            Reason = AuditIntegrityReason.HeadMismatch
        };

    /// <summary>
    /// The tamper-evident seal does not match.
    /// </summary>
    public static AuditIntegrityVerdict BrokenSeal(int recordsChecked) =>
        new(AuditIntegrityOutcome.Failed, recordsChecked, null)
        {
            Reason = AuditIntegrityReason.SealMismatch
        };

    /// <summary>
    /// No usable reference point exists to check against.
    /// </summary>
    public static AuditIntegrityVerdict NotChecked() =>
        new(AuditIntegrityOutcome.NotChecked, 0, null);

    /// <summary>
    /// There is no anchor to check the records against.
    /// </summary>
    public static AuditIntegrityVerdict MissingAnchor() =>
        new(AuditIntegrityOutcome.NotChecked, 0, null) { Reason = AuditIntegrityReason.MissingAnchor };
}
