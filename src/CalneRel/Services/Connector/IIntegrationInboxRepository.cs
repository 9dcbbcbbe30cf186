using CalneRel.Core.Connector;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services.Connector;

/// <summary>
/// Acceptance is overloaded per command type, with the same reference version, receive time and
/// delivery parameters.
/// </summary>
public interface IIntegrationInboxRepository
{
    Task<InboxAcceptance> AcceptAsync(
        SaleCommandV1 command,
        string referenceDataVersion,
        DateTime receivedAtUtc,
        ConnectorDelivery delivery,
        CancellationToken ct = default);

    Task<InboxAcceptance> AcceptAsync(
        ReturnCommandV1 command,
        string referenceDataVersion,
        DateTime receivedAtUtc,
        ConnectorDelivery delivery,
        CancellationToken ct = default);

    Task<InboxAcceptance> AcceptAsync(
        CancelCommandV1 command,
        string referenceDataVersion,
        DateTime receivedAtUtc,
        ConnectorDelivery delivery,
        CancellationToken ct = default);

    Task<IntegrationInbox?> GetBySourceKeyAsync(string sourceKey, CancellationToken ct = default);
    /// <summary>
    /// This check is partitioned by source system and instance, unlike HasAnySaleAsync.
    /// </summary>
    Task<bool> HasSaleFromSourceInstanceAsync(string sourceSystem, string sourceInstanceId, CancellationToken ct = default);

    /// <summary>
    /// Evidence-gated 'v0 联调/迁移模式' storage-TARGET question — "has this deployment ever recorded
    /// ANY sale (v0 or v1), regardless of source instance?" — distinct from
    /// <see cref="HasSaleFromSourceInstanceAsync"/>, which is partitioned by (sourceSystem,
    /// sourceInstanceId). Read-only; never mutates a row.
    /// </summary>
    Task<bool> HasAnySaleAsync(CancellationToken ct = default);
    Task<IntegrationInbox?> GetByOperationAndSourceKeyAsync(
        string operation,
        string sourceKey,
        CancellationToken ct = default);
    /// <summary>
    /// Lookups exist by message id, source key, operation plus source key, and row id. Each returns
    /// null when nothing matches.
    /// </summary>
    Task<IntegrationInbox?> GetByMessageIdAsync(string messageId, CancellationToken ct = default);
    Task<IntegrationInbox?> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Atomically claims a row for processing. The update is conditional on
    /// either being Pending or having stayed Processing without progress since
    /// returning claimedAtUtc; an internal Processing cannot be stolen or manually reset.
    /// </summary>
    Task<bool> TryClaimAsync(
        int id,
        DateTime claimedAtUtc,
        DateTime staleBeforeUtc,
        string correlationId,
        CancellationToken ct = default);

    /// <summary>
    /// Completion and failure are recorded after a claim. Failed rows return to processing only
    /// through ResetFailedForRetryAsync.
    /// </summary>
    Task MarkCompletedAsync(int id, DateTime completedAtUtc, CancellationToken ct = default);
    Task MarkFailedAsync(
        int id,
        string errorCode,
        string errorMessage,
        DateTime failedAtUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Keyset页（received_at DESC, id DESC）。before=（0,0）= 第一页（TicksUtc 可能为负，
    /// 不能用 0 当 sentinel）。供 IntegrationHealthSnapshot 消费。
    /// </summary>
    Task<IReadOnlyList<InboxHealthRow>> GetRecentHealthAsync(
        int limit, long beforeReceivedTicks, int beforeId, CancellationToken ct = default);

    /// <summary>
    /// 事件查询：分类/时间/安全标量过滤 + 分页下沉 SQL；健康快照背景刷新仍由
    /// <see cref="GetRecentHealthAsync"/> 独立维护。
    /// </summary>
    Task<IReadOnlyList<InboxHealthRow>> QueryActivityAsync(
        ConnectorActivityFilter filter, int limit,
        long beforeReceivedTicks, int beforeId,
        CancellationToken ct = default);

    /// <summary>
    /// 全典 inbox 生命周期计数（按 OperationStatus；终态仅 Completed/Rejected）。
    /// 总览「待处理/异常」分栏的真相之源——只统计此列表自己可解释的
    /// Pending/Processing/Failed。Conflict 重放记录在 RecordConflictAsync 中强制
    /// 落为独立的 Rejected/CONFLICT 终态，使数据库分类、分栏、筛选和查询提示一致。
    /// 只读聚合。
    /// </summary>
    Task<IReadOnlyList<InboxStateAggregate>> GetStateAggregatesAsync(CancellationToken ct = default);

    /// <summary>Failed手工重试；与自动 ReclaimStaleAsync 共用同一可领取记录状态，绝不把
    /// Processing 改成 Pending。转 Pending 时清 ProcessedAtUtc（终态无处理中字段，
    /// 与 UpdateStatusAsync 解耦）。须断网硬核：
    /// Status↔OperationStatus 哨兵、防握着旧快照的 worker 覆盖新一行、己知业务终态
    /// 行由调用方拒绝。</summary>
    Task<bool> ResetFailedForRetryAsync(int id, DateTime nowUtc, CancellationToken ct = default);
}
