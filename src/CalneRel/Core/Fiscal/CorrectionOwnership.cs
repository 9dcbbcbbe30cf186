using System;
using System.Linq;

namespace CalneRel.Core.Fiscal;

/// <summary>
/// What a correction or cancellation is being attempted against, and what this device is.
///
/// Kept free of MAUI and of the database so that the whole decision matrix is reachable from a unit
/// test.
/// </summary>
public sealed record CorrectionOwnershipRequest(
    // The taxpayer scope the coupon was issued under.
    CorrectionScope OriginalScope,

    // The scope of the device attempting the correction.
    CorrectionScope DeviceScope,

    /// <summary>Invoices.submission_state of the original coupon, e.g. "Confirmed".</summary>
    string OriginalSubmissionState,

    /// <summary>
    /// Who, if anyone, has reserved this correction for this scope. <paramref name="Authority"/>
    /// decides whether its absence is "permitted on the local till" or "blocked".
    /// </summary>
    CloudCorrectionAuthorization CloudAuthorization,

    CorrectionAuthority Authority,

    /// <summary>
    /// The original coupon's CouponId, set only once ATK has confirmed it.
    /// </summary>
    string OriginalCouponId = null,

    /// <summary>
    /// Populated only after the administrator has accepted the policy's challenge. Its absence is the
    /// normal path; the policy never invents one.
    /// </summary>
    CorrectionLegacyOverride LegacyOverride = null,

    /// <summary>
    /// Whether this device's database holds an ORIGINAL issued invoice with exactly this NUI, unit
    /// number and POS.
    ///
    /// The caller verifies it; the policy never reads the database. Defaults to false so that
    /// forgetting to verify fails closed.
    /// </summary>
    bool OriginalIsIssued = false);

/// <summary>
/// Whether a correction may be transmitted, and if not, why.
/// </summary>
public sealed record CorrectionOwnershipDecision(
    bool Allowed,

    /// <summary>
    /// Stable UPPER_SNAKE_CASE identifier. The UI translates on this, never on
    /// <paramref name="Detail"/>.
    /// </summary>
    string Code = null,

    /// <summary>
    /// English, operator-facing, precise. Shown to a human on a till and written verbatim into the
    /// AUDIT row.
    /// </summary>
    string Detail = null)
{
    /// <summary>
    /// An allowed decision that rests on someone's authorization rather than on a row comparison.
    /// <paramref name="detail"/> must say whose judgement it is.
    /// </summary>
    public static CorrectionOwnershipDecision AllowAudited(string code, string detail) => new(true, code, detail);

    public static CorrectionOwnershipDecision Block(string code, string detail) => new(false, code, detail);

    public static readonly CorrectionOwnershipDecision Allow = new(true, null, null);
}

/// <summary>
/// The decision, as a pure function of everything a human can show an auditor.
///
/// A till can only vouch for what it actually issued. Written as a function so the policy lives in
/// one place and the test suite can execute it; the caller supplies the authorization it already has
/// and nothing else.
/// </summary>
public static class CorrectionOwnershipPolicy
{
    public static CorrectionOwnershipDecision Decide(CorrectionOwnershipRequest request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));

        var state = request.OriginalSubmissionState;
        // Ordinal and case-sensitive: "confirmed" or " Confirmed" does not count as confirmed and
        // falls through to the refusals below.
        var originalConfirmed = string.Equals(state, "Confirmed", StringComparison.Ordinal);

        // Only a confirmed coupon, or an original the caller has verified as issued while it is still
        // unsent, may be corrected. Every other state is refused with its own sentence.
        var originalWasIssued = originalConfirmed ||
                                (string.Equals(state, "NotSent", StringComparison.Ordinal) &&
                                 request.OriginalIsIssued);

        // Given the assignment above, this reduces to !originalWasIssued. A null state is refused
        // here, through the default arm, with "(not recorded)" as its description.
        if (!originalConfirmed && !originalWasIssued)
        {
            var reason = state switch
            {
                "SentUnconfirmed" =>
                    "The original coupon was transmitted but ATK never confirmed it, so it is unknown " +
                    "whether ATK holds it. It must be reconciled before it can be corrected — correcting " +
                    "it now could reference a coupon that does not exist.",
                "Rejected" =>
                    "ATK received the original coupon and refused it, so there is nothing to correct.",
                "NotSent" =>
                    "The original was never issued as a coupon, so there is nothing to correct.",
                _ => "The original coupon is '" + Describe(state) + "', which cannot be corrected."
            };

            return CorrectionOwnershipDecision.Block("CORRECTION_ORIGINAL_NOT_CONFIRMED", reason);
        }

        // A null scope becomes an all-blank one, so the blank checks below handle null and empty
        // the same way.
        var device = request.DeviceScope ?? new CorrectionScope("", "", "");
        var original = request.OriginalScope ?? new CorrectionScope("", "", "");

        // The device must know all three coordinates. Every later comparison trusts the device
        // side, and IdentityEquals never matches a blank.
        if (IsBlank(device.Nui) || IsBlank(device.UnitNumber) || IsBlank(device.Pastil))
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_SCOPE_DEVICE_UNKNOWN",
                "This device's fiscal scope (NUI, unit number, POS) is not fully configured, so it " +
                "cannot prove it owns the sale being corrected.");
        }

        // ── The taxpayer identity. Checked for every request, local or cloud-managed: no directive may
        // correct a coupon issued under a different NUI on this device.
        if (!IsBlank(original.Nui) && !IdentityEquals(original.Nui, device.Nui))
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_SCOPE_NUI_MISMATCH",
                $"The sale was issued under NUI '{original.Nui.Trim()}' and this device is " +
                $"'{device.Nui.Trim()}'. A coupon may only be corrected by the taxpayer that issued it.");
        }

        // The NUI check has already run, so cloud-managed installations still cannot cross
        // taxpayers. Unit and POS ownership are then taken from the reservation instead of the
        // original row.
        if (request.Authority == CorrectionAuthority.PlanetCloudManaged)
        {
            return DecideCloudReserved(request, device);
        }

        // A blank original coordinate is not a mismatch. It leads to the unproven-legacy path
        // below instead.
        var differentUnit = !IsBlank(original.UnitNumber) && !IdentityEquals(original.UnitNumber, device.UnitNumber);
        var differentPos = !IsBlank(original.Pastil) && !IdentityEquals(original.Pastil, device.Pastil);

        if (differentUnit || differentPos)
        {
            // If the unit and the POS both differ, the unit message wins, because it is the one
            // that points to Planet Cloud.
            if (!differentUnit)
            {
                return CorrectionOwnershipDecision.Block(
                    "CORRECTION_SCOPE_POS_MISMATCH",
                    $"The sale was issued on POS '{Describe(original.Pastil)}' and this is POS " +
                    $"'{device.Pastil.Trim()}'. There is no shared record of what has already been " +
                    "corrected, so only the issuing POS may correct it.");
            }

            return CorrectionOwnershipDecision.Block(
                "CORRECTION_SCOPE_UNIT_MISMATCH",
                $"The sale was issued by unit '{Describe(original.UnitNumber)}' and this device " +
                $"belongs to unit '{device.UnitNumber.Trim()}'. Only the issuing unit may " +
                "correct it; a correction from another unit needs Planet Cloud to reserve it.");
        }

        // The NUI was checked above, so these tests only ask whether each value was recorded. A
        // blank value means ownership is unproven, not that the sale is foreign.
        if (!IsBlank(original.Nui) && !IsBlank(original.UnitNumber) && !IsBlank(original.Pastil))
        {
            return CorrectionOwnershipDecision.Allow;
        }

        // This point is reached only when at least one of NUI, unit or POS is blank on the
        // original.
        return DecideUnprovenLegacy(request, original);
    }

    // The original did not record where it was issued, so this till cannot prove ownership from a row.
    // An administrator may authorize the correction as an exception, with evidence.
    private static CorrectionOwnershipDecision DecideUnprovenLegacy(CorrectionOwnershipRequest request, CorrectionScope original)
    {
        // The NUI is left out of this wording. A blank NUI is refused separately below, after the
        // override's presence is known.
        var missing = IsBlank(original.UnitNumber) && IsBlank(original.Pastil)
            ? "its issuing unit and POS"
            : IsBlank(original.UnitNumber)
                ? "its issuing unit"
                : "its issuing POS";

        // Checks run in a fixed order so that each refusal names the first missing fact: override,
        // NUI, CouponId, re-authentication, identities and reason, evidence, then evidence match.
        var legacyOverride = request.LegacyOverride;
        if (legacyOverride is null)
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_SCOPE_UNPROVEN_LEGACY",
                "The original coupon does not record " + missing + ", so it cannot be proven " +
                "that this till issued it. An administrator may authorize this correction as an exception.");
        }

        if (IsBlank(original.Nui))
        {
            // The unit and POS can be vouched for by a person; the NUI cannot, because without it the
            // coupon may belong to a different business entirely and no local record can say otherwise.
            // Checked before the CouponId so the refusal names the one fact an administrator cannot
            // establish on this till.
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_LEGACY_OVERRIDE_NOT_PERMITTED",
                "The original coupon does not record which taxpayer issued it. That cannot be authorized " +
                "locally — without a provable NUI the coupon may belong to another business.");
        }

        if (IsBlank(request.OriginalCouponId))
        {
            // An override must be tied to a specific, confirmed coupon.
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_LEGACY_OVERRIDE_NOT_PERMITTED",
                "The original coupon has no CouponId to identify it by, so an override cannot be tied " +
                "to a specific coupon.");
        }

        if (!legacyOverride.ReauthenticatedAtUtc.HasValue)
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_LEGACY_OVERRIDE_INCOMPLETE",
                "The administrator did not re-authenticate for this correction.");
        }

        if (IsBlank(legacyOverride.AdministratorId) || IsBlank(legacyOverride.OperatorId) || IsBlank(legacyOverride.Reason))
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_LEGACY_OVERRIDE_INCOMPLETE",
                "An override records the administrator, the operator and an explicit reason. " +
                "One of them is missing.");
        }

        // The evidence kind and its reference must both be present. A kind with no reference gives
        // the auditor nothing to check.
        if (legacyOverride.Evidence == CorrectionEvidenceKind.None || IsBlank(legacyOverride.EvidenceReference))
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_LEGACY_OVERRIDE_INCOMPLETE",
                "Evidence of the original coupon is required: its printed CouponId, its citizen QR, or a " +
                "verification in ATK's portal.");
        }

        // Check the CouponId evidence ITSELF names the right coupon. Mere presence is not enough: the
        // audit row must not be able to assert something the records contradict.
        if (legacyOverride.Evidence == CorrectionEvidenceKind.PrintedCouponId &&
            !string.Equals(legacyOverride.EvidenceReference.Trim(), request.OriginalCouponId.Trim(), StringComparison.Ordinal))
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_LEGACY_OVERRIDE_NOT_PERMITTED",
                $"The CouponId presented as evidence ('{legacyOverride.EvidenceReference.Trim()}') is not the " +
                $"coupon being corrected ('{request.OriginalCouponId.Trim()}').");
        }

        // The Detail goes verbatim into the audit row, so it names the administrator, the
        // operator, the evidence and the reason that made the exception.
        return CorrectionOwnershipDecision.AllowAudited(
            "CORRECTION_SCOPE_UNPROVEN_OVERRIDE",
            $"Administrator '{legacyOverride.AdministratorId.Trim()}' authorized correcting coupon " +
            $"'{request.OriginalCouponId.Trim()}', which does not record {missing}. " +
            $"Operator: '{legacyOverride.OperatorId.Trim()}'. Evidence: {legacyOverride.Evidence} " +
            $"'{legacyOverride.EvidenceReference.Trim()}'. Reason: {legacyOverride.Reason.Trim()}");
    }

    private static CorrectionOwnershipDecision DecideCloudReserved(CorrectionOwnershipRequest request, CorrectionScope device)
    {
        var authorization = request.CloudAuthorization;
        // Verified is set by the caller. An unverified reservation is treated exactly like a
        // missing one, even on the issuing till.
        if (authorization is null || !authorization.Verified)
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_CLOUD_AUTHORIZATION_REQUIRED",
                "Planet Cloud manages this installation's corrections, so every cancellation and return " +
                "needs a reservation it has issued and this device has verified — including on the till " +
                "that made the sale. Naming the original coupon is not an authorization.");
        }

        // This check repeats the NUI check done in Decide, but against the authorization, so a
        // reservation issued for another taxpayer cannot be used here.
        if (!IdentityEquals(authorization.Nui, device.Nui))
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_SCOPE_NUI_MISMATCH",
                $"The authorization is issued for NUI '{Describe(authorization.Nui)}' and this device " +
                $"is '{device.Nui.Trim()}'.");
        }

        // The reservation must be for THIS coupon.
        if (IsBlank(request.OriginalCouponId) ||
            !string.Equals((authorization.OriginalCouponId ?? "").Trim(), request.OriginalCouponId.Trim(), StringComparison.Ordinal))
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_CLOUD_AUTHORIZATION_COUPON_MISMATCH",
                $"The authorization is for coupon '{Describe(authorization.OriginalCouponId)}', but " +
                $"the sale being corrected is '{Describe(request.OriginalCouponId)}'.");
        }

        // The reservation must be addressed to THIS till, not merely to the shop. Without this check a
        // till in another unit or on another POS could consume a reservation Planet Cloud issued to
        // someone else.
        if (!IdentityEquals(authorization.DestinationUnitNumber, device.UnitNumber) ||
            !IdentityEquals(authorization.DestinationPastil, device.Pastil))
        {
            return CorrectionOwnershipDecision.Block(
                "CORRECTION_CLOUD_AUTHORIZATION_SCOPE_MISMATCH",
                $"The authorization reserves this correction for unit " +
                $"'{Describe(authorization.DestinationUnitNumber)}' / POS " +
                $"'{Describe(authorization.DestinationPastil)}', but this device is unit " +
                $"'{device.UnitNumber.Trim()}' / POS '{device.Pastil.Trim()}'.");
        }

        // The coupon is described from the authorization. The check above proved it equals the
        // request's CouponId once both are trimmed.
        return CorrectionOwnershipDecision.AllowAudited(
            "CORRECTION_CLOUD_AUTHORIZED",
            "Correction of coupon '" + Describe(authorization.OriginalCouponId) +
            "' authorized and reserved by Planet Cloud for this till.");
    }

    private static bool IsBlank(string value) => string.IsNullOrWhiteSpace(value);

    private static string Describe(string value) =>
        string.IsNullOrWhiteSpace(value) ? "(not recorded)" : value.Trim();

    /// <summary>
    /// Whether two fiscal coordinates name the same place.
    ///
    /// Values are trimmed; a blank side never matches. Two pure decimal values are compared
    /// numerically, so "0012740" and "12740" are equal; anything else is compared case-insensitively.
    /// </summary>
    private static bool IdentityEquals(string left, string right)
    {
        var l = (left ?? "").Trim();
        var r = (right ?? "").Trim();

        // A blank side never matches, not even another blank. A missing coordinate can never count
        // as proof of ownership.
        if (l.Length == 0 || r.Length == 0) return false;

        // Compared numerically only when BOTH sides are pure ASCII decimal and fit ulong.
        if (l.All(char.IsAsciiDigit) && r.All(char.IsAsciiDigit) &&
            ulong.TryParse(l, System.Globalization.NumberStyles.None,
                           System.Globalization.CultureInfo.InvariantCulture, out var li) &&
            ulong.TryParse(r, System.Globalization.NumberStyles.None,
                           System.Globalization.CultureInfo.InvariantCulture, out var ri))
        {
            return li == ri;
        }

        return string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The wire convention for a coupon's TOTLAMT.
///
/// A corrective invoice is stored with a negative amount, but it is transmitted as its magnitude;
/// the sign is conveyed by the document type.
/// </summary>
public static class CorrectionWirePolicy
{
    /// <summary>
    /// |stored| for a correction, the stored amount itself for a sale.
    /// </summary>
    public static long Amount(long storedAmount, bool isCorrection)
    {
        if (!isCorrection) return storedAmount;

        // Math.Abs(long.MinValue) throws, because its magnitude does not fit in a long. This check
        // throws first, with a message that names the correction.
        if (storedAmount == long.MinValue) throw new System.OverflowException(
            "A correction amount cannot be converted to a wire magnitude.");

        // Example: a stored -1500 is sent as 1500, and the document type carries the sign. A
        // positive stored correction is sent unchanged.
        return System.Math.Abs(storedAmount);
    }
}
