/*
 * Supplies UTC and local time, the last drift and sync time, and whether the time is acceptable
 * for fiscal operations. It also syncs either once or in the background.
 */
using System.Text.Json;
using CalneRel.Models.Database;

namespace CalneRel.Services;

public interface ITimeService
{
    DateTime NowUtc { get; }
    DateTime NowLocal { get; }
    TimeSpan? LastKnownDrift { get; }
    DateTime? LastSyncUtc { get; }

    bool IsAcceptableForFiscalOps { get; }

    Task<TimeSyncResult> SyncOnceAsync(CancellationToken ct = default);

    Task StartBackgroundSyncAsync(TimeSpan interval, CancellationToken ct = default);
}
