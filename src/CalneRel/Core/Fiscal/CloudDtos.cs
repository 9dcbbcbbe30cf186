/*
 * Immutable records for a fiscal correction request, with each property bound to a camelCase JSON
 * name through System.Text.Json attributes. The envelope points at the original coupon and carries
 * the correction lines and the reservation, expiry, idempotency and signature fields.
 */
using System.Text.Json.Serialization;

namespace CalneRel.Core.Fiscal;

/// <summary>
/// Quantity is a string, so it is written to JSON as a quoted value holding whatever text the
/// caller supplied.
/// </summary>
public sealed record CloudCorrectionLine(
    [property: JsonPropertyName("originalLineId")] string OriginalLineId,
    [property: JsonPropertyName("quantity")] string Quantity);

/// <summary>
/// ReservationVersion is the only numeric field. Every other value, the expiry timestamp included,
/// is serialized as text.
/// </summary>
public sealed record CloudCorrectionEnvelope(
    [property: JsonPropertyName("schemaVersion")] string SchemaVersion,
    [property: JsonPropertyName("tenantNui")] string TenantNui,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("originalCouponId")] string OriginalCouponId,
    [property: JsonPropertyName("originalSourceSystem")] string OriginalSourceSystem,
    [property: JsonPropertyName("originalSourceInstanceId")] string OriginalSourceInstanceId,
    [property: JsonPropertyName("originalSourceDocumentId")] string OriginalSourceDocumentId,
    [property: JsonPropertyName("destinationUnitNumber")] string DestinationUnitNumber,
    [property: JsonPropertyName("destinationPastil")] string DestinationPastil,
    [property: JsonPropertyName("lines")] IReadOnlyList<CloudCorrectionLine> Lines,
    [property: JsonPropertyName("totalsHash")] string TotalsHash,
    [property: JsonPropertyName("reservationId")] string ReservationId,
    [property: JsonPropertyName("reservationVersion")] long ReservationVersion,
    [property: JsonPropertyName("expiresAtUtc")] string ExpiresAtUtc,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("signature")] string Signature);
