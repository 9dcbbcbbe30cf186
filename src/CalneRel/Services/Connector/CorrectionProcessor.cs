using System.Collections.Concurrent;
using System.Linq;
using CalneRel.Core.Connector;
using CalneRel.Core.Updates;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Correction-slice orchestrator for the counterparty's <c>RETURN</c> and
/// <c>CANCEL</c> commands:
///
/// <list type="bullet">
/// <item>acceptance validates the command, optionally checks the intake
///       channel gate and hands it to the inbox's accept;</item>
/// <item>processing resumes from the durable inbox row only; the stored body
///       is re-verified against the row's source key, fiscal payload hash
///       and envelope hash;</item>
/// <item>the original <c>SALE</c> is resolved by its source key; a missing
///       or non-qualifying original is rejected;</item>
/// <item>the claim token and the stale-claim age are the inbox's;</item>
/// <item>per-original re-entrancy protection: two commands targeting one
///       original serialize on its gate.</item>
/// </list>
/// The operator name/id is taken from the stored command body.
/// </summary>
public sealed class CorrectionProcessor : ICorrectionProcessor
{
  /// <summary>Age after which a claim on an inbox row may be taken over.</summary>
  private static readonly TimeSpan StaleClaimAge = TimeSpan.FromMinutes(5);

  /// <summary>Per-original gates: a process-wide async gate table keyed by
  /// the original's deterministic <c>source_key</c>. Both control commands
  /// of one original contend on the same gate. The table is never pruned, so
  /// a gate is never evicted while waiters may own or contend it.</summary>
  private static readonly ConcurrentDictionary<string, SemaphoreSlim> OriginalGates =
      new(StringComparer.Ordinal);

  /// <summary>
  /// GetOrAdd may build a semaphore that is then discarded in a race, but only one instance per key
  /// is ever stored and handed out.
  /// </summary>
  private static SemaphoreSlim LockFor(string originalSourceKey) =>
      OriginalGates.GetOrAdd(originalSourceKey, _ => new SemaphoreSlim(1, 1));
  private readonly IIntegrationInboxRepository _inbox;
  private readonly IConnectorCorrectionStore _store;
  private readonly IConnectorCorrectionFiscalGateway _fiscal;
  private readonly IConnectorPrintGateway _printer;
  private readonly ISalesChannelIntakeGate? _channelGate;
  private readonly UpdateMaintenanceGate? _maintenanceGate;

  /// <summary>The channel gate is optional (absent = always serving) and so
  /// is the update maintenance gate.</summary>
  public CorrectionProcessor(
    IIntegrationInboxRepository inbox,
    IConnectorCorrectionStore store,
    IConnectorCorrectionFiscalGateway fiscal,
    IConnectorPrintGateway printer,
    ISalesChannelIntakeGate? channelGate = null,
    UpdateMaintenanceGate? maintenanceGate = null)
  {
    _inbox = inbox; _store = store; _fiscal = fiscal; _printer = printer;
    _channelGate = channelGate; _maintenanceGate = maintenanceGate;
  }

  /// <summary>
  /// Validate, (optionally) serve-gate and durably accept one
  /// <c>RETURN</c> command through the inbox's accept. Invalid commands
  /// are rejected before the inbox is touched; an unserved channel is
  /// rejected before the inbox row; a conflict is surfaced, never healed.
  /// </summary>
  public async Task<ConnectorAcceptResult> AcceptAsync(
      ReturnCommandV1 command, string referenceDataVersion,
      DateTime receivedAtUtc, ConnectorDelivery delivery,
      CancellationToken ct = default)
  {
    // Update write-stop: the operation is held until acceptance completes;
    // while an update is being prepared the command is not accepted.
    using var gateWork = _maintenanceGate?.BeginOperation();
    // A null operation from a present maintenance gate means an update is being prepared. When it
    // is non-null, the using keeps the operation open until the method returns.
    if (_maintenanceGate != null && gateWork == null)
      return new ConnectorAcceptResult(
          ConnectorAcceptStatus.RejectedValidation, null,
          new[] { new ValidationError("connector.update_in_progress",
              "An update is being prepared; this command was not accepted.") });
    var validation = new ReturnCommandValidator().Validate(command);
    if (!validation.IsValid)
      return new ConnectorAcceptResult(
          ConnectorAcceptStatus.RejectedValidation, null, validation.Errors);
    // The channel is checked only after validation and before the inbox write, so an unserved
    // channel leaves no row behind.
    if (_channelGate != null)
    {
      var channelError = await _channelGate.CheckIntakeAsync(
          "RETURN", command.ResultMode,
          command.Source.System, command.Source.InstanceId, ct);
      if (channelError != null)
        return new ConnectorAcceptResult(
            ConnectorAcceptStatus.RejectedValidation, null,
            new[] { channelError });
    }
    return MapAccept(
        await _inbox.AcceptAsync(command, referenceDataVersion, receivedAtUtc, delivery, ct));
  }

  /// <summary>Same for <c>CANCEL</c>.</summary>
  public async Task<ConnectorAcceptResult> AcceptAsync(
      CancelCommandV1 command, string referenceDataVersion,
      DateTime receivedAtUtc, ConnectorDelivery delivery,
      CancellationToken ct = default)
  {
    // Update write-stop, see the RETURN accept path above.
    using var gateWork = _maintenanceGate?.BeginOperation();
    if (_maintenanceGate != null && gateWork == null)
      return new ConnectorAcceptResult(
          ConnectorAcceptStatus.RejectedValidation, null,
          new[] { new ValidationError("connector.update_in_progress",
              "An update is being prepared; this command was not accepted.") });
    var validation = new CancelCommandValidator().Validate(command);
    if (!validation.IsValid)
      return new ConnectorAcceptResult(
          ConnectorAcceptStatus.RejectedValidation, null, validation.Errors);
    if (_channelGate != null)
    {
      var channelError = await _channelGate.CheckIntakeAsync(
          "CANCEL", command.ResultMode,
          command.Source.System, command.Source.InstanceId, ct);
      if (channelError != null)
        return new ConnectorAcceptResult(
            ConnectorAcceptStatus.RejectedValidation, null,
            new[] { channelError });
    }
    return MapAccept(
        await _inbox.AcceptAsync(command, referenceDataVersion, receivedAtUtc, delivery, ct));
  }

  /// <summary>
  /// Only New and Replay count as success. A Replay returns the row already stored for that
  /// command.
  /// </summary>
  private static ConnectorAcceptResult MapAccept(InboxAcceptance accepted) => accepted.Outcome switch
  {
    InboxOutcome.New => new ConnectorAcceptResult(
        ConnectorAcceptStatus.Accepted, accepted.Row, Array.Empty<ValidationError>()),
    InboxOutcome.Replay => new ConnectorAcceptResult(
        ConnectorAcceptStatus.Replay, accepted.Row, Array.Empty<ValidationError>()),
    // Any other outcome is a conflict — surfaced, never healed.
    _ => new ConnectorAcceptResult(
        ConnectorAcceptStatus.Conflict, accepted.Row, Array.Empty<ValidationError>()),
  };

  /// <summary>
  /// Process one accepted correction row: resume a terminal correction,
  /// verify the stored body, resolve the original <c>SALE</c> under its
  /// per-original gate, claim the row, submit the correction through the
  /// fiscal gateway, print or render the result and complete the row.
  /// </summary>
  /// <param name="ct">Cooperative cancellation; a cancellation requested by
  /// the caller is rethrown and leaves the row unmarked.</param>
  public async Task<ConnectorProcessResult> ProcessPendingAsync(
      int inboxId, CancellationToken ct = default)
  {
    // Update write-stop: checked before any inbox read, claim, print or
    // completion side effect.
    using var helperWork = _maintenanceGate?.BeginOperation();
    // Returns Busy instead of a rejection, so the row is left untouched and can be processed after
    // the update.
    if (_maintenanceGate != null && helperWork == null)
      return new ConnectorProcessResult(
          ConnectorProcessStatus.Busy, null, false, null,
          "connector.update_in_progress",
          "An update is being prepared.", null);

    var row = await _inbox.GetByIdAsync(inboxId, ct);
    // An unknown id returns NotFound without any inbox write.
    if (row == null)
      return new ConnectorProcessResult(
          ConnectorProcessStatus.NotFound, null, false, null, null, null, null);

    try
    {
      // Resume-first: a terminal correction transaction finalises its row.
      var existing = await _store.GetByInboxIdAsync(inboxId, ct);
      // The resume check runs before ParseCorrection. A row whose correction is already terminal
      // is finalised from the store without re-verifying its stored body.
      var fast = await ResumeTerminalAsync(row, existing, ct);
      if (fast != null) return fast;

      var p = ParseCorrection(row);

      // Single-flight per original: take the per-original gate before any
      // side effect, so two commands targeting one original never
      // interleave.
      var gate = LockFor(p.OriginalSourceKey);
      // The wait sits outside the inner try. If it throws on cancellation, the finally that
      // releases the gate never runs, which is correct because the gate was never acquired.
      await gate.WaitAsync(ct);
      try
      {
        // Re-check the terminal state under the gate (the winner of the
        // race may have completed while we were queued).
        existing = await _store.GetByInboxIdAsync(inboxId, ct);
        // Repeated under the gate. A command queued behind another one for the same original may
        // find that its own row has since reached a terminal state, and then it must not be
        // submitted twice.
        fast = await ResumeTerminalAsync(row, existing, ct);
        if (fast != null) return fast;

        var resolved = await ResolveOriginalAsync(row, p, ct);
        if (resolved.Rejection != null) return resolved.Rejection;

        // Claim the row with a fresh token.
        var nowUtc = DateTime.UtcNow;
        var token = Guid.NewGuid().ToString("D");
        // Claims older than StaleClaimAge count as abandoned. For example, with now at 12:00 the
        // cutoff is 11:55, so a claim taken at 11:54 can be taken over but one taken at 11:56
        // cannot. A failed claim returns Busy without marking the row.
        if (!await _inbox.TryClaimAsync(inboxId, nowUtc, nowUtc - StaleClaimAge, token, ct))
          return new ConnectorProcessResult(
              ConnectorProcessStatus.Busy,
              existing?.Transaction, false, null, null, null, null);

        // Submit the correction; the operator name/id comes from the stored
        // command body.
        var fiscalResult = p.IsReturn
            ? await _fiscal.SubmitReturnAsync(
                resolved.Original!.Transaction, resolved.Selections!,
                p.Reason, inboxId, p.OperatorDisplayName, p.OperatorExternalId, ct)
            : await _fiscal.SubmitCancelAsync(
                resolved.Original!.Transaction, p.Reason, inboxId,
                p.OperatorDisplayName, p.OperatorExternalId, ct);

        // Terminal fiscal rejection: nothing is printed.
        if (fiscalResult.Disposition == ConnectorFiscalDisposition.Rejected)
        {
          // A rejection that is recorded at submission time ends the row as failed with
          // ATK_REJECTED, and nothing is printed.
          await _inbox.MarkFailedAsync(inboxId, "ATK_REJECTED",
              fiscalResult.Message, DateTime.UtcNow, ct);
          return new ConnectorProcessResult(ConnectorProcessStatus.Rejected,
              fiscalResult.Correction, false, null,
              "ATK_REJECTED", fiscalResult.Message, null);
        }

        // Print or render the stored correction.
        var reread = await _store.GetByInboxIdAsync(inboxId, ct);
        // If no stored correction is found, nothing is printed, yet the row is still marked
        // completed below.
        var print = reread != null
            ? await _printer.PrintOrRenderAsync(reread.Transaction, reread.Items, ct)
            : new ConnectorPrintResult(false, null);

        // The row is marked completed for every non-rejected disposition, including NotSent and
        // any unrecognised one.
        await _inbox.MarkCompletedAsync(inboxId, DateTime.UtcNow, ct);

        // Any disposition other than Confirmed, NotSent or Rejected is reported as
        // NeedsManualReview.
        var status = fiscalResult.Disposition switch
        {
          ConnectorFiscalDisposition.Confirmed => ConnectorProcessStatus.Completed,
          ConnectorFiscalDisposition.NotSent => ConnectorProcessStatus.PendingOffline,
          _ => ConnectorProcessStatus.NeedsManualReview,
        };
        return new ConnectorProcessResult(status, fiscalResult.Correction,
            print.Printed, print.PdfArtifact, null, null, null);
      }
      finally
      {
        gate.Release();
      }
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
    catch (Exception ex)
    {
      // CancellationToken.None is used so the failure is still recorded when the caller's token is
      // already cancelled. Caller cancellation never reaches this handler, because the filter
      // above rethrows it and leaves the row unmarked.
      await _inbox.MarkFailedAsync(inboxId, "CONNECTOR_PROCESSING_FAILED",
          ex.Message, DateTime.UtcNow, CancellationToken.None);
      return new ConnectorProcessResult(ConnectorProcessStatus.Failed, null, false, null,
          "CONNECTOR_PROCESSING_FAILED", ex.Message, null);
    }
  }

  /// <summary>Terminal correction transaction → terminal row; a row that
  /// already failed without a correction resurfaces its failure.</summary>
  private async Task<ConnectorProcessResult?> ResumeTerminalAsync(
      IntegrationInbox row, ConnectorTransactionWithItems? correction, CancellationToken ct)
  {
    if (correction == null)
    {
      // A failed row with no stored correction replays its recorded failure. Only
      // CONNECTOR_PROCESSING_FAILED maps back to Failed, and every other code, including
      // ATK_REJECTED and resolver codes, maps to Rejected.
      if (row.ProcessingState == "Failed")
        return new ConnectorProcessResult(
            string.Equals(row.LastErrorCode, "CONNECTOR_PROCESSING_FAILED",
                StringComparison.Ordinal)
                ? ConnectorProcessStatus.Failed
                : ConnectorProcessStatus.Rejected,
            null, false, null, row.LastErrorCode, row.LastErrorMessage, null);
      return null;
    }

    var state = correction.Transaction.SubmissionState;
    if (state == "Confirmed")
    {
      await _inbox.MarkCompletedAsync(row.Id, DateTime.UtcNow, ct);
      return new ConnectorProcessResult(ConnectorProcessStatus.Completed,
          correction.Transaction, false, null, null, null, null);
    }
    if (state == "SentUnconfirmed")
    {
      // A correction sent but not confirmed still completes the row. Its outcome is left to manual
      // review and is not resubmitted.
      await _inbox.MarkCompletedAsync(row.Id, DateTime.UtcNow, ct);
      return new ConnectorProcessResult(ConnectorProcessStatus.NeedsManualReview,
          correction.Transaction, false, null, null, null, null);
    }
    if (state == "Rejected")
    {
      // A stored rejection is re-marked failed on every resume, with the message taken from the
      // transaction.
      await _inbox.MarkFailedAsync(row.Id, "ATK_REJECTED",
          correction.Transaction.SyncErrorMessage, DateTime.UtcNow, ct);
      return new ConnectorProcessResult(ConnectorProcessStatus.Rejected,
          correction.Transaction, false, null,
          "ATK_REJECTED", correction.Transaction.SyncErrorMessage, null);
    }
    // NotSent counts as final (PendingOffline) only once the row is Completed. Otherwise this
    // falls through to null and the row is processed again under the gate.
    if (row.ProcessingState == "Completed" &&
        state == "NotSent")
      return new ConnectorProcessResult(ConnectorProcessStatus.PendingOffline,
          correction.Transaction, false, null, null, null, null);

    return null;
  }

  /// <summary>
  /// Parse the stored body and verify it: the source key must match the
  /// command's source, and both the fiscal segment and the envelope are
  /// re-hashed and must equal the stored columns; otherwise processing
  /// fails closed. The original's source key, reason, operator and (RETURN)
  /// the line selections come from the stored body.
  /// </summary>
  private static Parsed ParseCorrection(IntegrationInbox row)
  {
    var isReturn = string.Equals(
        row.Operation, "RETURN", StringComparison.Ordinal);
    CommandSource originalSource, source;
    CommandOperator? commandOperator;
    string reason;
    IReadOnlyList<ReturnLineV1>? lines = null;
    string fiscal, envelope;

    if (isReturn)
    {
      var returnCmd = IntegrationInboxRepository.DeserializeReturnJson(row.CommandJson)
          ?? throw new InvalidDataException(
              "Stored RETURN command JSON is empty.");
      originalSource = returnCmd.OriginalSource;
      source = returnCmd.Source;
      // A missing reason becomes an empty string before submission.
      reason = returnCmd.Reason ?? "";
      commandOperator = returnCmd.Operator;
      // A RETURN with no lines yields an empty list rather than null, so ResolveReturn always
      // receives a list.
      lines = returnCmd.Lines ?? Array.Empty<ReturnLineV1>();
      fiscal = CanonicalPayload.ReturnSha256Hex(returnCmd);
      envelope = CanonicalPayload.ReturnEnvelopeSha256Hex(returnCmd);
    }
    else
    {
      var cancelCmd = IntegrationInboxRepository.DeserializeCancelJson(row.CommandJson)
          ?? throw new InvalidDataException(
              "Stored CANCEL command JSON is empty.");
      originalSource = cancelCmd.OriginalSource;
      source = cancelCmd.Source;
      reason = cancelCmd.Reason ?? "";
      commandOperator = cancelCmd.Operator;
      fiscal = CanonicalPayload.CancelSha256Hex(cancelCmd);
      envelope = CanonicalPayload.CancelEnvelopeSha256Hex(cancelCmd);
    }

    // All three checks must pass on the stored body: the source key re-derived from the command's
    // source, the fiscal payload hash and the envelope hash. Any mismatch throws, and the outer
    // catch records it as CONNECTOR_PROCESSING_FAILED.
    if (!string.Equals(row.SourceKey, IdempotencyKey.For(source), StringComparison.Ordinal) ||
        !string.Equals(row.FiscalPayloadHash, fiscal, StringComparison.Ordinal) ||
        !string.Equals(row.EnvelopeHash, envelope, StringComparison.Ordinal))
      throw new InvalidDataException(
          "Stored correction command failed identity/hash verification.");

    // The gate key is derived from OriginalSource with the same IdempotencyKey.For used for row
    // source keys. This is how the SALE row is located by its source key later.
    return new Parsed(isReturn, IdempotencyKey.For(originalSource), originalSource,
        reason, lines, commandOperator?.DisplayName, commandOperator?.Id);
  }

  /// <summary>
  /// Resolve the original <c>SALE</c> by its source key and answer with a
  /// rejection, or with the resolved original when the correction may
  /// proceed. A missing original is classified from whether its source
  /// instance has sales and whether any sale exists; a present original is
  /// checked by the sale resolver for the RETURN lines or for CANCEL.
  /// </summary>
  private async Task<Resolved> ResolveOriginalAsync(
      IntegrationInbox row, Parsed p, CancellationToken ct)
  {
    var originalRow = await _inbox.GetByOperationAndSourceKeyAsync(
        "SALE", p.OriginalSourceKey, ct);
    ConnectorTransactionWithItems? original = null;
    if (originalRow != null)
      original = await _store.GetByInboxIdAsync(originalRow.Id, ct);
    // A SALE inbox row that has no stored transaction is handled the same way as a missing
    // original.
    if (originalRow == null || original == null)
    {
      var servesInstance = await _inbox.HasSaleFromSourceInstanceAsync(
          p.OriginalSource?.System ?? "", p.OriginalSource?.InstanceId ?? "", ct);
      // The short-circuit skips the global sale query when the instance already has sales, since
      // any sale then exists.
      var hasAnySale = servesInstance || await _inbox.HasAnySaleAsync(ct);
      var contract = CorrectionOriginClassifier.Classify(false,
          servesInstance, hasAnySale, p.OriginalSource);
      // The classifier receives false for "original found", and its code and message become the
      // terminal rejection recorded on the row.
      return await RejectAsync(row.Id, contract.Code, contract.Message, ct);
    }

    if (p.IsReturn)
    {
      var retResolution = OriginalSaleResolver.ResolveReturn(
          original.Transaction, original.Items, p.Lines!);
      return retResolution.Ok
          ? new Resolved(original, retResolution.Selections, null)
          : await RejectAsync(row.Id, retResolution.RejectionCode!,
              retResolution.RejectionMessage!, ct);
    }
    var cancelResolution = OriginalSaleResolver.ResolveCancel(
        original.Transaction, original.Items);
    return cancelResolution.Ok
        ? new Resolved(original, null, null)
        : await RejectAsync(row.Id, cancelResolution.RejectionCode!,
            cancelResolution.RejectionMessage!, ct);
  }

  private async Task<Resolved> RejectAsync(
      int inboxId, string code, string message, CancellationToken ct)
  {
    await _inbox.MarkFailedAsync(inboxId, code, message, DateTime.UtcNow, ct);
    // A rejection carries no original and no selections. Callers test Rejection first, and only
    // then dereference Original.
    return new Resolved(null, null, new ConnectorProcessResult(
        ConnectorProcessStatus.Rejected, null, false, null, code, message, null));
  }

  /// <summary>The body-derived parse result. <see cref="OriginalSourceKey"/>
  /// = the original SALE's deterministic source key; <see cref="Lines"/> are
  /// the raw line selections (RETURN only).</summary>
  private readonly record struct Parsed(
      bool IsReturn, string OriginalSourceKey, CommandSource OriginalSource,
      string Reason, IReadOnlyList<ReturnLineV1>? Lines,
      string? OperatorDisplayName, string? OperatorExternalId);

  /// <summary>Original gate outcome: on success the resolved original
  /// (transaction + items) and — RETURN only — the line selections;
  /// else a terminal rejection result (Original and Selections null).</summary>
  private sealed record Resolved(
      ConnectorTransactionWithItems? Original,
      IReadOnlyList<CalneRel.Models.Fiscal.ReturnItemSelection>? Selections,
      ConnectorProcessResult? Rejection);
}
