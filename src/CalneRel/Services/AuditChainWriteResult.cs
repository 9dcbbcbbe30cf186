/*
 * Carries the outcome, refusal reason and sequence of an audit chain write.
 */
namespace CalneRel.Services
{
    using CalneRel.Core.Audit;

    public sealed record AuditChainWriteResult(AuditChainWriteOutcome Outcome, AuditChainAppendRefusal Refusal, long Seq);
}
