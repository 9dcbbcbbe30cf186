using CalneRel.Models.Database;

namespace CalneRel.Services;

/// <summary>
/// Write grammar for audit evidence tied to a real fiscal boundary.
///
/// AppendRequiredAsync either returns after Chained, with the audit row
/// durable, or throws — the caller rolls the boundary back rather than
/// proceeding with an unchained/orphan row. There is no Pending/retry tier.
/// </summary>
public static class AuditChainWrite
{
    /// <summary>
    /// Appends canonical audit evidence that MUST land together with the
    /// preceding fiscal-boundary write, so throwing rolls the boundary back
    /// (no fiscal row without its required evidence). Non-throwing only on
    /// Chained.
    /// </summary>
    public static async Task AppendRequiredAsync(Func<IAuditChainWriter?> chain, FiscalAuditLog log)
    {
        // Both a null factory and a factory returning null land here, failing before anything is
        // written.
        var writer = chain?.Invoke() ?? throw new InvalidOperationException(
            "The canonical audit chain is not available.");
        var result = await writer.TryAppendAsync(log);
        // Guards writers whose TryAppendAsync returns a non-Chained result instead of throwing.
        if (result.Outcome != AuditChainWriteOutcome.Chained)
            throw new InvalidOperationException(
                $"The canonical audit chain refused the write ({result.Refusal}).");
    }
}
