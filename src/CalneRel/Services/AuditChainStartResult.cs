namespace CalneRel.Services
{
    using CalneRel.Core.Audit;

    /// <summary>Startup outcome plus an optional post-open activation outcome.</summary>
    public sealed record AuditChainStartResult(AuditChainStartupOutcome Recovery, AuditChainActivationOutcome? Activation);
}
