namespace CalneRel.Core.Audit;

/// <summary>Where archived audit-chain blocks are written.</summary>
public interface IAuditArchiveSink
{
    Task<AuditArchiveReceipt> WriteAsync(AuditArchiveBlock block, string databaseInstanceId, string? previousDescriptorHash);
}
