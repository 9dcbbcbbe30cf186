using CalneRel.Core.Backup;

namespace CalneRel.Services.Backup;

/// <summary>
/// 商户加密备份服务。冷恢复语义：附件加密包中的每个 GUID/SHA-256 都必须由受校验 bundle 中的待恢复账本自洽覆盖。
/// 绝不截断 AuditLog；不自动合并 SQLite 文件；绝不存储 passphrase。
/// 当前主库可保持原样；推荐在尚未打开业务数据库的启动恢复阶段由本服务暂存包，重启后原子接管。
/// </summary>
public interface IBackupService
{
    /// <summary>Core inspection only: does not require an unopened SQLite connection.</summary>
    Task<BackupInspectionResult> InspectAsync(byte[] bundle, string passphrase);

    /// <summary>
    /// Preflight and staging both take the raw bundle and passphrase. Only StageRestoreAsync
    /// carries a user id; startup recovery runs with none, which fits its use before the business
    /// database is open.
    /// </summary>
    Task<BackupRestorePreflight> PreflightRestoreAsync(byte[] bundle, string passphrase);
    Task<BackupRestorePreflight> StageRestoreAsync(byte[] bundle, string passphrase, int userId);
    Task<BackupRestorePreflight> StageStartupRecoveryAsync(byte[] bundle, string passphrase);

    /// <returns>加密备份二进制（商户自行保存到离线介质）。</returns>
    Task<BackupCreateResult> CreateAsync(string passphrase, int userId);
}
