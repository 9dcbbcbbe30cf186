namespace CalneRel.Core.Audit;

/// <summary>
/// Head resolution shared by the pending insert and the committed reader, so
/// they can never disagree about what the chain head is.
/// </summary>
public static class AuditChainHead
{
    public static (long Seq, string RowHash) Resolve(
        long? rowSeq, string? rowHash, long floorSeq, string? floorHash, string? legacySeal)
    {
        // An actual row always wins over the floor and the seal, even when its hash is null, which
        // then resolves to empty.
        if (rowSeq is long s)
            return (s, rowHash ?? "");
        // With no row and no retired prefix, the head is seq 0 and the legacy seal acts as the
        // genesis hash.
        if (floorSeq <= 0)
            return (0, legacySeal ?? "");
        return (floorSeq, floorHash ?? "");
    }
}
