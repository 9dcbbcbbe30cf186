namespace CalneRel.Core.Connector
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// How a connector writes a protocol result back to the integrating system.
    /// </summary>
    public static class ConnectorResultDelivery
    {
        /// <summary>The application writes <c>results/&lt;messageId&gt;.json</c> alongside the document.</summary>
        public const string FileDrop = "FILE_DROP";

        /// <summary>The integrating service serves <c>GET /v1/connector-messages/{messageId}/result</c>.</summary>
        public const string Http = "HTTP";

        /// <summary>The application serves <c>WriteConnectorMessage</c> / Intent extras.</summary>
        public const string AndroidIpc = "ANDROID_IPC";

        // Result modes, kept as plain tokens on the wire.
        /// <summary>Nothing is delivered back; outcome observation is out of band.</summary>
        public const string None = "NONE";

        /// <summary>Only the acceptance decision; no process state, no proof.</summary>
        public const string AckOnly = "ACK_ONLY";

        /// <summary>Full <c>connector-result-v1</c>.</summary>
        public const string Queryable = "QUERYABLE";

        /// <summary>
        /// The result is written to <c>results/&lt;messageId&gt;.json</c>. On a FILE_DROP document
        /// the result file is essential; on Android IPC it is only the Queryable publication on disk.
        /// </summary>
        public const string ResultFile = "RESULT_FILE";

        /// <summary>The transports this application knows about, in protocol order.</summary>
        public static IReadOnlyList<string> Transports { get; } = new[] { FileDrop, Http, AndroidIpc };

        /// <summary>Which modes each transport can actually deliver.</summary>
        private static readonly Dictionary<string, string[]> Supported = new(StringComparer.Ordinal)
        {
            [FileDrop] = new[] { None, ResultFile },
            [Http] = new[] { None, AckOnly, Queryable },
            [AndroidIpc] = new[] { None, AckOnly, Queryable },
        };

        /// <summary>
        /// The mode taken when a task's <c>resultMode</c> is absent. FILE_DROP keeps writing
        /// <c>results/&lt;messageId&gt;.json</c>; HTTP and Android IPC default to <c>QUERYABLE</c>.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
        {
            [FileDrop] = ResultFile,
            [Http] = Queryable,
            [AndroidIpc] = Queryable,
        };

        /// <summary>The result modes a transport can deliver.</summary>
        public static IReadOnlyList<string> SupportedModes(string transport)
            => Supported[Normalize(transport, nameof(transport))];

        /// <summary>The mode used when a task does not request one.</summary>
        public static string DefaultMode(string transport)
            => Defaults[Normalize(transport, nameof(transport))];

        /// <summary>
        /// Resolves a task's <c>resultMode</c> against the transport it arrived on.
        ///
        /// A task that asks for a mode its transport cannot deliver (Queryable on FILE_DROP)
        /// is rejected before any business handling happens.
        /// </summary>
        public static ConnectorResultModeDecision Resolve(string transport, string requestedMode)
        {
            // Normalize throws ArgumentException for an unknown transport, so an unrecognised
            // transport never yields a decision object.
            var normalized = Normalize(transport, nameof(transport));
            // Modes are trimmed and upper-cased before lookup, so " queryable " resolves to
            // QUERYABLE; an empty or null request falls through to the transport's default.
            var mode = (requestedMode ?? string.Empty).Trim().ToUpperInvariant();

            if (mode.Length == 0)
            {
                return new ConnectorResultModeDecision(Defaults[normalized], null);
            }

            // The unknown check comes before the transport check so a misspelt mode gets
            // RESULT_MODE_UNKNOWN rather than being reported as unsupported on this transport.
            if (!ConnectorContract.ResultModes.Contains(mode))
            {
                // The message echoes the caller's raw requestedMode, not the normalized one, so
                // the caller sees exactly what it sent.
                return new ConnectorResultModeDecision(null, new ValidationError(
                    "RESULT_MODE_UNKNOWN",
                    $"resultMode '{requestedMode}' is not a known mode. Known modes: " +
                    $"{string.Join(", ", ConnectorContract.ResultModes.OrderBy(m => m, StringComparer.Ordinal))}.",
                    "resultMode"));
            }

            // Reached only for known modes. For example QUERYABLE on FILE_DROP lands here, because
            // FILE_DROP lists only NONE and RESULT_FILE.
            if (!Supported[normalized].Contains(mode, StringComparer.Ordinal))
            {
                return new ConnectorResultModeDecision(null, new ValidationError(
                    "RESULT_MODE_UNSUPPORTED",
                    $"resultMode '{mode}' cannot be delivered over {normalized}. {normalized} supports: " +
                    $"{string.Join(", ", Supported[normalized])}.",
                    "resultMode"));
            }

            return new ConnectorResultModeDecision(mode, null);
        }

        /// <summary>Whether a mode writes the on-disk <c>results/&lt;messageId&gt;.json</c> artifact.</summary>
        public static bool WritesResultFile(string mode)
            => string.Equals((mode ?? "").Trim(), ResultFile, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Whether a mode must leave a result file <c>results/&lt;messageId&gt;.json</c>.
        /// <see cref="ResultFile"/> always does; on Android IPC <see cref="Queryable"/> does too,
        /// as its publication on disk.
        /// </summary>
        public static bool PublishesResultFile(string transport, string mode)
        {
            var normalized = Normalize(transport, nameof(transport));
            var effective = (mode ?? "").Trim().ToUpperInvariant();

            // RESULT_FILE publishes on every transport that is passed in, even though only
            // FILE_DROP lists it as supported; the transport is still normalized first and throws
            // if unknown.
            if (effective == ResultFile)
            {
                return true;
            }

            // QUERYABLE also writes the file only on Android IPC. On HTTP the same mode is served
            // by the integrating service and leaves no file.
            return normalized == AndroidIpc && effective == Queryable;
        }

        /// <summary>
        /// Whether the result file carries the full process state (<c>connector-result-v1</c>)
        /// rather than a bare acceptance echo.
        /// </summary>
        public static bool CarriesFullResult(string mode)
        {
            // ACK_ONLY and NONE return false here, so their result file, if any, carries no
            // processing state or fiscal proof.
            var normalized = (mode ?? "").Trim().ToUpperInvariant();
            return normalized == Queryable || normalized == ResultFile;
        }

        private static string Normalize(string transport, string parameterName)
        {
            // Transports are matched after trim and upper-casing, so "http" and " Http " both
            // resolve to HTTP, and null throws as unknown.
            var normalized = (transport ?? string.Empty).Trim().ToUpperInvariant();
            if (!Supported.ContainsKey(normalized))
            {
                throw new ArgumentException($"Unknown connector transport '{transport}'.", parameterName);
            }

            return normalized;
        }
    }

    /// <summary>
    /// The <c>connector-result-v1</c> object — what a caller reads to decide whether a request
    /// was accepted, how far it was processed and whether it is fiscally confirmed.
    /// </summary>
    public sealed record ConnectorResultV1
    {
        /// <summary>The single schema version this application publishes and accepts.</summary>
        public const string CurrentSchemaVersion = "1.0";

        /// <summary>Contract version.</summary>
        public string SchemaVersion { get; init; } = "";

        /// <summary>The correlation handle from the request; the caller matches on this.</summary>
        public string MessageId { get; init; } = "";

        /// <summary>Revision of this result; starts at 1.</summary>
        public long Revision { get; init; }

        /// <summary>When this result was last updated, ISO-8601 UTC.</summary>
        public string? UpdatedAt { get; init; }

        /// <summary>The protocol operation, echoed from the request.</summary>
        public string Operation { get; init; } = "";

        /// <summary>The system, instance and document the result is about.</summary>
        public ConnectorResultSource? Source { get; init; }

        /// <summary>The application's acceptance decision, independent of document processing.</summary>
        public string Acceptance { get; init; } = "";

        /// <summary>The app's process-state machine value.</summary>
        public string ProcessingState { get; init; } = "";

        /// <summary>The fiscal verdict; absent when processing stopped before fiscalization.</summary>
        public ConnectorResultFiscal? Fiscal { get; init; }

        /// <summary>The print outcome.</summary>
        public ConnectorResultPrinting? Printing { get; init; }

        /// <summary>The failure, stated once; null on acceptance.</summary>
        public ConnectorResultError? Error { get; init; }

        /// <summary>
        /// Non-fatal outcomes the caller may want to show without failing the exchange.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

        /// <summary>Catalog actions performed while processing the request.</summary>
        public IReadOnlyList<ConnectorResultCatalogAction>? CatalogActions { get; init; }

        /// <summary>
        /// Whether this result is terminal. A caller SHOULD stop polling once this is true.
        /// </summary>
        public static bool IsTerminal(ConnectorResultV1 result)
        {
            // Conflict and validation rejections end the exchange before fiscalization, so they
            // are terminal even with no fiscal block.
            if (string.Equals(result.Acceptance, "CONFLICT", StringComparison.Ordinal)
                || string.Equals(result.Acceptance, "REJECTED_VALIDATION", StringComparison.Ordinal))
            {
                return true;
            }

            // With a null Fiscal, status is null and matches neither token, so the result stays
            // non-terminal and the caller keeps polling.
            var fiscal = result.Fiscal?.Status;
            return string.Equals(fiscal, "CONFIRMED", StringComparison.Ordinal)
                   || string.Equals(fiscal, "REJECTED", StringComparison.Ordinal);
        }

        /// <summary>
        /// Structural check of a minted result. Checks presence, token membership and the
        /// fiscal proof rule; it does NOT revalidate business content.
        /// </summary>
        public static IReadOnlyList<ValidationError> Validate(ConnectorResultV1? result)
        {
            // Every check runs and each appends its own error, so a caller receives all defects in
            // one pass rather than only the first.
            var errors = new List<ValidationError>();
            if (result == null)
            {
                errors.Add(new ValidationError("RESULT_NULL", "Result is null.", null));
                // Returning early avoids dereferencing a null result; this is the only error
                // produced in that case.
                return errors;
            }

            // Exact match: a trimmed or differently-cased version is the same defect
            // as an unknown one, because the caller branches on this exact string.
            if (!string.Equals(result.SchemaVersion, CurrentSchemaVersion, StringComparison.Ordinal))
            {
                errors.Add(new ValidationError("RESULT_SCHEMA_VERSION_INVALID",
                    $"schemaVersion must be exactly '{CurrentSchemaVersion}'.", "schemaVersion"));
            }

            // Only the hyphenated 36-character "D" form is accepted; braces, the no-hyphen "N"
            // form and the all-zero GUID are all rejected.
            if (!Guid.TryParseExact((result.MessageId ?? "").Trim(), "D", out var messageId) || messageId == Guid.Empty)
            {
                errors.Add(new ValidationError("RESULT_MESSAGE_ID_INVALID",
                    "messageId must be a non-empty GUID.", "messageId"));
            }

            // Revision counts from 1, so the default 0 left by an object that was never given a
            // revision fails here.
            if (result.Revision < 1)
            {
                errors.Add(new ValidationError("RESULT_REVISION_INVALID",
                    "revision must be >= 1.", "revision"));
            }

            if (!IsUtcTimestamp(result.UpdatedAt))
            {
                errors.Add(new ValidationError("RESULT_UPDATED_AT_INVALID",
                    "updatedAt must be ISO-8601 UTC (yyyy-MM-ddTHH:mm:ssZ).", "updatedAt"));
            }

            // Operation is trimmed before the lookup, unlike acceptance and the other status
            // tokens, which must match as given.
            if (!ConnectorContract.Operations.Contains((result.Operation ?? "").Trim()))
            {
                errors.Add(new ValidationError("RESULT_OPERATION_INVALID",
                    $"operation '{result.Operation}' is not a connector operation.", "operation"));
            }

            // Enum membership only; the wire tokens are owned by ConnectorResultStatuses.
            if (!ConnectorResultStatuses.AcceptanceTokens.Contains(result.Acceptance ?? ""))
            {
                errors.Add(new ValidationError("RESULT_ACCEPTANCE_INVALID",
                    $"acceptance '{result.Acceptance}' is not a known token.", "acceptance"));
            }

            // A null token is treated as empty and reported as unknown rather than throwing.
            if (!ConnectorResultStatuses.ProcessingTokens.Contains(result.ProcessingState ?? ""))
            {
                errors.Add(new ValidationError("RESULT_PROCESSING_STATE_INVALID",
                    $"processingState '{result.ProcessingState}' is not a known token.", "processingState"));
            }

            // A missing fiscal block is allowed, since processing may stop before fiscalization,
            // and so no proof is checked then.
            if (result.Fiscal is { } fiscal)
            {
                if (!ConnectorResultStatuses.FiscalTokens.Contains(fiscal.Status ?? ""))
                {
                    errors.Add(new ValidationError("RESULT_FISCAL_STATUS_INVALID",
                        $"fiscal.status '{fiscal.Status}' is not a known token.", "fiscal.status"));
                }

                // CONFIRMED must carry a non-zero ATK transaction id; zero is not proof.
                if (string.Equals(fiscal.Status, "CONFIRMED", StringComparison.Ordinal)
                    && !HasNonZeroAtkTransactionId(fiscal.AtkTransactionId))
                {
                    errors.Add(new ValidationError("RESULT_CONFIRMED_WITHOUT_PROOF",
                        "fiscal.status CONFIRMED requires a non-zero ATK transaction id.",
                        "fiscal.atkTransactionId"));
                }

                // confirmedAt is optional, but when it is present it must meet the same
                // whole-second UTC format as updatedAt.
                if (fiscal.ConfirmedAt != null && !IsUtcTimestamp(fiscal.ConfirmedAt))
                {
                    errors.Add(new ValidationError("RESULT_CONFIRMED_AT_INVALID",
                        "fiscal.confirmedAt must be ISO-8601 UTC when present.", "fiscal.confirmedAt"));
                }
            }

            // Printing is optional; only its status token is checked when the block is present.
            if (result.Printing != null
                && !ConnectorResultStatuses.PrintTokens.Contains(result.Printing.Status ?? ""))
            {
                errors.Add(new ValidationError("RESULT_PRINT_STATUS_INVALID",
                    $"printing.status '{result.Printing.Status}' is not a known token.", "printing.status"));
            }

            // An error block must name its code, because the caller branches on the code rather
            // than the message.
            if (result.Error != null && string.IsNullOrWhiteSpace(result.Error.Code))
            {
                errors.Add(new ValidationError("RESULT_ERROR_CODE_MISSING",
                    "error.code is required when error is present.", "error.code"));
            }

            // An empty list means the result passed the structural checks only, not that its
            // business content was revalidated.
            return errors;
        }

        // The ATK transaction id is decimal: anything but ASCII digits — negatives,
        // decimal points, exponent syntax, letters — cannot be a transaction id, so each
        // of them is unproven. A hex spelling of zero is not recognized either.
        private static bool HasNonZeroAtkTransactionId(string? value)
        {
            // Surrounding whitespace is trimmed before the digit scan, so " 42 " is accepted as
            // proof; empty or null is never proof.
            var text = (value ?? "").Trim();
            if (text.Length == 0)
            {
                return false;
            }

            var nonZero = false;
            foreach (var c in text)
            {
                if (c is < '0' or > '9')
                {
                    // Any character outside '0' to '9' ends the check at once, so "-5", "1.0",
                    // "1e3" and " 12 3" (inner space) all count as unproven, whatever digits come
                    // before them.
                    return false;
                }

                // Leading zeros are allowed: "0042" is proof because one digit is non-zero, while
                // "000" is not, since every digit is zero.
                if (c != '0')
                {
                    nonZero = true;
                }
            }

            return nonZero;
        }

        private static bool IsUtcTimestamp(string? value)
        {
            // Null becomes empty and fails the parse, so an absent updatedAt is invalid, while an
            // absent confirmedAt is skipped by its caller before it gets here.
            var text = (value ?? "").Trim();
            // Only whole seconds with a literal 'Z' parse. "2024-01-02T03:04:05.123Z" and "+00:00"
            // offsets both fail, so producers must format to exactly this pattern.
            return DateTimeOffset.TryParseExact(
                text, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _);
        }
    }

    /// <summary>
    /// Identifies the originating system, instance and document that the result refers to.
    /// </summary>
    public sealed record ConnectorResultSource
    {
        public string System { get; init; }
        public string InstanceId { get; init; }
        public string DocumentId { get; init; }
    }

    /// <summary>
    /// Carries the fiscal verdict. Validate checks only Status, AtkTransactionId and ConfirmedAt;
    /// the other members are carried without checks.
    /// </summary>
    public sealed record ConnectorResultFiscal
    {
        public string Status { get; init; }
        public string TransactionNumber { get; init; }
        public string CouponId { get; init; }
        public string CouponType { get; init; }
        public string ReferenceCouponId { get; init; }
        public string BranchId { get; init; }
        public string PosId { get; init; }
        public string? Nuikf { get; init; }
        /// <summary>
        /// This is held as a string so that long decimal ids are not limited by a numeric type;
        /// proof is judged by the digit scan.
        /// </summary>
        public string AtkTransactionId { get; init; }
        public string? ConfirmedAt { get; init; }
        public string IssuedAtUtc { get; init; }
    }

}
