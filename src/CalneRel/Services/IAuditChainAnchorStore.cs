/*
 * Keeps a committed and a pending audit chain anchor. Promote, clear pending and set floor each
 * take the anchor the caller expects and report success as a bool.
 */
using CalneRel.Core.Audit;

namespace CalneRel.Services;

public interface IAuditChainAnchorStore
{
    Task<AuditChainAnchor?> ReadCommittedAsync();
    Task<AuditChainAnchor?> ReadPendingAsync();
    Task WritePendingAsync(AuditChainAnchor anchor);
    Task<bool> PromoteAsync(AuditChainAnchor expected);
    Task<bool> ClearPendingAsync(AuditChainAnchor expected);
    Task<bool> SetFloorAsync(AuditChainAnchor expected, long floorSeq, string floorHash, string manifestHash);
}
