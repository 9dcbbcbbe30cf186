using System.Globalization;

namespace CalneRel.Core.Control;

/// <summary>
/// Persisted device check-in observability + cadence anchor: last
/// attempt/success, consecutive failures, next attempt, last reference and
/// last outcome.
/// </summary>
public sealed record DeviceCheckinState
{
    /// <summary>Every attempt regardless of outcome.</summary>
    public DateTime? LastAttemptUtc { get; init; }

    /// <summary>Last VERIFIED (authenticated) receipt.</summary>
    public DateTime? LastSuccessUtc { get; init; }

    /// <summary>Failed attempts since the last verified success.</summary>
    public int ConsecutiveFailures { get; init; }

    /// <summary>When to attempt next (12h + jitter after success; bounded backoff after failure).</summary>
    public DateTime? NextAttemptUtc { get; init; }

    /// <summary>Server reference of the last verified receipt (non-secret).</summary>
    public string? LastReference { get; init; }

    /// <summary>Bounded outcome code.</summary>
    public string? LastOutcome { get; init; }

    /// <summary>Fresh install: nothing attempted yet.</summary>
    public static readonly DeviceCheckinState Empty = new();
}

/// <summary>
/// Shared string codec for instants (invariant UTC "O" round-trip) and the
/// failure count.
/// </summary>
public static class DeviceCheckinStateCodec
{
    /// <summary>
    /// A null instant becomes an empty string, which ParseInstant reads back as null.
    /// </summary>
    public static string Format(DateTime? value) =>
        value is null ? "" : ControlCanonical.Instant(value.Value);

    public static DateTime? ParseInstant(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal converts any
        // offset given in the text to UTC.
        if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime parsed))
        {
            return null;
        }
        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    public static int ParseCount(string? raw)
    {
        // Zero, negative, blank or unparsable text gives 0, which matches FormatCount's floor of
        // 0.
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed > 0)
        {
            return parsed;
        }
        return 0;
    }

    public static string FormatCount(int value) => Math.Max(0, value).ToString(CultureInfo.InvariantCulture);

    public static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
