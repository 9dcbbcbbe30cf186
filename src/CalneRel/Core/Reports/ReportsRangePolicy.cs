#nullable enable
using System;

namespace CalneRel.Core.Reports;

/// <summary>Range guardrail: 1–183 calendar days = normal; >183 days = heavy; >731 days = very
/// heavy. Pure date math — a range is classified, never blocked outright.</summary>
public static class ReportsRangePolicy
{
    /// <summary>Inclusive day count for start..endInclusive (calendar days). Clamped to at least 1 —
    /// a same-day range is a 1-day range, never 0.</summary>
    public static int RangeDayCount(DateTime start, DateTime endInclusive)
    {
        // Only the Date part counts, so times of day are ignored: 1 Mar 23:00 to 3 Mar 01:00 gives
        // 2 + 1 = 3 days.
        var days = (endInclusive.Date - start.Date).Days + 1;
        // A reversed range (end before start) is still reported as 1 day rather than zero or
        // negative.
        return days < 1 ? 1 : days;
    }

    /// <summary>True when the inclusive range is more than <paramref name="thresholdDays"/> (default
    /// 183) — the heavy-warning tier, not a block.</summary>
    public static bool IsHeavyRange(DateTime start, DateTime endInclusive, int thresholdDays = HeavyRangeDayThreshold)
        => RangeDayCount(start, endInclusive) > thresholdDays;

    /// <summary>
    /// Either measure alone can raise the tier: 30 days with 600,000 rows is VeryHeavy, and 200
    /// days with 10 rows is Heavy.
    /// </summary>
    public static ReportRangeTier Classify(int dayCount, long estimatedRows)
    {
        // The very heavy check must come first; both tiers are strict greater-than, so exactly 731
        // days is only Heavy.
        if (dayCount > VeryHeavyRangeDayThreshold || estimatedRows > VeryHeavyRowThreshold) return ReportRangeTier.VeryHeavy;
        if (dayCount > HeavyRangeDayThreshold || estimatedRows > HeavyRowThreshold) return ReportRangeTier.Heavy;
        return ReportRangeTier.Normal;
    }

    /// <summary>
    /// Exactly 183 days stays Normal; 184 is the first Heavy count.
    /// </summary>
    public const int HeavyRangeDayThreshold = 183;
    public const int VeryHeavyRangeDayThreshold = 731;
    public const long HeavyRowThreshold = 100_000;
    public const long VeryHeavyRowThreshold = 500_000;
}

/// <summary>Single-flight gate: a second long-running operation while one is in flight is disallowed.
/// <see cref="TryBegin"/> is an atomic test-and-set so only one operation may run at a time even if
/// it is triggered twice.</summary>
public sealed class SingleFlightGate
{
    private int _busy;

    /// <summary>
    /// Sets _busy from 0 to 1 in one atomic step; only the caller that sees the old 0 gets true and
    /// owns the gate.
    /// </summary>
    public bool TryBegin() => System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

    /// <summary>
    /// Call only after a successful TryBegin, or another caller's in-flight operation is freed
    /// early.
    /// </summary>
    public void End() => System.Threading.Interlocked.Exchange(ref _busy, 0);

    public bool IsBusy => System.Threading.Volatile.Read(ref _busy) == 1;
}
