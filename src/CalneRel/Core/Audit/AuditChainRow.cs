namespace CalneRel.Core.Audit;

/// <summary>
/// One persisted audit-log row as walked by
/// <see cref="AuditIntegrityPolicy.CheckChain"/>: its chain position, its
/// stored linkage material and the recovery marker it may carry.
/// </summary>
public sealed record AuditChainRow(
    int Id,
    long Seq,
    string? PrevHash,
    string StoredHash,
    string? ContentHash)
{
    /// <summary>
    /// This value is part of the hashed input, so a row written under another chain version must
    /// set it or its recompute will not match.
    /// </summary>
    public int ChainVersion { get; init; } = FiscalAuditLogHash.CurrentChainVersion;

    public AuditChainRecoveryMarker? Recovery { get; init; }
}
