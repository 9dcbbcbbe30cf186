using System.Text.Json;
using System.Text.Json.Serialization;
using CalneRel.Core.Connector;

namespace CalneRel.Services.Connector;

/// <summary>
/// Just enough of the command envelope to route on: the operation, the deduplication key, and
/// the per-envelope result mode.
/// </summary>
public readonly record struct ConnectorCommandEnvelope(string? Operation, string? MessageId, string? ResultMode);

/// <summary>
/// Routes a protocol v1 command body to the accept path that owns its operation. It also
/// decides the accept-time delivery from the transport and the per-envelope result mode
/// (<see cref="ConnectorResultDelivery"/>).
/// </summary>
public sealed class ConnectorCommandRouter
{
    /// <summary>
    /// Case-insensitive names accept any casing of a property, while the Disallow setting still
    /// rejects extra members. This is stricter than Peek, which ignores unknown fields.
    /// </summary>
    private static readonly JsonSerializerOptions ParseOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        // Any unmapped member is a contract defect and fails deserialisation.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    private readonly IIntegrationProcessor saleProcessor;
    private readonly ICorrectionProcessor? correctionProcessor;

    public ConnectorCommandRouter(IIntegrationProcessor sale, ICorrectionProcessor? correction)
    {
        saleProcessor = sale;
        correctionProcessor = correction;
    }

    /// <summary>Lenient, case-insensitive envelope peek of the operation, the deduplication key
    /// and the result mode. Missing or non-string fields come back <c>null</c>. A non-object
    /// root yields an empty envelope. Malformed JSON propagates as
    /// <see cref="System.Text.Json.JsonException"/>.</summary>
    public static ConnectorCommandEnvelope Peek(byte[] body)
    {
        // Malformed JSON throws out of AcceptAsync, so the caller must handle JsonException; it
        // does not become a validation rejection.
        using var doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // A non-object root peeks as all-null, which resolves the default result mode and then
        // rejects as OPERATION_MISSING.
        if (root.ValueKind != JsonValueKind.Object)
            return default;

        return new ConnectorCommandEnvelope(
            ReadString(root, "operation"),
            ReadString(root, "messageId"),
            ReadString(root, "resultMode"));
    }

    /// <summary>Lenient envelope peek of just the result mode. Blank input, malformed JSON or a
    /// non-object root yields <c>null</c>.</summary>
    public static string? PeekResultMode(string? commandJson)
    {
        if (string.IsNullOrWhiteSpace(commandJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(commandJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? ReadString(doc.RootElement, "resultMode")
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes, validates and stages the command envelope. The delivery mode is derived from the
    /// supplied <paramref name="transport"/> and the inbound result mode
    /// (<see cref="ConnectorResultDelivery.Resolve"/>). A result mode that is not accepted is
    /// rejected as a validation error.
    /// </summary>
    public async Task<ConnectorAcceptResult> AcceptAsync(
        byte[] body, ReferenceDataSnapshot referenceData, DateTime receivedAtUtc,
        string transport, CancellationToken ct = default)
    {
        ConnectorCommandEnvelope envelope = Peek(body);
        // The result mode is checked before the operation, so an invalid mode rejects even an
        // unsupported or missing operation.
        ConnectorResultModeDecision decision = ConnectorResultDelivery.Resolve(transport, envelope.ResultMode);
        if (!decision.IsAccepted)
        {
            return new ConnectorAcceptResult(
                ConnectorAcceptStatus.RejectedValidation, null, new[] { decision.Error! });
        }

        ConnectorDelivery delivery = ConnectorDelivery.Resolved(transport, decision.Mode);
        // The operation is matched on a trimmed upper-case copy, so " sale " routes as SALE.
        string op = (envelope.Operation ?? "").Trim().ToUpperInvariant();
        switch (op)
        {
            case "SALE":
            {
                // A JSON null body deserialises to null and gets COMMAND_NULL rather than an
                // exception.
                var sale = JsonSerializer.Deserialize<SaleCommandV1>(body, ParseOptions);
                return sale is null
                    ? EmptyReject("SALE")
                    : await saleProcessor.AcceptAsync(sale, referenceData, receivedAtUtc, delivery, ct);
            }

            case "RETURN":
            {
                // Corrections are optional. Without a processor, RETURN and CANCEL are rejected
                // exactly like unknown operations.
                if (correctionProcessor is null)
                    return Unsupported(op);
                var ret = JsonSerializer.Deserialize<ReturnCommandV1>(body, ParseOptions);
                return ret is null
                    ? EmptyReject("RETURN")
                    : await correctionProcessor.AcceptAsync(ret, CorrectionRefVersion(referenceData), receivedAtUtc, delivery, ct);
            }

            case "CANCEL":
            {
                if (correctionProcessor is null)
                    return Unsupported(op);
                var cancel = JsonSerializer.Deserialize<CancelCommandV1>(body, ParseOptions);
                return cancel is null
                    ? EmptyReject("CANCEL")
                    : await correctionProcessor.AcceptAsync(cancel, CorrectionRefVersion(referenceData), receivedAtUtc, delivery, ct);
            }

            case "":
                return Reject("OPERATION_MISSING", "operation is required.");

            default:
                return Unsupported(op);
        }
    }

    /// <summary>Drives a previously staged inbox row to its final state, dispatching on the
    /// operation persisted at accept time. An operation without a processor yields a failed
    /// result.</summary>
    public Task<ConnectorProcessResult> ProcessPendingAsync(int inboxId, string operation, CancellationToken ct = default)
    {
        // Stored operations are compared ordinally, so they must already be upper-case as
        // normalised at accept time.
        if (string.Equals(operation, "SALE", StringComparison.Ordinal))
            return saleProcessor.ProcessPendingAsync(inboxId, ct);
        if (correctionProcessor is not null
            && (string.Equals(operation, "RETURN", StringComparison.Ordinal)
                || string.Equals(operation, "CANCEL", StringComparison.Ordinal)))
        {
            return correctionProcessor.ProcessPendingAsync(inboxId, ct);
        }

        return Task.FromResult(new ConnectorProcessResult(
            ConnectorProcessStatus.Failed, null, false, null,
            "OPERATION_UNSUPPORTED", "No processor for stored operation '" + operation + "'.", null));
    }

    private static string? CorrectionRefVersion(ReferenceDataSnapshot referenceData)
        => string.IsNullOrWhiteSpace(referenceData?.Version) ? "REFDATA_NA" : referenceData!.Version;

    private static string? ReadString(JsonElement obj, string name)
    {
        // The first case-insensitive match wins. A duplicate name in another casing is ignored,
        // and a non-string value yields null without looking further.
        foreach (JsonProperty prop in obj.EnumerateObject())
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                return prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : null;
        return null;
    }

    private static ConnectorAcceptResult Unsupported(string op)
        => Reject("OPERATION_UNSUPPORTED", "operation '" + op + "' is not supported by the connector.");

    private static ConnectorAcceptResult EmptyReject(string op)
        => Reject("COMMAND_NULL", "The JSON document did not contain a " + op + " command.");

    private static ConnectorAcceptResult Reject(string code, string message)
        => new(ConnectorAcceptStatus.RejectedValidation, null, new[] { new ValidationError(code, message, "operation") });
}
