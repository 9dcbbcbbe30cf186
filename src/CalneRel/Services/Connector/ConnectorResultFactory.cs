/*
 * Builds the connector result records for a delivery message: an accepted result from an inbox row
 * and its transaction, a validation rejection, or an idempotency conflict. Processed combines the
 * live engine outcome of the current run, the persisted inbox and transaction rows, and the prior
 * result stored for the same message, in that order of precedence. Values that should stay stable
 * across replays, such as the confirmation time, print status, warnings and catalog actions, fall
 * back to the prior result when the live run does not supply them. Every entry point rejects a
 * non-UTC timestamp before building anything.
 */
using System.Globalization;
using CalneRel.Core.Connector;
using CalneRel.Core.Fiscal;
using CalneRel.Core.Support;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

public static class ConnectorResultFactory
{
    /// <summary>
    /// Limit passed to SupportTelemetry.Redact for error messages taken from engine or inbox data.
    /// </summary>
    private const int MaxErrorChars = 300;

    /// <summary>
    /// Acceptance is always ACCEPTED here and the processing, fiscal and printing sections carry
    /// the real progress; live is null when the result is rebuilt from persisted state only.
    /// </summary>
    public static ConnectorResultV1 Processed(string deliveryMessageId, IntegrationInbox row, Transaction? transaction,
        ConnectorProcessResult? live, ConnectorResultV1? prior, DateTime nowUtc)
    {
        if (row is null) throw new ArgumentNullException(nameof(row));
        RequireUtc(nowUtc);

        // Fiscal is built first because BuildPrinting reads its status to tell a rejected document
        // from a failed print.
        var fiscal = BuildFiscal(transaction, live, prior, nowUtc);
        var (errorCode, errorMessage) = ResolveError(row, live);
        return new ConnectorResultV1
        {
            SchemaVersion = "1.0",
            MessageId = deliveryMessageId,
            Operation = row.Operation,
            Source = new ConnectorResultSource
            {
                System = row.SourceSystem,
                InstanceId = row.SourceInstanceId,
                DocumentId = row.SourceDocumentId,
            },
            Acceptance = "ACCEPTED",
            ProcessingState = MapProcessing(row, live),
            Fiscal = fiscal,
            Printing = BuildPrinting(transaction, live, prior, fiscal),
            Error = errorCode is null
                ? null
                : new ConnectorResultError
                {
                    Code = errorCode,
                    Message = SupportTelemetry.Redact(errorMessage, MaxErrorChars),
                },
            Warnings = ResolveWarnings(live, prior),
            CatalogActions = ResolveCatalogActions(live, prior),
        };
    }

    public static ConnectorResultV1 ValidationRejected(string deliveryMessageId, string? operation,
        ConnectorResultSource? source, IReadOnlyList<ValidationError> errors, DateTime nowUtc)
    {
        RequireUtc(nowUtc);
        // All errors are joined, not only the first, as "CODE: message" or "CODE [path]: message";
        // for example A without a path and B at "lines[0]" give "A: m1; B [lines[0]]: m2", and a
        // null list gives an empty string.
        var firstReason = string.Join("; ", (errors ?? Array.Empty<ValidationError>())
            .Select(e => string.IsNullOrEmpty(e.Path) ? e.Code + ": " + e.Message : $"{e.Code} [{e.Path}]: {e.Message}"));
        return new ConnectorResultV1
        {
            SchemaVersion = "1.0",
            MessageId = deliveryMessageId,
            Operation = operation,
            Source = source,
            Acceptance = "REJECTED_VALIDATION",
            ProcessingState = "NONE",
            Fiscal = null,
            Printing = new ConnectorResultPrinting
            {
                Status = "NOT_PRINTED",
                PdfAvailable = false,
            },
            Error = new ConnectorResultError
            {
                Code = "COMMAND_VALIDATION_FAILED",
                Message = SupportTelemetry.Redact(firstReason, MaxErrorChars) ?? "Validation failed.",
            },
        };
    }

    /// <summary>
    /// Echoes the existing row's operation and source; nothing is processed or printed and the
    /// fiscal section carries only the CONFLICT status.
    /// </summary>
    public static ConnectorResultV1 Conflict(string deliveryMessageId, IntegrationInbox existingRow, DateTime nowUtc)
    {
        if (existingRow is null) throw new ArgumentNullException(nameof(existingRow));
        RequireUtc(nowUtc);
        return new ConnectorResultV1
        {
            SchemaVersion = "1.0",
            MessageId = deliveryMessageId,
            Operation = existingRow.Operation,
            Source = new ConnectorResultSource
            {
                System = existingRow.SourceSystem,
                InstanceId = existingRow.SourceInstanceId,
                DocumentId = existingRow.SourceDocumentId,
            },
            Acceptance = "CONFLICT",
            ProcessingState = "NONE",
            Fiscal = new ConnectorResultFiscal { Status = "CONFLICT" },
            Printing = new ConnectorResultPrinting
            {
                Status = "NOT_PRINTED",
                PdfAvailable = false,
            },
            Error = new ConnectorResultError
            {
                Code = "IDEMPOTENCY_CONFLICT",
                Message = "The source document identity was already accepted with different fiscal content.",
            },
        };
    }

    /// <summary>Maps the live engine outcome (when there is one) together with
    /// the persisted inbox/transaction state. A live outcome always wins; the
    /// durable fallback covers restarts and `Busy` replays.</summary>
    private static string MapProcessing(IntegrationInbox row, ConnectorProcessResult? live)
    {
        // Offline-pending and manual-review outcomes count as COMPLETED processing even though
        // fiscal confirmation may be outstanding; Busy is PROCESSING and every other status, such
        // as Rejected or ValidationRejected, is FAILED.
        if (live is not null)
        {
            return live.Status switch
            {
                ConnectorProcessStatus.Completed => "COMPLETED",
                ConnectorProcessStatus.PendingOffline => "COMPLETED",
                ConnectorProcessStatus.NeedsManualReview => "COMPLETED",
                ConnectorProcessStatus.Busy => "PROCESSING",
                _ => "FAILED",
            };
        }
        // Without a live outcome the persisted inbox state decides; an unrecognised or null state
        // is reported as PENDING rather than FAILED.
        return row.ProcessingState switch
        {
            "Received" => "PENDING",
            "Claimed" => "PROCESSING",
            "Completed" => "COMPLETED",
            "Failed" => "FAILED",
            _ => "PENDING",
        };
    }

    private static ConnectorResultFiscal? BuildFiscal(Transaction? transaction, ConnectorProcessResult? live,
        ConnectorResultV1? prior, DateTime nowUtc)
    {
        // With no transaction the fiscal section is null, not NOT_SENT; any other submission state
        // than the three listed, including null, maps to NOT_SENT.
        if (transaction is null) return null;
        var state = transaction.SubmissionState;
        var status = state switch
        {
            "Confirmed" => "CONFIRMED",
            "SentUnconfirmed" => "SENT_UNCONFIRMED",
            "Rejected" => "REJECTED",
            _ => "NOT_SENT",
        };
        // The ATK transaction id and confirmation time are exposed only when the submission state
        // is Confirmed; for sent-unconfirmed or rejected documents both stay null.
        var confirmed = status == "CONFIRMED";
        // CouponId prefers the textual ATK coupon id and falls back to the numeric one only when
        // it is positive, formatted with the invariant culture, so a zero id yields null.
        return new ConnectorResultFiscal
        {
            Status = status,
            TransactionNumber = NullIfBlank(transaction.TransactionNumber),
            CouponId = NullIfBlank(transaction.AtkCouponIdText)
                ?? (transaction.AtkCouponId > 0 ? transaction.AtkCouponId.ToString(CultureInfo.InvariantCulture) : null),
            CouponType = NullIfBlank(transaction.FiscalCouponTypeAtIssue),
            ReferenceCouponId = NullIfBlank(transaction.ReferenceCouponIdAtIssue),
            BranchId = NullIfBlank(transaction.FiscalBranchIdAtIssue),
            PosId = NullIfBlank(transaction.FiscalPosIdAtIssue),
            Nuikf = NullIfBlank(transaction.FiscalNumber),
            AtkTransactionId = confirmed ? NullIfBlank(transaction.AtkTransactionId) : null,
            ConfirmedAt = confirmed ? ResolveConfirmedAt(transaction, live, prior, nowUtc) : null,
            IssuedAtUtc = FiscalIssuedInstantPolicy.IssuedAtUtc(transaction) is { } issuedAt
                ? ConnectorResultCodec.FormatUtc(issuedAt)
                : null,
        };
    }

    /// <summary>Stable across replays: the persisted sync date is preferred,
    /// the first confirmation's timestamp (persisted on this correlation's
    /// earlier result) is reused next, and only then the current receipt time.</summary>
    private static string? ResolveConfirmedAt(Transaction transaction, ConnectorProcessResult? live,
        ConnectorResultV1? prior, DateTime nowUtc)
    {
        if (transaction.SyncDate is { } syncDate)
        {
            // A persisted sync date wins; Local and Unspecified kinds are both treated as local
            // time, so an unspecified 10:00 on a UTC+2 machine becomes 08:00Z.
            var utc = syncDate.Kind == DateTimeKind.Utc ? syncDate : DateTime.SpecifyKind(syncDate, DateTimeKind.Local).ToUniversalTime();
            return ConnectorResultCodec.FormatUtc(utc);
        }
        // Without a sync date the earlier result's value is reused, so a replay still reports the
        // first confirmation time.
        if (!string.IsNullOrEmpty(prior?.Fiscal?.ConfirmedAt)) return prior.Fiscal.ConfirmedAt;
        // Only a live Completed run may stamp the current time; a replay with neither a sync date
        // nor a prior value returns null.
        if (live is not null && live.Status == ConnectorProcessStatus.Completed)
            return ConnectorResultCodec.FormatUtc(nowUtc);
        return null;
    }

    private static ConnectorResultPrinting BuildPrinting(Transaction? transaction, ConnectorProcessResult? live,
        ConnectorResultV1? prior, ConnectorResultFiscal? fiscal)
    {
        var pdfAvailable = prior?.Printing?.PdfAvailable ?? false;

        // The PDF flag comes only from the prior result, defaulting to false; a live print takes
        // precedence over every other case and keeps that flag.
        if (live is not null && live.Printed)
        {
            return new ConnectorResultPrinting
            {
                Status = "PRINTED",
                PdfAvailable = pdfAvailable ? true : false,
            };
        }
        // A live run that did not print but produced a non-empty PDF artifact is a failed print
        // with the PDF available.
        if (live?.PdfArtifact is { Length: > 0 })
        {
            return new ConnectorResultPrinting
            {
                Status = "PRINT_FAILED",
                PdfAvailable = true,
            };
        }

        // A durable print fact keeps the confirmed engine outcome stable
        // across scheduler replays and restarts.
        var priorPrinting = prior?.Printing;
        // Any prior status other than UNKNOWN is returned unchanged, so a replay without a live
        // print cannot replace it with an inferred status.
        if (priorPrinting is not null
            && !string.Equals(priorPrinting.Status, "UNKNOWN", StringComparison.Ordinal))
        {
            return priorPrinting;
        }

        if (transaction is null)
        {
            return new ConnectorResultPrinting
            {
                Status = "NOT_PRINTED",
                PdfAvailable = false,
            };
        }

        // A Completed transaction without a usable prior print fact is taken as printed; the PDF
        // flag stays null unless a prior result reported it available.
        if (string.Equals(transaction.Status, "Completed", StringComparison.Ordinal))
        {
            return new ConnectorResultPrinting
            {
                Status = "PRINTED",
                PdfAvailable = pdfAvailable ? true : null,
            };
        }
        // Checked before the live fallback so a rejected document is reported as NOT_PRINTED
        // rather than PRINT_FAILED.
        if (string.Equals(fiscal?.Status, "REJECTED", StringComparison.Ordinal))
        {
            return new ConnectorResultPrinting
            {
                Status = "NOT_PRINTED",
                PdfAvailable = false,
            };
        }
        // A live run reaching this point neither printed nor produced a PDF; only replays without
        // a live outcome fall through to UNKNOWN.
        if (live is not null)
        {
            return new ConnectorResultPrinting
            {
                Status = "PRINT_FAILED",
                PdfAvailable = false,
            };
        }
        return new ConnectorResultPrinting
        {
            Status = "UNKNOWN",
            PdfAvailable = null,
        };
    }

    /// <summary>
    /// Returns a code only for failure outcomes, falling back to CONNECTOR_PROCESSING_FAILED when
    /// none is recorded; the message may stay null.
    /// </summary>
    private static (string? Code, string? Message) ResolveError(IntegrationInbox row, ConnectorProcessResult? live)
    {
        if (live is not null)
        {
            // A live outcome alone decides, so a successful live run reports no error even if the
            // inbox row still holds one.
            return live.Status is ConnectorProcessStatus.Rejected or ConnectorProcessStatus.Failed
                or ConnectorProcessStatus.ValidationRejected
                ? (live.ErrorCode ?? "CONNECTOR_PROCESSING_FAILED", live.ErrorMessage)
                : (null, null);
        }
        // Without a live outcome only a row in the Failed state reports its last error.
        return string.Equals(row.ProcessingState, "Failed", StringComparison.Ordinal)
            ? (row.LastErrorCode ?? "CONNECTOR_PROCESSING_FAILED", row.LastErrorMessage)
            : (null, null);
    }

    /// <summary>
    /// Warnings are derived from live catalog actions when there are any; otherwise the prior
    /// result's warnings carry over so replays keep them.
    /// </summary>
    private static IReadOnlyList<string> ResolveWarnings(ConnectorProcessResult? live, ConnectorResultV1? prior)
    {
        if (live?.CatalogActions is { Count: > 0 } actions)
        {
            return ConnectorCatalogActionReport.Warnings(actions).ToArray();
        }
        if (prior?.Warnings is { Count: > 0 } warnings) return warnings;
        return Array.Empty<string>();
    }

    private static IReadOnlyList<ConnectorResultCatalogAction> ResolveCatalogActions(
        ConnectorProcessResult? live, ConnectorResultV1? prior)
    {
        // Live actions are converted with blank line ids, codes and details turned into null and
        // the kind rendered as its report token; with none, the prior result's actions are reused.
        if (live?.CatalogActions is { Count: > 0 } actions)
        {
            return actions.Select(a => new ConnectorResultCatalogAction
            {
                Kind = ConnectorCatalogActionReport.Token(a.Kind),
                LineId = NullIfBlank(a.LineId),
                Code = NullIfBlank(a.Code),
                Detail = NullIfBlank(a.Detail),
            }).ToArray();
        }
        if (prior?.CatalogActions is { Count: > 0 } catalog) return catalog;
        return Array.Empty<ConnectorResultCatalogAction>();
    }

    /// <summary>
    /// Whitespace-only values and null are treated alike; other values are trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Local and Unspecified kinds both throw ArgumentException before any result is built.
    /// </summary>
    private static void RequireUtc(DateTime nowUtc)
    {
        if (nowUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Timestamp must have DateTimeKind.Utc.", nameof(nowUtc));
    }
}
