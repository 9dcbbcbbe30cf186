using System;

namespace CalneRel.Core.Licensing
{
    /// <summary>
    /// Clock-rollback detection (backdate-to-extend defeats a hard expiry). Pure logic so the policy is
    /// unit-testable; the client supplies the persisted <i>high-water</i> (max UTC the device has
    /// ever observed) and, when available, a trusted UTC anchor from a recent online validation.
    ///
    /// A current time earlier than the high-water mark (beyond a tolerance) means the device
    /// clock was moved backwards. A wide disagreement with the trusted online anchor also blocks.
    /// </summary>
    public sealed record LicenseClockResult(bool Block, string Code, string Reason)
    {
        /// <summary>
        /// Empty code and reason mean no block.
        /// </summary>
        public static readonly LicenseClockResult Ok = new LicenseClockResult(false, "", "");
    }

    public static class LicenseClockPolicy
    {
        public const int DefaultMaxRollbackHours = 48;
        public const int DefaultDriftMinutes = 5;

        /// <summary>
        /// Evaluate the device current time against the high-water and an optional trusted
        /// anchor. Pure function (no I/O) so it is deterministic in tests.
        /// </summary>
        public static LicenseClockResult Evaluate(
            DateTime nowUtc,
            DateTime? highWaterUtc,
            DateTime? trustedOnlineUtc,
            int maxRollbackHours = DefaultMaxRollbackHours,
            int driftMinutes = DefaultDriftMinutes)
        {
            DateTime now = ToUtc(nowUtc);

            if (highWaterUtc.HasValue)
            {
                DateTime hw = ToUtc(highWaterUtc.Value);
                // Negative limits clamp to zero, so any time behind the high-water then blocks.
                TimeSpan slack = TimeSpan.FromHours(Math.Max(0, maxRollbackHours));
                // Example: with 48 h slack, a device 30 h behind the mark passes and one 50 h
                // behind blocks.
                if (now < hw - slack)
                {
                    return new LicenseClockResult(true, "LICENSE_CLOCK_ROLLBACK",
                        $"Device clock is ~{Math.Round((hw - now).TotalHours)}h behind the last trusted time.");
                }
            }

            // Rollback is checked first, so when both conditions hold the result is
            // LICENSE_CLOCK_ROLLBACK.
            if (trustedOnlineUtc.HasValue)
            {
                DateTime trusted = ToUtc(trustedOnlineUtc.Value);
                // Duration makes the check symmetric: a clock ahead of the anchor blocks just like
                // one behind it.
                TimeSpan drift = (now - trusted).Duration();
                if (drift > TimeSpan.FromMinutes(Math.Max(0, driftMinutes)))
                {
                    return new LicenseClockResult(true, "LICENSE_CLOCK_DRIFT",
                        $"Device clock disagrees with trusted time by ~{Math.Round(drift.TotalMinutes)} min.");
                }
            }

            return LicenseClockResult.Ok;
        }

        /// <summary>
        /// Advance the persisted high-water monotonically. Only ever moves forward. Accepts any number of
        /// observed UTC candidates; missing values are ignored.
        /// </summary>
        public static DateTime AdvanceHighWater(DateTime? previousUtc, params DateTime?[] observedUtc)
        {
            // With no previous value and no observations the result is DateTime.MinValue.
            DateTime high = previousUtc.HasValue ? ToUtc(previousUtc.Value) : DateTime.MinValue;
            if (observedUtc != null)
            {
                foreach (DateTime? obs in observedUtc)
                {
                    if (!obs.HasValue) continue;
                    DateTime c = ToUtc(obs.Value);
                    // Earlier values are ignored, so a backdated reading can never lower the mark.
                    if (c > high) high = c;
                }
            }
            return high;
        }

        private static DateTime ToUtc(DateTime dt)
        {
            return dt.Kind == DateTimeKind.Utc ? dt
                 : dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime()
                 : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }
    }
}
