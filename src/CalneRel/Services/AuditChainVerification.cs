namespace CalneRel.Services
{
    using CalneRel.Core.Audit;

    /// <param name="Verdict">The result of actual chain verification, or null when
    /// no verification was performed.</param>
    public sealed record AuditChainVerification(bool Activated,
        AuditIntegrityVerdict? Verdict, AuditChainActivationState State);
}
