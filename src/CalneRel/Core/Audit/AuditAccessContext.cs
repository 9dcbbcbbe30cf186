namespace CalneRel.Core.Audit;

/// <summary>Who is using the audit surface.</summary>
public enum AuditAccessContext
{
    LocalAdmin,
    LocalAuditor,
    BusinessAdmin,
    AtkInspector
}
