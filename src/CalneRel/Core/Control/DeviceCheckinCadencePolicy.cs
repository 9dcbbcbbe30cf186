using System;

namespace CalneRel.Core.Control;

/// <summary>
/// Pure, deterministic check-in schedule.
///
/// Shape:
/// <list type="bullet">
/// <item>success -> <c>next = now + 12h + jitter (0..12h uniform)</c>.</item>
/// <item>failure -> backoff <c>min(6h, 5min x 2^(n-1))</c> + jitter <c>0..25%</c> of the backoff.
///   A retired endpoint is retried once per 24h, never hot.</item>
/// </list>
/// </summary>
public static class DeviceCheckinCadencePolicy
{
    /// <summary>Interval after a verified success.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(12);

    /// <summary>Jitter cap after a success = up to 12h.</summary>
    public static readonly TimeSpan MaxJitter = TimeSpan.FromHours(12);

    /// <summary>First retry backoff.</summary>
    public static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(5);

    /// <summary>Backoff cap.</summary>
    public static readonly TimeSpan MaxRetry = TimeSpan.FromHours(6);

    /// <summary>Retired-endpoint slow path: once per 24h.</summary>
    public static readonly TimeSpan RetiredEndpointRetry = TimeSpan.FromHours(24);

    /// <summary>Backoff jitter share (25%).</summary>
    public const double RetryJitterShare = 0.25;

    /// <summary>Exponent cap for the backoff.</summary>
    public const int MaxBackoffExponent = 10;

    /// <summary>True when nothing was ever attempted (first launch) or the
    /// persisted next attempt has elapsed.</summary>
    public static bool IsDue(DeviceCheckinState? state, DateTime nowUtc)
    {
        // A null state or a null NextAttemptUtc counts as due immediately, so a first launch
        // checks in at once.
        if (state?.NextAttemptUtc is not { } nextAttempt)
        {
            return true;
        }
        // Both sides are relabelled as UTC without conversion, so callers must already pass UTC
        // readings.
        return DateTime.SpecifyKind(nextAttempt, DateTimeKind.Utc)
            <= DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
    }

    /// <summary>Next attempt after a VERIFIED success: now + 12h + jitter
    /// (jitter fraction is 0..1 uniform, injected for determinism).</summary>
    public static DateTime NextAfterSuccess(DateTime nowUtc, double jitterFraction)
    {
        // A fraction of 0.5 gives 6h of jitter, so the next attempt is now plus 18h. Out-of-range
        // or NaN fractions are clamped first.
        TimeSpan jitter = TimeSpan.FromTicks(
            (long)(MaxJitter.Ticks * Clamp01(jitterFraction)));
        return DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc) + Interval + jitter;
    }

    /// <summary>Next attempt after a FAILED attempt: bounded exponential
    /// backoff with 0..25% jitter (injected for determinism). Retired endpoint
    /// uses the fixed 24h retry instead of exponential growth.</summary>
    public static DateTime NextAfterFailure(
        DateTime nowUtc,
        int consecutiveFailures,
        bool endpointRetired,
        double jitterFraction)
    {
        DateTime now = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        if (endpointRetired)
        {
            // The retired path ignores both the failure count and the jitter.
            return now + RetiredEndpointRetry;
        }

        // A count of zero or less is treated as 1, giving 5min. The cap of 10 keeps the shift
        // small; 5min × 2^9 is far above 6h, so the 6h cap applies from the seventh failure (5min
        // × 64 = 320min, then 640min is capped to 360min).
        int exponent = Math.Max(1, Math.Min(consecutiveFailures, MaxBackoffExponent));
        long backoffTicks = Math.Min(
            FirstRetry.Ticks * (1L << (exponent - 1)),
            MaxRetry.Ticks);
        TimeSpan backoff = TimeSpan.FromTicks(backoffTicks);
        // With the 6h cap and a fraction of 1, jitter adds 90min, so the next attempt is now plus
        // 7.5h.
        TimeSpan jitter = TimeSpan.FromTicks(
            (long)(backoff.Ticks * RetryJitterShare * Clamp01(jitterFraction)));
        return now + backoff + jitter;
    }

    private static double Clamp01(double value)
    {
        // Math.Clamp passes NaN through unchanged, so NaN is mapped to 0 explicitly.
        if (double.IsNaN(value))
        {
            return 0;
        }
        return Math.Clamp(value, 0, 1);
    }
}
