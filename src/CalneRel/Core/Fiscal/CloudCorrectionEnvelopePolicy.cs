using System.Globalization;
using System.Text;
using CalneRel.Core.Connector;

namespace CalneRel.Core.Fiscal;

/// <summary>
/// Pure logic for the cloud correction authorisation block: protocol-level
/// validation, canonical content and hash, and conversion into a
/// <see cref="CloudCorrectionAuthorization"/>.
///
/// The tenant check and the signature verification are separate signals:
/// <see cref="ToAuthorization"/> takes a flag verified elsewhere and performs no
/// operator check.
/// </summary>
public static class CloudCorrectionEnvelopePolicy
{
    public const string CurrentSchemaVersion = "1.0";

    /// <summary>
    /// Validates the cloud block's protocol-level constraints. Tenant/destination
    /// matching and expiry are checked separately from the cryptogram itself.
    /// </summary>
    public static IReadOnlyList<ValidationError> Validate(
        CloudCorrectionEnvelope envelope,
        string tenantNui,
        string destinationUnitNumber,
        string destinationPastil,
        DateTime nowUtc)
    {
        // Every failing check adds its own error rather than stopping at the first, so the caller
        // sees all problems at once. A null envelope is the only early return.
        var errors = new List<ValidationError>();
        if (envelope is null)
        {
            errors.Add(new ValidationError("CLOUD_AUTH_NULL", "No authorization was supplied.", null));
            return errors;
        }
        if (!string.Equals(envelope.SchemaVersion, CurrentSchemaVersion, StringComparison.Ordinal))
            errors.Add(new ValidationError("CLOUD_AUTH_SCHEMA_VERSION_INVALID",
                "schemaVersion must be exactly '1.0'.", "schemaVersion"));

        // A block issued for a different tenant than the taxpayer's own is rejected.
        if (string.IsNullOrWhiteSpace(envelope.TenantNui))
            errors.Add(new ValidationError("CLOUD_AUTH_TENANT_MISSING", "The tenant NUI is required.", "tenantNui"));
        else if (!Same(envelope.TenantNui, tenantNui))
            errors.Add(new ValidationError("CLOUD_AUTH_TENANT_MISMATCH",
                "The authorization is issued for a different taxpayer.", "tenantNui"));

        if (envelope.Operation != "CANCEL"
            && envelope.Operation != "RETURN")
            errors.Add(new ValidationError("CLOUD_AUTH_OPERATION_INVALID",
                "operation must be CANCEL or RETURN.", "operation"));

        // The original coupon id must be a canonical unsigned decimal; zero is rejected.
        if (!CouponIdentityNumber.IsCanonical(envelope.OriginalCouponId) || envelope.OriginalCouponId == "0")
            errors.Add(new ValidationError("CLOUD_AUTH_ORIGINAL_COUPON_ID_INVALID",
                "originalCouponId must be a canonical unsigned CouponId.", "originalCouponId"));

        if (string.IsNullOrWhiteSpace(envelope.OriginalSourceSystem)
            || string.IsNullOrWhiteSpace(envelope.OriginalSourceInstanceId)
            || string.IsNullOrWhiteSpace(envelope.OriginalSourceDocumentId))
            errors.Add(new ValidationError("CLOUD_AUTH_ORIGINAL_SOURCE_MISSING",
                "The original sale's three-part source identity is required.", "originalSource"));

        if (string.IsNullOrWhiteSpace(envelope.DestinationUnitNumber)
            || string.IsNullOrWhiteSpace(envelope.DestinationPastil))
            errors.Add(new ValidationError("CLOUD_AUTH_DESTINATION_MISSING",
                "The destination unit and POS are required.", "destination"));
        else if (!Same(envelope.DestinationUnitNumber, destinationUnitNumber)
                 || !Same(envelope.DestinationPastil, destinationPastil))
            errors.Add(new ValidationError("CLOUD_AUTH_DESTINATION_MISMATCH",
                "The authorization reserves this correction for a different till.", "destination"));

        // A null line list is treated as empty, so a CANCEL with null lines passes, and a RETURN
        // with null lines gets the "at least one line" error.
        var lines = envelope.Lines ?? [];
        if (string.Equals(envelope.Operation, "RETURN", StringComparison.Ordinal))
        {
            if (lines.Count == 0)
                errors.Add(new ValidationError("CLOUD_AUTH_LINES_INVALID",
                    "A RETURN authorization must name at least one line.", "lines"));
            else if (lines.Any(l => string.IsNullOrWhiteSpace(l.OriginalLineId) || !IsPositive(l.Quantity)))
                errors.Add(new ValidationError("CLOUD_AUTH_LINES_INVALID",
                    "Every line needs an originalLineId and a quantity greater than zero.", "lines"));
        }
        else if (lines.Count > 0)
        {
            // A CANCEL authorization cancels the whole sale and names no lines.
            errors.Add(new ValidationError("CLOUD_AUTH_LINES_INVALID",
                "A CANCEL authorization cancels the whole sale and must not name lines.", "lines"));
        }

        if (string.IsNullOrWhiteSpace(envelope.TotalsHash))
            errors.Add(new ValidationError("CLOUD_AUTH_TOTALS_HASH_MISSING",
                "The original's totals/VAT snapshot hash is required.", "totalsHash"));

        // Reservation versions start at 1, so zero or negative values count as missing.
        if (string.IsNullOrWhiteSpace(envelope.ReservationId) || envelope.ReservationVersion < 1)
            errors.Add(new ValidationError("CLOUD_AUTH_RESERVATION_MISSING",
                "A reservation id and a version of at least 1 are required.", "reservation"));

        // Timestamps without an offset are taken as UTC, and those with an offset are converted to
        // UTC. Expiry exactly at nowUtc already counts as expired. nowUtc is assumed to be UTC
        // because it is compared as-is.
        if (!TryParseUtc(envelope.ExpiresAtUtc, out var expiresUtc))
            errors.Add(new ValidationError("CLOUD_AUTH_EXPIRY_INVALID",
                "expiresAtUtc must be an ISO-8601 UTC timestamp.", "expiresAtUtc"));
        else if (expiresUtc <= nowUtc)
            errors.Add(new ValidationError("CLOUD_AUTH_EXPIRED", "The authorization has expired.", "expiresAtUtc"));

        if (string.IsNullOrWhiteSpace(envelope.IdempotencyKey))
            errors.Add(new ValidationError("CLOUD_AUTH_IDEMPOTENCY_KEY_MISSING",
                "An idempotency key is required.", "idempotencyKey"));

        // Only the signature's presence is checked here; verification happens elsewhere and
        // reaches ToAuthorization as a flag.
        if (string.IsNullOrWhiteSpace(envelope.Signature))
            errors.Add(new ValidationError("CLOUD_AUTH_SIGNATURE_MISSING",
                "The Nordvale Cloud signature is required.", "signature"));

        return errors;
    }

    /// <summary>
    /// The cloud block's canonical content: the domain tag, the tenant NUI, the
    /// upper-cased operation, the remaining fields, the reservation version, the
    /// expiry and idempotency key, then the line count and per-line
    /// (original line id, normalised quantity) pairs, each value appended with
    /// <see cref="CanonicalEncoding.AppendToken"/>.
    /// </summary>
    public static string CanonicalContent(CloudCorrectionEnvelope envelope)
    {
        if (envelope is null) throw new ArgumentNullException(nameof(envelope));
        var sb = new StringBuilder();
        // Domain tag first, so this hash cannot equal the hash of any other block type whose
        // remaining fields happen to coincide. Changing the tag, the field order or the encoding
        // changes every hash, so issuer and verifier must agree on it.
        Append("TELRADOR.Cloud.CORRECTION_AUTHORIZATION/1.0", sb);
        Append(envelope.TenantNui, sb);
        // Operation is upper-cased here, but Validate compares it case-sensitively. A lower-case
        // operation fails validation even though it would hash the same as its upper-case form.
        CanonicalEncoding.AppendToken(sb, CanonicalEncoding.Upper(envelope.Operation));
        Append(envelope.OriginalCouponId, sb);
        Append(envelope.OriginalSourceSystem, sb);
        Append(envelope.OriginalSourceInstanceId, sb);
        Append(envelope.OriginalSourceDocumentId, sb);
        Append(envelope.DestinationUnitNumber, sb);
        Append(envelope.DestinationPastil, sb);
        Append(envelope.TotalsHash, sb);
        Append(envelope.ReservationId, sb);
        // Numbers are formatted with the invariant culture so the canonical content does not vary
        // with the device locale.
        Append(envelope.ReservationVersion.ToString(CultureInfo.InvariantCulture), sb);
        Append(envelope.ExpiresAtUtc, sb);
        Append(envelope.IdempotencyKey, sb);
        var lines = envelope.Lines ?? [];
        // The line count goes in before the lines, so that line tokens cannot be confused with the
        // fixed fields and no pair can be shifted between the two.
        Append(lines.Count.ToString(CultureInfo.InvariantCulture), sb);
        foreach (var line in lines)
        {
            Append(line.OriginalLineId, sb);
            // The quantity is bound into the hash too, in normalised decimal form.
            CanonicalEncoding.AppendToken(sb, CanonicalEncoding.NormalizeDecimal(line.Quantity));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Hex SHA-256 of the canonical content.
    /// </summary>
    public static string CanonicalSha256Hex(CloudCorrectionEnvelope envelope)
        => CanonicalEncoding.Sha256Hex(CanonicalContent(envelope));

    /// <summary>
    /// Builds the connector-facing authorisation from a block whose cryptogram and
    /// tenant have been verified elsewhere. No operator check is performed here.
    /// </summary>
    public static CloudCorrectionAuthorization ToAuthorization(
        CloudCorrectionEnvelope envelope, bool signatureVerified)
        => new(
            Nui: envelope.TenantNui ?? "",
            OriginalCouponId: envelope.OriginalCouponId ?? "",
            DestinationUnitNumber: envelope.DestinationUnitNumber ?? "",
            DestinationPastil: envelope.DestinationPastil ?? "",
            Verified: signatureVerified);

    /// <summary>
    /// Trimmed and case-insensitive, and false if either side is blank. A blank caller-side tenant
    /// or till therefore always produces a mismatch, never a match.
    /// </summary>
    private static bool Same(string left, string right)
        => !string.IsNullOrWhiteSpace(left)
           && !string.IsNullOrWhiteSpace(right)
           && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool IsPositive(string quantity)
        => decimal.TryParse(quantity, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
           && value > 0;

    /// <summary>
    /// utc is reset so a blank input yields default without calling TryParse.
    /// </summary>
    private static bool TryParseUtc(string? text, out DateTime utc)
    {
        utc = default;
        return !string.IsNullOrWhiteSpace(text)
               && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
    }

    private static void Append(string? value, StringBuilder sb)
        => CanonicalEncoding.AppendToken(sb, CanonicalEncoding.Text(value));
}
