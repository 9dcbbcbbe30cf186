using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// P3 运行模式聚合根的持久化端口。所有写都必须经由 TryUpdateAsync 的条件 CAS
/// 路径，以 expectedStateVersion 作为唯一并发判据。
/// </summary>
public interface IConnectorOperatingStateRepository
{
    /// <summary>
    /// GetAsync reads the state; InitializeIfMissingAsync seeds a mode and device fingerprint only
    /// when no row exists yet.
    /// </summary>
    Task<ConnectorOperatingState> GetAsync(CancellationToken ct = default);
    Task<ConnectorOperatingState> InitializeIfMissingAsync(
        string initialMode, string deviceFingerprint, DateTime nowUtc, CancellationToken ct = default);

    /// <summary>
    /// 仅当 StateVersion == expectedStateVersion 时应用 mutate 并提交。
    /// 返回 null 表示版本冲突（调用方必须重读后重算，绝不重放旧意图）。
    /// 未知的 OperatingMode 字符串一律落入既有受限路径：写入仍被阻断。
    /// </summary>
    Task<ConnectorOperatingState?> TryUpdateAsync(
        long expectedStateVersion, Action<ConnectorOperatingState> mutate,
        DateTime nowUtc, CancellationToken ct = default);

    /// <summary>
    /// This count feeds decisions about leaving emergency mode, so it covers every transaction of
    /// emergency origin.
    /// </summary>
    Task<int> CountEmergencyOriginTransactionsAsync(CancellationToken ct = default);
}
