namespace CalneRel.Core.Audit
{
    /// <summary>
    /// Convenience predicates over AuditAccessContext for call sites that only care about one branch.
    /// </summary>
    public static class AuditAccessContexts
    {
        /// <summary>True only in the A.T.K. inspector's session.</summary>
        public static bool IsOfficialAtkSession(this AuditAccessContext context)
            => context == AuditAccessContext.AtkInspector;

        /// <summary>True for the host's signed-in users.</summary>
        public static bool IsLocalUser(this AuditAccessContext context)
            => context is AuditAccessContext.LocalAdmin or AuditAccessContext.LocalAuditor;
    }
}
