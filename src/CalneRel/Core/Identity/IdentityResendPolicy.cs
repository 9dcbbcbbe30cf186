using System;

namespace CalneRel.Core.Identity;

/// <summary>
/// Client-side cooldown before allowing another resend after a <b>successful</b> issue.
/// </summary>
public static class IdentityResendPolicy
{
    /// <summary>
    /// Resend and OTP code share one cooldown value, so changing one changes the other.
    /// </summary>
    public static readonly TimeSpan DefaultCooldown = IdentityOtpPolicy.ResendCooldown;

    /// <summary>
    /// Whether a resend is permitted (not cooled down).
    /// </summary>
    public static bool CanResend(DateTime? lastResendUtc, DateTime utcNow, TimeSpan? cooldown = null)
    {
        // With no recorded resend there is nothing to cool down from, so the first resend is
        // always allowed.
        if (lastResendUtc is null)
        {
            return true;
        }

        var window = cooldown ?? DefaultCooldown;
        // A zero or negative window turns the cooldown off entirely.
        if (window <= TimeSpan.Zero)
        {
            return true;
        }

        // Both stamps are relabelled as UTC, not converted, so callers must pass UTC values; a
        // local time would shift the result by the zone offset.
        var last = DateTime.SpecifyKind(lastResendUtc.Value, DateTimeKind.Utc);
        var elapsed = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc) - last;
        return elapsed >= window;
    }

    /// <summary>Remaining cooldown (zero when resend is allowed).</summary>
    public static TimeSpan Remaining(DateTime? lastResendUtc, DateTime utcNow, TimeSpan? cooldown = null)
    {
        if (lastResendUtc is null)
        {
            return TimeSpan.Zero;
        }

        var window = cooldown ?? DefaultCooldown;
        var last = DateTime.SpecifyKind(lastResendUtc.Value, DateTimeKind.Utc);
        var elapsed = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc) - last;
        // Example: a 60 s window with 45 s elapsed leaves 15 s; past the window the negative
        // difference is clamped to zero.
        var remaining = window - elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
