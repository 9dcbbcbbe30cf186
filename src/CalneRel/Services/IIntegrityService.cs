/*
 * Runs integrity sweeps once or on a background interval, exposing the last chain tip in hex, the
 * last sweep time and whether that sweep passed.
 */
using System.Security.Cryptography;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

public interface IIntegrityService
{
    string? LastChainTipHex { get; }
    DateTime? LastSweepUtc { get; }
    bool LastSweepOk { get; }
    Task<IntegrityCheckResult> SweepOnceAsync(CancellationToken ct = default);
    Task StartBackgroundLoopAsync(TimeSpan interval, CancellationToken ct = default);
}
