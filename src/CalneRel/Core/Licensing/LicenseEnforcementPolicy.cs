using System;

namespace CalneRel.Core.Licensing
{
    /// <summary>
    /// Maps a validation outcome to a <b>new fiscal-issuance</b> policy decision.
    /// Pure function (no file/storage I/O) so it is unit-testable.
    ///
    /// Product decisions implemented here:
    ///   • Expiry: a configurable grace period (<see cref="DefaultGraceDays"/>) after
    ///     <c>valid_until</c> still allows NEW issuance; once it has elapsed, NEW issuance is blocked.
    ///   • Scope mismatch (the license's signed NUI/FU/branch/POS/environment
    ///     do not match THIS device's configuration) blocks NEW issuance unconditionally — there is
    ///     no grace window for a structurally wrong-device license.
    ///   • Clock rollback: a rollback signal (local time far behind the persisted high-water mark or a
    ///     wide clock drift vs the server anchor) blocks NEW issuance unconditionally.
    /// </summary>
    public static class LicenseEnforcementPolicy
    {
        /// <summary>Grace window applied to expired-license NEW issuance. Configurable per host.</summary>
        public const int DefaultGraceDays = 14;

        /// <summary>
        /// Whether no license is stored yet, i.e. this is the first issuance.
        /// </summary>
        public static bool IsFreshIssuance(string? existingNuikf)
            => string.IsNullOrWhiteSpace(existingNuikf);

        /// <summary>
        /// Decide NEW-issuance behaviour for a validation result. Never throws.
        /// <paramref name="graceDays"/> below 0 is treated as 0; 0 means expiry is a hard block.
        /// </summary>
        public static LicenseEnforcementDecision DecideForNewIssuance(
            LicenseValidationResult result, DateTime nowUtc, int graceDays = DefaultGraceDays)
        {
            // A null result blocks rather than throwing.
            if (result == null) return new LicenseEnforcementDecision(true, "LICENSE_MISSING", "No license result.");

            switch (result.State)
            {
                case LicenseState.Active:
                case LicenseState.ExpiringSoon:
                // NotYetValid allows issuance here; this overload has no scope or clock check to
                // stop it.
                case LicenseState.NotYetValid:
                    return Allow();

                case LicenseState.Missing:
                    return new LicenseEnforcementDecision(true, "LICENSE_MISSING", "No MimeNia license is installed.");

                case LicenseState.Invalid:
                    return new LicenseEnforcementDecision(true,
                        string.IsNullOrEmpty(result.Code) ? "LICENSE_MALFORMED" : result.Code,
                        "The MimeNia license is invalid.");

                case LicenseState.Expired:
                    if (result.Payload == null)
                        return new LicenseEnforcementDecision(true, "LICENSE_EXPIRED", "The MimeNia license has expired.");
                    // DescribeGrace clamps negative graceDays to 0, so then expiry blocks from the
                    // expiry instant on.
                    if (DescribeGrace(result, nowUtc, graceDays).ExpiredInGrace)
                        return Allow(); // grace: still issue, flagged externally
                    return new LicenseEnforcementDecision(true, "LICENSE_EXPIRED",
                        $"License expired on {ToUtc(result.Payload.ValidUntil):yyyy-MM-dd}; the " +
                        $"{Math.Max(0, graceDays)}-day grace period has elapsed.");

                // Any state not listed above allows issuance.
                default:
                    return Allow();
            }
        }

        /// <summary>
        /// Decide NEW-issuance behaviour taking scope and clock-rollback into account. Unlike the
        /// two-argument overload, this one also blocks on a clock rollback and on a missing, incomplete
        /// or mismatching scope.
        /// </summary>
        public static LicenseEnforcementDecision DecideForNewIssuance(
            LicenseValidationResult result,
            LicenseScopeResult scope,
            LicenseClockResult clock,
            DateTime nowUtc,
            int graceDays = DefaultGraceDays)
        {
            // Null blocks with the same code as a missing license.
            if (result == null) return new LicenseEnforcementDecision(true, "LICENSE_MISSING", "No license result.");

            // Missing/invalid never issue.
            if (result.State == LicenseState.Missing)
                return new LicenseEnforcementDecision(true, "LICENSE_MISSING", "No MimeNia license is installed.");
            // Order sets the reported code: missing and invalid come first, then clock, then
            // expiry, then scope. An expired license on a rolled-back clock reports the clock
            // code.
            if (result.State == LicenseState.Invalid)
                return new LicenseEnforcementDecision(true,
                    string.IsNullOrEmpty(result.Code) ? "LICENSE_MALFORMED" : result.Code,
                    "The MimeNia license is invalid.");

            // Clock rollback — hard stop.
            if (clock != null && clock.Block)
                return new LicenseEnforcementDecision(true, clock.Code, clock.Reason);

            // Expiry with grace (same rule as the 2-arg form).
            if (result.State == LicenseState.Expired)
            {
                if (result.Payload == null)
                    return new LicenseEnforcementDecision(true, "LICENSE_EXPIRED", "The MimeNia license has expired.");
                if (!DescribeGrace(result, nowUtc, graceDays).ExpiredInGrace)
                    return new LicenseEnforcementDecision(true, "LICENSE_EXPIRED",
                        $"License expired on {ToUtc(result.Payload.ValidUntil):yyyy-MM-dd}; the " +
                        $"{Math.Max(0, graceDays)}-day grace period has elapsed.");
            }

            // Scope missing, incomplete or mismatching — hard stop, no grace.
            if (scope == null || !scope.OkForIssuance)
            {
                // A null scope reports LICENSE_SCOPE_INCOMPLETE; MISMATCH needs a scope that
                // actually flags a mismatch.
                bool mismatch = scope != null && scope.HasMismatch;
                return new LicenseEnforcementDecision(true,
                    mismatch ? "LICENSE_SCOPE_MISMATCH" : "LICENSE_SCOPE_INCOMPLETE",
                    "The MimeNia license does not match this device's fiscal configuration.");
            }

            // Reached by Active, ExpiringSoon, NotYetValid, in-grace Expired and any other state,
            // but only when clock and scope both pass.
            return Allow();
        }

        /// <summary>Describe grace state for a result (for UI/flags). Never throws.</summary>
        public static LicenseGraceInfo DescribeGrace(LicenseValidationResult result, DateTime nowUtc, int graceDays = DefaultGraceDays)
        {
            if (result == null || result.State != LicenseState.Expired || result.Payload == null)
                return new LicenseGraceInfo(false, null, 0);

            DateTime now = ToUtc(nowUtc);
            // Example: 14 grace days after valid_until; with 3.5 days left, GraceDaysRemaining
            // rounds up to 4.
            DateTime graceEnd = ToUtc(result.Payload.ValidUntil).AddDays(Math.Max(0, graceDays));
            // At exactly graceEnd the grace is over and issuance blocks.
            bool inGrace = now < graceEnd;
            int daysRemaining = inGrace ? Math.Max(0, (int)Math.Ceiling((graceEnd - now).TotalDays)) : 0;
            return new LicenseGraceInfo(inGrace, graceEnd, daysRemaining);
        }

        private static LicenseEnforcementDecision Allow() =>
            new LicenseEnforcementDecision(false, "LICENSE_VALID", "License permits issuance.");

        private static DateTime ToUtc(DateTime dt)
        {
            return dt.Kind == DateTimeKind.Utc ? dt
                 : dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime()
                 : DateTime.SpecifyKind(dt, DateTimeKind.Utc); // treat Unspecified as UTC
        }
    }

    /// <summary>
    /// Block true refuses new issuance; Code is the stable identifier and Reason the human-readable
    /// text.
    /// </summary>
    public sealed record LicenseEnforcementDecision(bool Block, string Code, string Reason);

    /// <summary>
    /// GraceEndsUtc is null and the count 0 whenever the result is not an expired license with a
    /// payload.
    /// </summary>
    public sealed record LicenseGraceInfo(bool ExpiredInGrace, DateTime? GraceEndsUtc, int GraceDaysRemaining);
}
