/*
 * Turns authenticated HTTP requests into connector command, handshake and result-query answers,
 * each serialized as a compact JSON body with an HTTP status. Each entry point runs its checks
 * cheapest first (method, content type, declared size, actual body size), then the token check,
 * and only then touches reference data, the router or the optional services. A SALE body is
 * accepted through the router, processed at once, optionally stored as a PDF artifact, recorded in
 * the result pipeline and mapped to a status. The result-recording, artifact and capability
 * services are optional: a missing artifact sink or result pipeline only drops that step during a
 * SALE, while a missing result pipeline or capability observer turns its query or handshake
 * endpoint into a 501.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Authenticated HTTP intake for connector commands. Transport checks run first, then the
/// command is accepted through the router and processed synchronously; the answer maps the
/// processing outcome to an HTTP status and a JSON body.
/// </summary>
public sealed class ConnectorHttpIntake : IConnectorHttpIntake
{
    /// <summary>
    /// Header holding the shared secret; TokenMatches finds it by case-insensitive name and
    /// compares its UTF-8 bytes with the configured token.
    /// </summary>
    public const string TokenHeader = "X-TELRADOR-Token";

    /// <summary>
    /// Sender system and instance headers. For a handshake both must be present and match the
    /// handshake body; result queries pass them on to the capability observer.
    /// </summary>
    public const string SourceSystemHeader = "X-TELRADOR-Source-System";
    public const string SourceInstanceHeader = "X-TELRADOR-Source-Instance";

    /// <summary>Declared-size gate checked before reading the body.</summary>
    public const long MaxBodyBytes = 1024 * 1024;

    /// <summary>
    /// Shared by every response writer; null properties are left out, so optional fields appear
    /// only when set. No naming policy is set, so properties keep their declared PascalCase names.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// Lets the handshake body use any casing of the property names, for example "schemaVersion" or
    /// "SchemaVersion".
    /// </summary>
    private static readonly JsonSerializerOptions HandshakeJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Handshake body shape; every property is nullable, so absent fields arrive as null and are
    /// checked or defaulted to "" later.
    /// </summary>
    private sealed class ConnectorHandshakeV1
    {
        public string? SchemaVersion { get; set; }
        public string? SourceSystem { get; set; }
        public string? SourceInstanceId { get; set; }
        public string? ResultCapability { get; set; }
    }

    /// <summary>
    /// Built in the constructor, not injected, and used for both accepting and processing commands.
    /// </summary>
    private readonly ConnectorCommandRouter _router;
    private readonly IConnectorReferenceDataProvider _referenceDataProvider;
    private readonly IConnectorHttpAuthTokenProvider _tokenProvider;
    /// <summary>
    /// Optional; when null, PDF artifacts from processing are not stored.
    /// </summary>
    private readonly IConnectorArtifactSink? _artifactSink;
    /// <summary>
    /// Optional; when null, nothing is recorded, responses carry no Result or ResultPath, and
    /// result queries answer 501.
    /// </summary>
    private readonly IConnectorResultService? _results;
    /// <summary>
    /// Optional; when null, handshakes answer 501 and result queries skip the observation step.
    /// </summary>
    private readonly IConnectorCapabilityObserver? _capabilityObserver;

    public ConnectorHttpIntake(
        IIntegrationProcessor processor,
        IConnectorReferenceDataProvider referenceDataProvider,
        IConnectorHttpAuthTokenProvider tokenProvider,
        ICorrectionProcessor? correctionProcessor = null,
        IConnectorArtifactSink? artifactSink = null,
        IConnectorResultService? resultService = null,
        IConnectorCapabilityObserver? capabilityObserver = null)
    {
        _referenceDataProvider = referenceDataProvider;
        _tokenProvider = tokenProvider;
        // The correction processor may be null; the router receives it as given.
        _router = new ConnectorCommandRouter(processor, correctionProcessor);
        _artifactSink = artifactSink;
        _results = resultService;
        _capabilityObserver = capabilityObserver;
    }

    /// <summary>
    /// True only when the provider returns a token that is not null, empty or whitespace; the same
    /// test makes CheckAuthAsync answer 403.
    /// </summary>
    public async Task<bool> IsConfiguredAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return !string.IsNullOrWhiteSpace(await _tokenProvider.GetConfiguredTokenAsync(ct));
    }

    /// <summary>
    /// Header-only gate: the null-coalescing chain returns the first failing check's response, and
    /// the token lookup is awaited only if method, content type and declared size all pass. A null
    /// result means the request may go on.
    /// </summary>
    public async Task<ConnectorHttpResponse> PreflightAsync(
        string method,
        string? contentType,
        long declaredContentLength,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken ct = default) =>
        CheckMethod(method)
        ?? CheckContentType(contentType)
        ?? CheckDeclaredSize(declaredContentLength)
        ?? await CheckAuthAsync(headers, ct);

    public async Task<ConnectorHttpResponse> HandleSaleAsync(ConnectorHttpRequest request, CancellationToken ct = default)
    {
        var preAuth = CheckMethod(request.Method)
            ?? CheckContentType(request.ContentType)
            ?? CheckDeclaredSize(request.ContentLength);
        if (preAuth is not null) return preAuth;
        // Defense in depth for direct callers that bypass the declared Content-Length gate.
        if (request.Body.Length == 0) return Error(400, "EmptyBody", "Request body was empty.");
        // Body exactly 1,048,576 bytes long passes; one byte more gives 413.
        if (request.Body.Length > MaxBodyBytes) return Error(413, "PayloadTooLarge", $"Request body exceeds the {MaxBodyBytes}-byte connector limit.");

        // Authentication runs after the size checks, so an oversized or empty request is refused
        // with 413 or 400 before the token provider is asked.
        var auth = await CheckAuthAsync(request.Headers, ct);
        if (auth is not null) return auth;

        // The snapshot is fetched before accepting so the router validates against one consistent
        // set of reference data.
        var snapshot = await _referenceDataProvider.GetSnapshotAsync(ct);
        ConnectorAcceptResult accepted;
        try
        {
            // Accept time is taken here in UTC and the channel is fixed to "HTTP"; the router
            // decides between accepted, replay, conflict and validation rejection.
            accepted = await _router.AcceptAsync(request.Body, snapshot, DateTime.UtcNow, "HTTP", ct);
        }
        catch (JsonException jex)
        {
            // Only a JsonException from the router becomes a 400; other exceptions propagate to
            // the caller.
            return Error(400, "Validation", "Malformed JSON: " + jex.Message);
        }

        // Best-effort identity for delivery reports (rejections have no inbox row).
        var envelope = ConnectorCommandRouter.Peek(request.Body);
        // An absent messageId becomes "", so result recording always receives a non-null string.
        var deliveryMessageId = (envelope.MessageId ?? "").Trim();
        // Effective report mode for this request: body mode when present (the router just
        // validated it), otherwise the transport default. ATK/fiscal facts are identical in
        // every mode; this only decides whether the full connector result is embedded.
        var effectiveMode = ConnectorResultDelivery.Resolve("HTTP", envelope.ResultMode);
        // If the body's mode does not resolve, the transport default is used, so a bad mode never
        // blocks the answer.
        var carriesFullResult = ConnectorResultDelivery.CarriesFullResult(
            effectiveMode.IsAccepted ? effectiveMode.Mode : ConnectorResultDelivery.DefaultMode("HTTP"));

        switch (accepted.Status)
        {
            case ConnectorAcceptStatus.RejectedValidation:
                // The null-forgiving use of _results is reached only when the pipeline exists,
                // because RecordBestEffortAsync returns null before invoking the delegate
                // otherwise.
                var rejected = await RecordBestEffortAsync(() =>
                    _results!.RecordValidationRejectedAsync(deliveryMessageId, request.Body, accepted.Errors, "HTTP", false, ct));
                return Validation(accepted.Errors, rejected);
            case ConnectorAcceptStatus.Conflict:
                // A conflict is recorded only when the router returns the existing inbox row;
                // without it the response simply has no result fields.
                var conflict = accepted.Inbox is null
                    ? null
                    : await RecordBestEffortAsync(() =>
                        _results!.RecordConflictAsync(deliveryMessageId, accepted.Inbox, "HTTP", false, ct));
                // Conflict bodies embed the full recorded result whatever the report mode.
                return Body(409, "Conflict", accepted, null,
                    "The source document identity was already accepted with different fiscal content.", conflict,
                    carriesFullResult: true);
            case ConnectorAcceptStatus.Accepted:
            case ConnectorAcceptStatus.Replay:
                // Both accepted and replayed commands need an inbox row, because processing is
                // addressed by its Id and Operation.
                if (accepted.Inbox is null) return Error(500, "Failed", "The command was accepted without a durable inbox row.");
                var replay = accepted.Status == ConnectorAcceptStatus.Replay;
                // Processing runs synchronously within this request for replays too;
                // MapProcessResult then uses the replay flag only to pick the "Replay" outcome on
                // completion.
                var result = await _router.ProcessPendingAsync(accepted.Inbox.Id, accepted.Inbox.Operation, ct);
                // Artifact storage comes before result recording; its failures are swallowed, so
                // it cannot stop the recording.
                await PersistArtifactBestEffortAsync(accepted.Inbox, result, ct);
                var recorded = await RecordBestEffortAsync(() =>
                    _results!.RecordProcessedAsync(deliveryMessageId, accepted.Inbox, result, "HTTP", false, ct));
                return MapProcessResult(accepted, replay, result, recorded, carriesFullResult);
            default:
                // Covers any accept status this switch does not list.
                return Error(500, "Failed", $"Unexpected accept status {accepted.Status}.");
        }
    }

    /// <summary>
    /// Runs the result recording, or returns null when no result pipeline is wired (recording is
    /// strictly best effort here: a failure other than cancellation must never change the
    /// synchronous answer for the command).
    /// </summary>
    private async Task<ConnectorResultRecorded?> RecordBestEffortAsync(
        Func<Task<ConnectorResultRecorded>> record)
    {
        // Returns before running the delegate, so callers may dereference _results inside it.
        if (_results is null) return null;
        // Cancellation still propagates; every other failure yields null, and the response is then
        // built without Revision, Result or ResultPath.
        try { return await record(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Records the connector's result capability from an authenticated POST handshake whose
    /// source headers match the body.
    /// </summary>
    public async Task<ConnectorHttpResponse> HandleHandshakeAsync(
        ConnectorHttpRequest request,
        CancellationToken ct = default)
    {
        var preAuth = CheckMethod(request.Method)
            ?? CheckContentType(request.ContentType)
            ?? CheckDeclaredSize(request.ContentLength);
        if (preAuth is not null) return preAuth;
        if (request.Body.Length == 0) return Error(400, "EmptyBody", "Request body was empty.");
        if (request.Body.Length > MaxBodyBytes)
            return Error(413, "PayloadTooLarge", $"Request body exceeds the {MaxBodyBytes}-byte connector limit.");
        var auth = await CheckAuthAsync(request.Headers, ct);
        if (auth is not null) return auth;
        // Checked after authentication, so unauthenticated callers see 401 or 403 rather than
        // learning the feature is off.
        if (_capabilityObserver is null) return Error(501, "Unsupported", "Operating-mode capability verification is not enabled.");

        ConnectorHandshakeV1? body;
        try { body = JsonSerializer.Deserialize<ConnectorHandshakeV1>(request.Body, HandshakeJsonOptions); }
        catch (JsonException jex) { return Error(400, "Validation", "Malformed JSON: " + jex.Message); }
        // Deserialize returns null for a JSON null literal, which would otherwise pass as a body.
        if (body is null) return Error(400, "Validation", "Handshake body is required.");
        // Surrounding whitespace is trimmed, but the comparison is ordinal, so " 1.0 " passes
        // while "1.00" or "1" gives 422.
        if (!string.Equals((body.SchemaVersion ?? "").Trim(), "1.0", StringComparison.Ordinal))
            return Error(422, "Validation", "schemaVersion must be '1.0'.");
        var sourceSystem = HeaderValue(request.Headers, SourceSystemHeader);
        var sourceInstance = HeaderValue(request.Headers, SourceInstanceHeader);
        // Both headers must be non-blank, and each must equal its body field after trimming,
        // compared case-sensitively; for example header "Pos" against body "pos" fails.
        if (string.IsNullOrWhiteSpace(sourceSystem) || string.IsNullOrWhiteSpace(sourceInstance) ||
            !Same(sourceSystem, body.SourceSystem) || !Same(sourceInstance, body.SourceInstanceId))
            return Error(422, "Validation",
                $"{SourceSystemHeader} and {SourceInstanceHeader} must exactly match the handshake source.");

        // Null body fields reach the observer as "", and ResultCapability is passed without checks
        // here.
        var observed = await _capabilityObserver.ObserveHandshakeAsync(
            new ConnectorCapabilityHandshake(body.SourceSystem ?? "", body.SourceInstanceId ?? "", body.ResultCapability ?? ""), ct);
        // Observer errors are joined with single spaces into one 422 message.
        if (!observed.Success)
            return Error(422, "Validation", string.Join(" ", observed.Errors.Select(e => e.Message)));
        // Anonymous object written with ResponseOptions, so its property names stay PascalCase
        // like the other bodies.
        var bodyJson = JsonSerializer.Serialize(new
        {
            Outcome = "Handshake",
            SchemaVersion = "1.0",
            ResultSchemaVersion = "1.0",
            Message = "Capability recorded. Query GET /v1/result/{messageId} with the same source headers before external activation."
        }, ResponseOptions);
        return new ConnectorHttpResponse(200, "Handshake", bodyJson);
    }

    /// <summary>
    /// Pull reconciliation for a lost POST response. Returns the persisted result body for the
    /// messageId; replay is the caller's choice (resubmitting the unchanged source document
    /// immediately recalls the uniform result).
    /// </summary>
    public async Task<ConnectorHttpResponse> HandleResultQueryAsync(
        string messageId,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken ct = default)
    {
        // Authentication precedes the pipeline check, so a disabled pipeline is not revealed to
        // callers without a valid token.
        var auth = await CheckAuthAsync(headers, ct);
        if (auth is not null) return auth;
        if (_results is null) return Error(501, "Unsupported", "The connector result pipeline is not enabled.");
        if (string.IsNullOrWhiteSpace(messageId)) return Error(400, "Validation", "A messageId is required: GET /v1/result/<messageId>.");
        // Only the hyphenated 36-character form is accepted, after trimming; braced or 32-digit
        // forms fail, and the all-zero GUID is refused.
        if (!Guid.TryParseExact(messageId.Trim(), "D", out var parsed) || parsed == Guid.Empty)
            return Error(400, "Validation", "messageId must be a non-empty GUID in D format.");
        // The lookup uses the trimmed text as sent, not the parsed GUID, so letter case reaches
        // the result service unchanged.
        var recorded = await _results.GetForQueryAsync(messageId.Trim(), ct);
        if (recorded is null) return Error(404, "NotFound", "No result exists for this messageId.");
        // The query is observed only after a stored result is found; a 404 records nothing, and
        // missing source headers are passed as "".
        if (_capabilityObserver is not null)
        {
            await _capabilityObserver.ObserveResultQueryAsync(
                HeaderValue(headers, SourceSystemHeader) ?? "",
                HeaderValue(headers, SourceInstanceHeader) ?? "", ct);
        }
        // The stored JSON is returned exactly as recorded, without wrapping it in ResponseBody.
        return new ConnectorHttpResponse(200, "Result", recorded.Json);
    }

    private async Task PersistArtifactBestEffortAsync(IntegrationInbox inbox, ConnectorProcessResult result, CancellationToken ct)
    {
        // Skips when no sink is wired or the PDF is null or zero-length.
        if (_artifactSink is null || result.PdfArtifact is not { Length: > 0 }) return;
        // Key precedence: transaction number, then source document id, then inbox message id;
        // blank values fall through to the next.
        var artifactKey =
            !string.IsNullOrWhiteSpace(result.Transaction?.TransactionNumber) ? result.Transaction!.TransactionNumber!
            : !string.IsNullOrWhiteSpace(inbox.SourceDocumentId) ? inbox.SourceDocumentId!
            : inbox.MessageId;
        // Outbound PDF persistence must never replace the already-recorded ATK/Core outcome.
        try { await _artifactSink.SaveCouponPdfAsync(result.PdfArtifact, artifactKey, ct); }
        catch (Exception) { }
    }

    private static ConnectorHttpResponse? CheckMethod(string method)
    {
        // Case-insensitive, so "post" is accepted as well.
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            return Error(405, "MethodNotAllowed", "Only POST is accepted on connector command endpoints.");
        return null;
    }

    private static ConnectorHttpResponse? CheckContentType(string? contentType)
    {
        if (!IsExactJsonContentType(contentType))
            return Error(415, "UnsupportedMediaType", "Content-Type must be application/json.");
        return null;
    }

    /// <summary>
    /// Only values above 1,048,576 are rejected; zero or negative declared lengths pass here and
    /// the actual body checks decide.
    /// </summary>
    private static ConnectorHttpResponse? CheckDeclaredSize(long declaredContentLength)
    {
        if (declaredContentLength > MaxBodyBytes)
            return Error(413, "PayloadTooLarge", $"Request body exceeds the {MaxBodyBytes}-byte connector limit.");
        return null;
    }

    /// <summary>
    /// Order matters: an unset token gives 403 for every request, and only a configured token leads
    /// to the 401 header comparison.
    /// </summary>
    private async Task<ConnectorHttpResponse?> CheckAuthAsync(IReadOnlyDictionary<string, string> headers, CancellationToken ct)
    {
        var configured = await _tokenProvider.GetConfiguredTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(configured))
            return Error(403, "Forbidden", "Connector HTTP intake is disabled until an authentication token is configured.");
        if (!TokenMatches(headers, configured))
            return Error(401, "Unauthorized", $"A valid {TokenHeader} header is required.");
        return null;
    }

    /// <summary>
    /// Parameters after the first ';' are ignored, so "application/json; charset=utf-8" matches
    /// while "application/problem+json" or "text/json" do not.
    /// </summary>
    private static bool IsExactJsonContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType)) return false;
        var semi = contentType.IndexOf(';');
        var mediaType = (semi >= 0 ? contentType[..semi] : contentType).Trim();
        return string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the processing status to HTTP: completed 200, offline or manual review 202, rejected
    /// 422, busy 409, and anything else 500.
    /// </summary>
    private ConnectorHttpResponse MapProcessResult(
        ConnectorAcceptResult accepted,
        bool replay,
        ConnectorProcessResult result,
        ConnectorResultRecorded? recorded,
        bool carriesFullResult = true)
    {
        switch (result.Status)
        {
            case ConnectorProcessStatus.Completed:
                // Completion is the only case whose outcome differs for a replay; other statuses
                // report the same outcome either way.
                return Body(200, replay ? "Replay" : "Accepted", accepted, result,
                    message: null, recorded, carriesFullResult);
            case ConnectorProcessStatus.PendingOffline:
                return Body(202, "Offline", accepted, result,
                    "Coupon issued offline and queued for the guarded SyncService retry path.", recorded, carriesFullResult);
            case ConnectorProcessStatus.NeedsManualReview:
                return Body(202, "ManualReview", accepted, result,
                    "ATK request may have been received but confirmation was lost. Never auto-resubmit.", recorded, carriesFullResult);
            case ConnectorProcessStatus.Rejected:
                return Body(422, "Rejected", accepted, result,
                    result.ErrorMessage ?? "ATK rejected the coupon.", recorded, carriesFullResult);
            case ConnectorProcessStatus.Busy:
                return Body(409, "Busy", accepted, result,
                    "The source document is already being processed; retry shortly.", recorded, carriesFullResult);
            default:
                return Body(500, "Failed", accepted, result, result.ErrorMessage ?? $"Processor returned {result.Status}.",
                    recorded, carriesFullResult);
        }
    }

    /// <summary>
    /// Uses the first header whose name matches case-insensitively; an absent or empty value fails
    /// before any comparison.
    /// </summary>
    private static bool TokenMatches(IReadOnlyDictionary<string, string> headers, string configured)
    {
        string? supplied = null;
        foreach (var kv in headers)
        {
            if (string.Equals(kv.Key, TokenHeader, StringComparison.OrdinalIgnoreCase)) { supplied = kv.Value; break; }
        }
        if (string.IsNullOrEmpty(supplied)) return false;
        var suppliedBytes = Encoding.UTF8.GetBytes(supplied);
        var configuredBytes = Encoding.UTF8.GetBytes(configured);
        // The explicit length test mirrors FixedTimeEquals, which returns false for spans of
        // different length; equal-length inputs are compared in time that does not depend on where
        // the bytes differ.
        return suppliedBytes.Length == configuredBytes.Length && CryptographicOperations.FixedTimeEquals(suppliedBytes, configuredBytes);
    }

    /// <summary>
    /// Returns the first case-insensitive match, or null when the header is absent.
    /// </summary>
    private static string? HeaderValue(IReadOnlyDictionary<string, string> headers, string name)
    {
        foreach (var kv in headers)
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return null;
    }

    /// <summary>
    /// Null and whitespace-only values both compare as "", so two missing values count as the same.
    /// </summary>
    private static bool Same(string? left, string? right)
        => string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.Ordinal);

    private sealed record ErrorItem(string Code, string Path, string Message);
    private sealed record CatalogActionItem(string Kind, string? LineId, string? Code, string? Detail);

    /// <summary>
    /// Outcome-first response body. When the report mode carries it, the full persisted
    /// connector response is embedded in <see cref="Result"/>; <see cref="ResultPath"/> points
    /// to it whenever a result was recorded. Validation and transport errors keep the error list.
    /// </summary>
    private sealed class ResponseBody
    {
        /// <summary>
        /// Left null unless the outcome is "Replay", so non-replay bodies omit the property.
        /// </summary>
        public bool? Replay { get; set; }
        public string Outcome { get; set; } = "";
        public string? SourceDocumentId { get; set; }
        public string? MessageId { get; set; }
        public string? TransactionNumber { get; set; }
        public string? ProcessingState { get; set; }
        public string? Message { get; set; }
        public List<ErrorItem>? Errors { get; set; }
        public List<CatalogActionItem>? CatalogActions { get; set; }
        public List<string>? CatalogWarnings { get; set; }
        /// <summary>
        /// Copied from the recorded result; absent when recording was skipped or failed.
        /// </summary>
        public long? Revision { get; set; }
        /// <summary>
        /// Holds a cloned parse of the recorded JSON; null when not recorded or when the report
        /// mode omits it.
        /// </summary>
        public JsonElement? Result { get; set; }
        public string? ResultPath { get; set; }
    }

    /// <summary>
    /// Router validation failures answer 422, while malformed JSON answers 400 in HandleSaleAsync.
    /// </summary>
    private static ConnectorHttpResponse Validation(
        IReadOnlyList<ValidationError> errors,
        ConnectorResultRecorded? recorded = null)
    {
        var json = JsonSerializer.Serialize(new ResponseBody
        {
            Outcome = "Validation",
            Message = "The SALE command failed strict validation.",
            Errors = errors.Select(e => new ErrorItem(e.Code ?? "", e.Path ?? "", e.Message ?? "")).ToList(),
            Revision = recorded?.Revision,
            Result = ParseResult(recorded),
            ResultPath = ResultPathFor(recorded)
        }, ResponseOptions);
        return new ConnectorHttpResponse(422, "Validation", json);
    }

    /// <summary>
    /// Builds every non-validation command body; identity fields come from the inbox row and
    /// processing fields from the result, each null when its source is missing.
    /// </summary>
    private static ConnectorHttpResponse Body(
        int status,
        string outcome,
        ConnectorAcceptResult accepted,
        ConnectorProcessResult? result,
        string? message,
        ConnectorResultRecorded? recorded = null,
        bool carriesFullResult = true)
    {
        var body = new ResponseBody
        {
            Outcome = outcome,
            Replay = outcome == "Replay" ? true : null,
            SourceDocumentId = accepted.Inbox?.SourceDocumentId,
            MessageId = string.IsNullOrEmpty(accepted.Inbox?.MessageId) ? null : accepted.Inbox!.MessageId,
            TransactionNumber = result?.Transaction?.TransactionNumber,
            ProcessingState = result?.Status.ToString(),
            Message = message,
            CatalogActions = MapActions(result?.CatalogActions),
            CatalogWarnings = MapWarnings(result?.CatalogActions),
            Revision = recorded?.Revision,
            // Report modes without the full result keep only the result path.
            Result = carriesFullResult ? ParseResult(recorded) : null,
            ResultPath = ResultPathFor(recorded)
        };
        var json = JsonSerializer.Serialize(body, ResponseOptions);
        return new ConnectorHttpResponse(status, outcome, json);
    }

    /// <summary>
    /// The element is cloned because the JsonDocument is disposed when this method returns;
    /// recorded JSON that fails to parse throws from here.
    /// </summary>
    private static JsonElement? ParseResult(ConnectorResultRecorded? recorded)
    {
        if (recorded is null) return null;
        using var doc = JsonDocument.Parse(recorded.Json);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// For example a recorded MessageId of abc gives "/v1/result/abc", the path
    /// HandleResultQueryAsync serves.
    /// </summary>
    private static string? ResultPathFor(ConnectorResultRecorded? recorded)
        => recorded is null ? null : "/v1/result/" + recorded.Result.MessageId;

    /// <summary>
    /// Turns an empty warning list into null so the property is omitted.
    /// </summary>
    private static List<string>? MapWarnings(IReadOnlyList<ConnectorCatalogAction>? actions)
    {
        var w = ConnectorCatalogActionReport.Warnings(actions);
        return w.Count == 0 ? null : w.ToList();
    }

    /// <summary>
    /// A null or empty action list gives null; empty strings inside an action become null so they
    /// are not written.
    /// </summary>
    private static List<CatalogActionItem>? MapActions(IReadOnlyList<ConnectorCatalogAction>? actions) =>
        actions is { Count: > 0 } ? actions.Select(a => new CatalogActionItem(
            ConnectorCatalogActionReport.Token(a.Kind),
            string.IsNullOrEmpty(a.LineId) ? null : a.LineId,
            string.IsNullOrEmpty(a.Code) ? null : a.Code,
            string.IsNullOrEmpty(a.Detail) ? null : a.Detail)).ToList() : null;

    /// <summary>
    /// Minimal body carrying only outcome and message; every other property is null and therefore
    /// left out.
    /// </summary>
    private static ConnectorHttpResponse Error(int status, string outcome, string message)
    {
        var json = JsonSerializer.Serialize(new ResponseBody { Outcome = outcome, Message = message }, ResponseOptions);
        return new ConnectorHttpResponse(status, outcome, json);
    }
}
