/*
 * Checks that a stored fiscal receipt snapshot belongs to the coupon being printed. When a coupon
 * has no sealed snapshot, it also decides whether the coupon may take an audited historical
 * reprint or must be refused for manual review. Verify compares the coupon number, then the NUIKF
 * when the coupon has one, then the issue instant. It stops at the first disagreement and returns
 * a SnapshotProblem, or null when nothing disagrees. Decide uses a SnapshotBoundary, parsed from
 * UTC text and a recorder name, to tell coupons that predate the requirement apart from defects,
 * and HistoricalReprintAudit records each allowed historical reprint.
 */
using System.Globalization;

namespace CalneRel.Core.Fiscal.Document;

public static class SnapshotLinkage
{
    /// <summary>
    /// Largest allowed gap between the snapshot's stored ticks and the coupon's issue time; a gap
    /// of exactly one minute passes because the check below uses a strict greater-than.
    /// </summary>
    public static readonly TimeSpan IssueInstantTolerance = TimeSpan.FromMinutes(1);

    public static SnapshotProblem? Verify(FiscalReceiptSnapshot snapshot, CouponIdentity coupon)
    {
        if (snapshot == null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        if (coupon == null)
        {
            throw new ArgumentNullException(nameof(coupon));
        }

        // Both sides are trimmed before an ordinal, case-sensitive comparison, so two null numbers
        // count as equal but a null and a blank string do not.
        if (!string.Equals(snapshot.CouponNumber?.Trim(), coupon.CouponNumber?.Trim(), StringComparison.Ordinal))
        {
            return Mismatch($"the stored document is coupon {Show(snapshot.CouponNumber)} but this is coupon {Show(coupon.CouponNumber)}");
        }

        // The NUIKF is compared only when the coupon supplies one; a blank coupon NUIKF skips the
        // check even if the snapshot carries a value.
        if (!string.IsNullOrWhiteSpace(coupon.Nuikf))
        {
            if (!string.Equals(snapshot.Nuikf?.Trim(), coupon.Nuikf.Trim(), StringComparison.Ordinal))
            {
                return Mismatch($"the stored document carries NUIKF {Show(snapshot.Nuikf)} but this coupon's is {Show(coupon.Nuikf)}");
            }
        }

        // The time check is skipped when the coupon has no issue time or the stored tick text does
        // not parse as an integer, so an unreadable stored instant never causes a mismatch by
        // itself.
        if (coupon.IssuedAtLocal is { } issuedAtLocal && long.TryParse(snapshot.IssuedAtUtcTicks, NumberStyles.Integer, CultureInfo.InvariantCulture, out var snapshotIssuedAtUtcTicks))
        {
            // With true-UTC ticks the local time is shifted through the machine's time zone;
            // otherwise the wall-clock reading is only relabelled as UTC. Example: 14:00 local in
            // a UTC+1 zone gives 13:00 ticks in the first case and 14:00 ticks in the second.
            var ticksRecordedFromLocalInstant = snapshot.IssuedAtIsTrueUtc == true
                ? issuedAtLocal.ToUniversalTime().Ticks
                : DateTime.SpecifyKind(issuedAtLocal, DateTimeKind.Utc).Ticks;
            var apart = TimeSpan.FromTicks(Math.Abs(snapshotIssuedAtUtcTicks - ticksRecordedFromLocalInstant));
            if (apart > IssueInstantTolerance)
            {
                // TotalHours is shown to one decimal, so a 90-second gap reads as 0.0 hours even
                // though it fails.
                return Mismatch($"the stored document was issued {Format(snapshotIssuedAtUtcTicks)} but this coupon was issued {Format(ticksRecordedFromLocalInstant)} — {apart.TotalHours:0.0} hours apart");
            }
        }

        return null;
    }

    /// <summary>
    /// All three linkage failures share this field name and message frame, with only the detail
    /// differing.
    /// </summary>
    private static SnapshotProblem Mismatch(string detail) => new(
        "SnapshotLinkage",
        $"This coupon's stored fiscal document does not belong to it: {detail}. Nothing was printed. The coupon needs manual review — printing a document that belongs to a different sale would put false fiscal evidence on paper.");

    /// <summary>
    /// Null or blank values show as "(none)" so the message never shows an empty value.
    /// </summary>
    private static string Show(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "(none)" : value.Trim();

    /// <summary>
    /// Parsed ticks can be any long, including negative ones, and the DateTime constructor throws
    /// outside its range, so such values print as "(unreadable)" instead.
    /// </summary>
    private static string Format(long ticks) =>
        ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks
            ? "(unreadable)"
            : new DateTime(ticks, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Nuikf and IssuedAtLocal may be null, which makes Verify skip their checks.
    /// </summary>
    public sealed record CouponIdentity(string? CouponNumber, string? Nuikf, DateTime? IssuedAtLocal);
}

/// <summary>
/// The route Decide chose plus a user-facing reason, which is empty on the canonical route.
/// </summary>
public sealed record CouponRouteDecision(
    CouponRenderRoute Route,
    string Reason)
{
    public bool IsCanonical => Route == CouponRenderRoute.Canonical;

    public bool IsHistorical => Route == CouponRenderRoute.HistoricalLegacyReprint;

    public bool IsRefused => Route == CouponRenderRoute.RefusedManualReview;
}

public sealed record SnapshotBoundary(DateTime EffectiveUtc, string RecordedBy)
{
    /// <summary>
    /// Sentinel for an unknown boundary; MinValue with an empty recorder is never established.
    /// </summary>
    public static SnapshotBoundary None { get; } = new(DateTime.MinValue, "");

    /// <summary>
    /// Both a time after MinValue and a non-blank recorder are required, so a time with no recorder
    /// counts as no boundary.
    /// </summary>
    public bool IsEstablished => EffectiveUtc > DateTime.MinValue && !string.IsNullOrWhiteSpace(RecordedBy);

    public static SnapshotBoundary Parse(string? utcText, string? recordedBy)
    {
        if (string.IsNullOrWhiteSpace(utcText) || string.IsNullOrWhiteSpace(recordedBy))
        {
            return None;
        }

        // Text without an offset is taken as UTC and text with one is converted, so 12:00 written
        // with a +02:00 offset becomes 10:00 UTC; unparsable text silently yields None.
        if (!DateTime.TryParse(utcText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return None;
        }

        return new SnapshotBoundary(DateTime.SpecifyKind(parsed, DateTimeKind.Utc), recordedBy.Trim());
    }
}

public static class SnapshotRequirementPolicy
{
    public const string MissingSnapshotReason = "missing sealed receipt snapshot";

    /// <summary>
    /// Order matters: a sealed snapshot always wins, a first issue without one is refused, and a
    /// reprint needs an established boundary and a creation time strictly before it. createdUtc is
    /// compared by value regardless of Kind, so with a noon boundary a reprint created at 11:59
    /// goes historical and one at 12:00 is refused.
    /// </summary>
    public static CouponRouteDecision Decide(bool hasSealedSnapshot, DateTime createdUtc, SnapshotBoundary boundary, bool isReprint)
    {
        if (hasSealedSnapshot)
        {
            return new CouponRouteDecision(CouponRenderRoute.Canonical, "");
        }

        if (!isReprint)
        {
            return new CouponRouteDecision(
                CouponRenderRoute.RefusedManualReview,
                "This coupon has no sealed receipt snapshot, so it cannot be issued. It needs manual review — it must not be printed from a legacy layout.");
        }

        if (!boundary.IsEstablished)
        {
            return new CouponRouteDecision(
                CouponRenderRoute.RefusedManualReview,
                "This installation has no recorded snapshot boundary, so it cannot be established whether this coupon predates the requirement. It needs manual review.");
        }

        if (createdUtc >= boundary.EffectiveUtc)
        {
            return new CouponRouteDecision(
                CouponRenderRoute.RefusedManualReview,
                "This coupon was issued after the snapshot requirement took effect but carries no sealed snapshot (missing sealed receipt snapshot). That is a defect, not history. It needs manual review.");
        }

        return new CouponRouteDecision(
            CouponRenderRoute.HistoricalLegacyReprint,
            "This coupon predates the sealed-snapshot requirement. It may be reprinted through the restricted historical route, which is audited and never re-issues or re-fiscalizes.");
    }
}

/// <summary>
/// Audit entry for one historical reprint; Action and UiLabelKey are fixed identifiers for that
/// entry.
/// </summary>
public sealed record HistoricalReprintAudit(
    string TransactionNumber,
    string OperatorName,
    DateTime AtUtc,
    string Reason,
    string Renderer)
{
    public const string Action = "HISTORICAL_LEGACY_REPRINT";
    public const string UiLabelKey = "HistoricalLegacyReprint";

    /// <summary>
    /// Null strings become empty, and the reason is always the policy's missing-snapshot text;
    /// SpecifyKind relabels atUtc without converting it, so it must already be UTC.
    /// </summary>
    public static HistoricalReprintAudit For(string transactionNumber, string operatorName, DateTime atUtc, string renderer)
    {
        return new HistoricalReprintAudit(
            transactionNumber ?? "",
            operatorName ?? "",
            DateTime.SpecifyKind(atUtc, DateTimeKind.Utc),
            SnapshotRequirementPolicy.MissingSnapshotReason,
            renderer ?? "");
    }
}
