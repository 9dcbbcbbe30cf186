using CalneRel.Core.Connector;
using CalneRel.Core.Fiscal;
using CalneRel.Core.Updates;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Platform-neutral composition root for accepting and processing a sale command. No transport- or
/// region- specific logic belongs here; regional slots enter only through the gateway interfaces.
/// </summary>
public sealed class IntegrationProcessor : IIntegrationProcessor
{
    static readonly TimeSpan StaleClaimAge = TimeSpan.FromMinutes(5);

    IIntegrationInboxRepository inbox;
    IConnectorCatalogSynchronizer catalog;
    IConnectorSaleStore sales;
    IConnectorFiscalGateway fiscal;
    IConnectorPrintGateway printer;
    readonly ISalesChannelIntakeGate? _channelGate;
    readonly UpdateMaintenanceGate? _maintenanceGate;

    public IntegrationProcessor(
        IIntegrationInboxRepository inbox,
        IConnectorCatalogSynchronizer catalog,
        IConnectorSaleStore sales,
        IConnectorFiscalGateway fiscal,
        IConnectorPrintGateway printer,
        ISalesChannelIntakeGate? channelGate = null,
        UpdateMaintenanceGate? maintenanceGate = null)
    {
        this.inbox = inbox;
        this.catalog = catalog;
        this.sales = sales;
        this.fiscal = fiscal;
        this.printer = printer;
        _channelGate = channelGate;
        _maintenanceGate = maintenanceGate;
    }

    public async Task<ConnectorAcceptResult> AcceptAsync(
        SaleCommandV1 command,
        ReferenceDataSnapshot referenceData,
        DateTime receivedAtUtc,
        ConnectorDelivery delivery,
        CancellationToken ct = default)
    {
        // A gate that exists but refuses to start an operation means an update is being prepared;
        // the command is refused without touching the inbox.
        using var maintenanceWork = _maintenanceGate?.BeginOperation();
        if (_maintenanceGate is not null && maintenanceWork is null)
        {
            return new ConnectorAcceptResult(
                ConnectorAcceptStatus.RejectedValidation,
                null,
                [new ValidationError(
                    "connector.update_in_progress",
                    "An update is being prepared; this command was not accepted.",
                    null)]);
        }

        var validation = new SaleCommandValidator(referenceData).Validate(command);
        if (!validation.IsValid)
        {
            return new ConnectorAcceptResult(ConnectorAcceptStatus.RejectedValidation, null, validation.Errors);
        }

        // Intake gate: runs after validation (malformed requests keep their precise codes) and before
        // the inbox insert, so a rejection stores no inbox row and the sale may be retried.
        if (_channelGate is not null)
        {
            var gate = await _channelGate.CheckIntakeAsync(
                "SALE", command.ResultMode, command.Source.System, command.Source.InstanceId, ct);
            if (gate is not null)
            {
                return new ConnectorAcceptResult(ConnectorAcceptStatus.RejectedValidation, null, [gate]);
            }
        }

        var inboxAcceptance =
            await inbox.AcceptAsync(command, referenceData.Version, receivedAtUtc, delivery, ct);
        // Any outcome other than New or Replay is reported as a conflict and carries the stored
        // row.
        return inboxAcceptance.Outcome switch
        {
            InboxOutcome.New => new ConnectorAcceptResult(
                ConnectorAcceptStatus.Accepted, inboxAcceptance.Row, Array.Empty<ValidationError>()),
            InboxOutcome.Replay => new ConnectorAcceptResult(
                ConnectorAcceptStatus.Replay, inboxAcceptance.Row, Array.Empty<ValidationError>()),
            _ => new ConnectorAcceptResult(
                ConnectorAcceptStatus.Conflict, inboxAcceptance.Row, Array.Empty<ValidationError>()),
        };
    }

    public async Task<ConnectorProcessResult> ProcessPendingAsync(
        int inboxId, CancellationToken ct = default)
    {
        // Same update guard as intake, but reported as Busy so the caller can retry later.
        using var maintenanceWork = _maintenanceGate?.BeginOperation();
        if (_maintenanceGate is not null && maintenanceWork is null)
        {
            return new ConnectorProcessResult(
                ConnectorProcessStatus.Busy,
                null,
                false,
                null,
                "connector.update_in_progress",
                "An update is being prepared.");
        }

        var inboxRow = await inbox.GetByIdAsync(inboxId, ct);
        if (inboxRow is null)
        {
            return new ConnectorProcessResult(ConnectorProcessStatus.NotFound, null, false, null, null, null);
        }

        var existing = await sales.GetByInboxIdAsync(inboxId, ct);

        // Resuming a terminal row must not require the command JSON.
        var resumed = await ResumeTerminalAsync(inboxRow, existing, ct);
        if (resumed is not null)
        {
            return resumed;
        }

        var now = DateTime.UtcNow;
        var claimToken = Guid.NewGuid().ToString("D");
        // The claim succeeds for an unclaimed row or one whose claim is older than now minus five
        // minutes, so a worker that died mid-run blocks the row for at most that long.
        var canWork = await inbox.TryClaimAsync(inboxId, now, now - StaleClaimAge, claimToken, ct);
        if (!canWork)
        {
            return new ConnectorProcessResult(
                ConnectorProcessStatus.Busy, existing, false, null, null, null);
        }

        try
        {
            var command = IntegrationInboxRepository.DeserializeCommandJson(inboxRow.CommandJson)
                ?? throw new InvalidDataException("Stored command JSON is empty.");

            // Runs before any fiscal or catalog call, so a stored command whose source key,
            // payload hash or envelope hash no longer matches throws into the generic failure path
            // and nothing is issued from it.
            VerifyStoredEnvelope(inboxRow, command);

            // First-attempt-only gate: once the fiscal dossier exists the sale is already
            // fiscalized locally, so retries/resume must proceed regardless of the current
            // license state. Internal failures keep their own fail-closed handling below.
            if (existing is null)
            {
                var licenseGate = await fiscal.PreflightIssuanceLicenseAsync(ct);
                if (licenseGate is not null)
                {
                    await inbox.MarkFailedAsync(inboxId, licenseGate.Code, licenseGate.Message,
                        DateTime.UtcNow, ct);
                    return new ConnectorProcessResult(ConnectorProcessStatus.Rejected, null, false, null,
                        licenseGate.Code, licenseGate.Message);
                }
            }

            // A resumed attempt reuses the instant the dossier already carries.
            DateTime issuedAtUtc;
            if (existing is not null)
            {
                // Reusing the stored instant keeps a retried submission identical to the first;
                // the inbox receive time is only a fallback when the dossier has no issued
                // instant.
                issuedAtUtc = existing.FiscalIssuedAtUtc is { } storedIssuedAt
                    ? FiscalInstant.FromStoredUtc(storedIssuedAt)
                    : DateTime.SpecifyKind(inboxRow.ReceivedAtUtc, DateTimeKind.Utc);
            }
            else
            {
                var issuance = await fiscal.ResolveIssuanceInstantAsync(ct);
                if (issuance.IsRefused)
                {
                    // A refused issuance instant fails closed like a license refusal.
                    await inbox.MarkFailedAsync(inboxId, issuance.RefusalCode!, issuance.Detail,
                        DateTime.UtcNow, ct);
                    return new ConnectorProcessResult(ConnectorProcessStatus.Rejected, null, false, null,
                        issuance.RefusalCode, issuance.Detail);
                }
                issuedAtUtc = issuance.Instant!.IssuedAtUtc;
            }

            var synced = await catalog.SynchronizeAsync(command, ct);
            var productIdsByLineId = synced.ProductIdsByLineId;
            var actions = synced.Actions;

            var transaction = existing ?? await sales.CreateAsync(inboxId, command, productIdsByLineId,
                issuedAtUtc, ct);

            // Between calls: the client may have cancelled, or a parallel attempt may have finished.
            var resumedAgain = await ResumeTerminalAsync(inboxRow, transaction, ct);
            if (resumedAgain is not null)
            {
                return resumedAgain;
            }

            var fiscalResult = await fiscal.SubmitAsync(transaction, ct);
            if (fiscalResult.Disposition == ConnectorFiscalDisposition.Rejected)
            {
                transaction.Status = "Failed";
                transaction.Notes = AppendNote(transaction.Notes, "ATK rejected: " + fiscalResult.Message);
                transaction.ModifiedDate = DateTime.Now;
                await sales.UpdateAsync(transaction, ct);
                await inbox.MarkFailedAsync(
                    inboxId, "ATK_REJECTED", fiscalResult.Message, DateTime.UtcNow, ct);
                return new ConnectorProcessResult(
                    ConnectorProcessStatus.Rejected, transaction, false, null,
                    "ATK_REJECTED", fiscalResult.Message, actions);
            }

            // Anything other than Confirmed counts as offline, so NotSent and SentUnconfirmed both
            // leave the sale marked offline and in the Printed status unless confirmed.
            transaction.IsOffline = fiscalResult.Disposition != ConnectorFiscalDisposition.Confirmed;
            transaction.Status = fiscalResult.Disposition == ConnectorFiscalDisposition.Confirmed ? "Fiscalized" : "Printed";
            if (fiscalResult.Disposition == ConnectorFiscalDisposition.NotSent)
            {
                transaction.Notes = AppendNote(transaction.Notes, "Offline at issue: " + fiscalResult.Message);
            }
            else if (fiscalResult.Disposition == ConnectorFiscalDisposition.SentUnconfirmed)
            {
                transaction.Notes = AppendNote(transaction.Notes, "Awaiting ATK confirmation: " + fiscalResult.Message);
            }

            var print = await printer.PrintOrRenderAsync(transaction, transaction.Items, ct);

            // Completed requires BOTH the fiscal document and its receipt; anything less is a state the
            // caller can finish later.
            if (fiscalResult.Disposition == ConnectorFiscalDisposition.Confirmed && print.Printed)
            {
                transaction.Status = "Completed";
            }

            transaction.ModifiedDate = DateTime.Now;
            await sales.UpdateAsync(transaction, ct);

            // SentUnconfirmed is a completed *processing* state: the command was delivered and the
            // outcome is known and recorded; only fiscal confirmation is still pending.
            await inbox.MarkCompletedAsync(inboxId, DateTime.UtcNow, ct);

            var outcome = fiscalResult.Disposition switch
            {
                ConnectorFiscalDisposition.Confirmed => ConnectorProcessStatus.Completed,
                ConnectorFiscalDisposition.NotSent => ConnectorProcessStatus.PendingOffline,
                _ => ConnectorProcessStatus.NeedsManualReview,
            };
            return new ConnectorProcessResult(
                outcome, transaction, print.Printed, print.PdfArtifact, null, null, actions);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // caller cancelled; leave the claim for the stale-age to release
        }
        catch (Exception ex)
        {
            // CancellationToken.None so the failure is recorded even when the passed token is
            // already cancelled.
            await inbox.MarkFailedAsync(
                inboxId, "CONNECTOR_PROCESSING_FAILED", ex.Message, DateTime.UtcNow, CancellationToken.None);
            // Returns the dossier loaded at the start, so a transaction created in this attempt is
            // not included in the result.
            return new ConnectorProcessResult(
                ConnectorProcessStatus.Failed, existing, false, null, "CONNECTOR_PROCESSING_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Returns a definitive outcome for a row that is already in a terminal state, or null when the
    /// pipeline still has work to do. The submission state alone decides "fiscalized".
    /// </summary>
    async Task<ConnectorProcessResult?> ResumeTerminalAsync(
        IntegrationInbox row,
        Transaction? transaction,
        CancellationToken ct)
    {
        if (transaction is null)
        {
            // Without a sale dossier only a non-preflight failure is final; a preflight refusal
            // may be processed again.
            var preflightRefused = row.ProcessingState == "Failed"
                && ConnectorProblemCatalog.IsPreflightRefusal(row.LastErrorCode);
            return row.ProcessingState == "Failed" && !preflightRefused
                ? new ConnectorProcessResult(
                    ConnectorProcessStatus.Failed, null, false, null, row.LastErrorCode, row.LastErrorMessage)
                : null;
        }

        // Guarantees a non-empty list reference for the printer and result consumers when the
        // dossier was loaded without items.
        transaction.Items = transaction.Items.Count > 0 ? transaction.Items : new List<TransactionItem>();

        if (transaction.SubmissionState == "Confirmed")
        {
            await inbox.MarkCompletedAsync(row.Id, DateTime.UtcNow, ct);
            return new ConnectorProcessResult(
                ConnectorProcessStatus.Completed,
                transaction,
                transaction.Status == "Completed",
                null,
                null,
                null);
        }

        if (transaction.SubmissionState == "SentUnconfirmed")
        {
            // This attempt already recorded an honest "sent but unconfirmed" outcome; a retry is not
            // required and must not go back through the ambiguous pipeline.
            await inbox.MarkCompletedAsync(row.Id, DateTime.UtcNow, ct);
            return new ConnectorProcessResult(
                ConnectorProcessStatus.NeedsManualReview, transaction, false, null, null, null);
        }

        if (transaction.SubmissionState == "Rejected")
        {
            // Re-records the rejection on every resume so the inbox stays Failed with the stored
            // reason.
            await inbox.MarkFailedAsync(
                row.Id, "ATK_REJECTED", transaction.SyncErrorMessage, DateTime.UtcNow, ct);
            return new ConnectorProcessResult(
                ConnectorProcessStatus.Rejected, transaction, false, null, "ATK_REJECTED",
                transaction.SyncErrorMessage);
        }

        // A row can be inbox=Completed but submission NotSent: that is a resumable PendingOffline
        // state, not a confirmed success.
        if (row.ProcessingState == "Completed"
            && transaction.SubmissionState == "NotSent")
        {
            return new ConnectorProcessResult(
                ConnectorProcessStatus.PendingOffline, transaction, false, null, null, null);
        }

        return null;
    }

    /// <summary>
    /// Recomputes the command's canonical payload and business identity and fails closed on any
    /// mismatch.
    /// </summary>
    static void VerifyStoredEnvelope(IntegrationInbox row, SaleCommandV1 command)
    {
        var sourceMatches = string.Equals(
            row.SourceKey, IdempotencyKey.For(command.Source), StringComparison.Ordinal);
        var payloadMatches = string.Equals(
            row.FiscalPayloadHash, CanonicalPayload.Sha256Hex(command), StringComparison.Ordinal);

        // FiscalPayloadHash excludes the wire-only Source fields, so a fiscal-payload match with a
        // changed envelope is possible. EnvelopeHash binds every field that reaches an operation, so
        // such a stored command fails here instead of resuming with the wrong identity.
        var envelopeMatches = string.Equals(
            row.EnvelopeHash, CanonicalPayload.EnvelopeSha256Hex(command), StringComparison.Ordinal);

        if (!sourceMatches || !payloadMatches || !envelopeMatches)
        {
            throw new InvalidDataException("Stored connector command failed identity/hash verification.");
        }
    }

    static string? AppendNote(string? existing, string note)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return note;
        }
        // Ordinal containment check keeps repeated retries from appending the same note twice;
        // notes are separated by a newline.
        return existing.Contains(note, StringComparison.Ordinal) ? existing : existing + "\n" + note;
    }
}
