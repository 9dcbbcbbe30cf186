/*
 * Records the outcome of each connector message into a result outbox and publishes those outcomes
 * as result files. The three record paths (processed, validation-rejected, conflict) normalize the
 * message id and build a result through ConnectorResultFactory. Each upserts that result keyed by
 * message id and returns the stored row's deserialized result, json, revision and terminal flag.
 * Publishing writes a row's json through ConnectorResultFiles and then marks that revision
 * published, serialized per id by a static semaphore map shared by every instance in the process.
 * Refresh and query rebuild results from inbox rows and stored sale or correction transactions,
 * backfilling inbox rows with no outbox row and advancing non-terminal ones.
 */
using System.Collections.Concurrent;
using CalneRel.Core.Connector;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Connector;

/// <summary>Recorded operation result together with its outbox revision.</summary>
public sealed record ConnectorResultRecorded(
    ConnectorResultV1 Result,
    string Json,
    long Revision,
    bool Terminal);

/// <summary>
/// Single coordinated seam for durable operation results.
/// </summary>
public sealed class ConnectorResultService : IConnectorResultService
{
    public const string TransportFileDrop = "FILE_DROP";
    public const string TransportHttp = "HTTP";

    private readonly IIntegrationResultOutboxRepository outbox;
    private readonly IIntegrationInboxRepository inbox;
    private readonly IConnectorSaleStore saleStore;
    private readonly IConnectorCorrectionStore correctionStore;

    /// <summary>Per-id publish gate so watcher + refresh + UI cannot interleave (V7 hard rule).</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PublishGates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The sale and correction stores are optional. Without them LoadTransactionAsync returns null
    /// and results are built with no transaction.
    /// </summary>
    public ConnectorResultService(
        IIntegrationResultOutboxRepository outbox,
        IIntegrationInboxRepository inbox,
        IConnectorSaleStore saleStore = null,
        IConnectorCorrectionStore correctionStore = null)
    {
        this.outbox = outbox;
        this.inbox = inbox;
        this.saleStore = saleStore;
        this.correctionStore = correctionStore;
    }

    public async System.Threading.Tasks.Task<ConnectorResultRecorded> RecordProcessedAsync(
        string deliveryMessageId,
        IntegrationInbox row,
        ConnectorProcessResult processResult,
        string transport,
        bool requiresFilePublish,
        System.Threading.CancellationToken ct = default)
    {
        if (row is null) throw new System.ArgumentNullException(nameof(row));
        if (processResult is null) throw new System.ArgumentNullException(nameof(processResult));

        // The delivery id wins when it is a valid GUID; otherwise the inbox row's own id is used.
        // If neither is valid, nothing is recorded.
        var messageId = Normalize(deliveryMessageId) ?? Normalize(row.MessageId);
        if (messageId is null)
            return null;

        // A Busy outcome records nothing and leaves any existing outbox row untouched.
        if (processResult.Status == ConnectorProcessStatus.Busy)
            return null;

        var now = System.DateTime.UtcNow;
        // The prior result lets the factory carry forward what was already recorded for this
        // message, or for the same operation and source key.
        var prior = await LoadPriorAsync(messageId, row.Operation, row.SourceKey, ct);
        var result = ConnectorResultFactory.Processed(
            messageId, row, processResult.Transaction, processResult, prior, now);

        var upsert = await outbox.UpsertAsync(
            result, row.SourceKey, row.Id, transport, requiresFilePublish, now, ct);

        // Returns null rather than throwing when the stored json cannot be deserialized.
        return ToRecorded(upsert.Row);
    }

    public async System.Threading.Tasks.Task<ConnectorResultRecorded> RecordValidationRejectedAsync(
        string deliveryMessageId,
        byte[] rawBody,
        System.Collections.Generic.IReadOnlyList<ValidationError> errors,
        string transport,
        bool requiresFilePublish,
        System.Threading.CancellationToken ct = default)
    {
        var messageId = Normalize(deliveryMessageId);
        if (messageId is null)
            return null;

        // The body failed validation, so only operation and source are peeked, with "SALE" as the
        // fallback operation.
        var (operation, source) = PeekEnvelope(rawBody);
        var result = ConnectorResultFactory.ValidationRejected(
            messageId,
            operation,
            source is null ? null : new ConnectorResultSource
            {
                System = source.System,
                InstanceId = source.InstanceId,
                DocumentId = source.DocumentId,
            },
            errors,
            System.DateTime.UtcNow);

        var sourceKey = IdempotencyKey.For(source);
        // Passing a null inbox id leaves the row unlinked, so RefreshRowAsync and the refresh step
        // in GetForQueryAsync never rebuild it.
        var upsert = await outbox.UpsertAsync(
            result, sourceKey, null, transport, requiresFilePublish, System.DateTime.UtcNow, ct);

        return ToRecorded(upsert.Row);
    }

    public async System.Threading.Tasks.Task<ConnectorResultRecorded> RecordConflictAsync(
        string deliveryMessageId,
        IntegrationInbox existingRow,
        string transport,
        bool requiresFilePublish,
        System.Threading.CancellationToken ct = default)
    {
        if (existingRow is null) throw new System.ArgumentNullException(nameof(existingRow));

        var messageId = Normalize(deliveryMessageId);
        if (messageId is null)
            return null;

        var now = System.DateTime.UtcNow;
        var result = ConnectorResultFactory.Conflict(messageId, existingRow, now);
        // A conflict is stored under the existing row's source key but, like a validation
        // rejection, without an inbox link.
        var upsert = await outbox.UpsertAsync(
            result, existingRow.SourceKey, null, transport, requiresFilePublish, now, ct);

        return ToRecorded(upsert.Row);
    }

    public async System.Threading.Tasks.Task<bool> PublishFileAsync(
        string rootPath, string messageId, System.Threading.CancellationToken ct = default)
    {
        var id = Normalize(messageId);
        if (id is null)
            return false;

        // One semaphore per normalized id, so concurrent publishers of the same id run one at a
        // time while different ids proceed in parallel.
        // The holder drops the entry on exit; a waiter that wakes on a dropped gate retries.
        SemaphoreSlim gate;
        while (true)
        {
            // After waiting, the identity check confirms this semaphore is still the one in the
            // map. If the previous holder removed it, a newcomer may already hold a fresh one.
            // Without the check, two callers could run at once on different semaphores for the
            // same id.
            gate = PublishGates.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct);
            if (PublishGates.TryGetValue(id, out var current) && ReferenceEquals(current, gate))
                break;
            gate.Release();
        }
        try
        {
            // A PublishedRevision may only advance after the final file is visible.
            // If the revision changes during the write, re-read and write again.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // The row is re-read on every attempt so each write uses the latest json and
                // revision.
                var row = await outbox.GetByMessageIdAsync(id, ct);
                // Rows that need no file publish, or unknown ids, report false without touching
                // the disk.
                if (row is null || !row.RequiresFilePublish)
                    return false;
                // Already published at this revision or later, so no write happens and the call
                // still counts as success.
                if (row.PublishedRevision >= row.Revision)
                    return true;

                await ConnectorResultFiles.WriteAtomicAsync(rootPath, row.MessageId, row.ResultJson, ct);
                var marked = await outbox.MarkFilePublishedAsync(
                    row.Id, row.Revision, System.DateTime.UtcNow, ct);
                if (marked)
                    return true;
                // Concurrent revision bump — rewrite the newer body.
            }
            // After three lost races the row stays pending. The file on disk may hold an older
            // body until a later pass publishes it.
            return false;
        }
        finally
        {
            // The pair overload removes the entry only while it still maps to this gate. Releasing
            // after removal makes any waiter that wakes see the entry gone and retry on a fresh
            // semaphore.
            PublishGates.TryRemove(new KeyValuePair<string, SemaphoreSlim>(id, gate));
            gate.Release();
        }
    }

    public async System.Threading.Tasks.Task<int> PublishPendingFilesAsync(
        string rootPath, int limit, System.Threading.CancellationToken ct = default)
    {
        var pending = await outbox.GetPendingFilePublishAsync(limit, ct);
        var published = 0;
        foreach (var row in pending)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (await PublishFileAsync(rootPath, row.MessageId, ct))
                    published++;
            }
            catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // One bad file must not stop the pass.
            }
        }
        // The count includes rows found already up to date, since PublishFileAsync returns true
        // for those without writing.
        return published;
    }

    public async System.Threading.Tasks.Task<int> RefreshNonTerminalAsync(
        int limit, System.Threading.CancellationToken ct = default)
    {
        // The limit is shared between the backfill step and the refresh step.
        if (limit <= 0)
            return 0;

        var changed = 0;

        // Backfill inbox rows that never got an outbox projection.
        var missing = await outbox.GetInboxRowsMissingResultAsync(limit, ct);
        foreach (var inboxRow in missing)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var repaired = await RepairMissingRowAsync(inboxRow, ct);
                if (repaired)
                    changed++;
            }
            catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // One broken row must not stop the pass.
            }
        }

        // For example, a limit of 50 with 20 missing rows leaves 30 refreshes; 50 or more missing
        // rows skip the refresh step entirely.
        var remaining = limit - missing.Count;
        if (remaining <= 0)
            return changed;

        // Rows handed to RefreshRowAsync without an inbox link are skipped and not counted.
        var nonTerminal = await outbox.GetNonTerminalWithInboxAsync(remaining, ct);
        foreach (var result in nonTerminal)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (await RefreshRowAsync(result, ct))
                    changed++;
            }
            catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Keep last outbox row.
            }
        }

        return changed;
    }

    public async System.Threading.Tasks.Task<ConnectorResultRecorded> GetForQueryAsync(
        string messageId, System.Threading.CancellationToken ct = default)
    {
        var id = Normalize(messageId);
        if (id is null)
            return null;

        // When no outbox row exists, the method tries to create one from the inbox and then reads
        // again. Unknown ids still return null.
        var row = await outbox.GetByMessageIdAsync(id, ct);
        if (row is null)
        {
            // Inbox row with no projection yet (older history or missing outbox).
            var inboxRow = await inbox.GetByMessageIdAsync(id, ct);
            if (inboxRow is null)
                return null;

            try
            {
                // The repair result is ignored; the re-read below decides whether a row now
                // exists.
                await RepairMissingRowAsync(inboxRow, ct);
            }
            catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Still attempt a read below.
            }

            row = await outbox.GetByMessageIdAsync(id, ct);
            if (row is null)
                return null;
        }

        // Only non-terminal rows linked to an inbox row can advance; terminal or unlinked rows are
        // returned as stored.
        if (!row.Terminal && row.IntegrationInboxId is not null)
        {
            // Advance from the inbox row and read the outbox again.
            try
            {
                await RefreshRowAsync(row, ct);
            }
            catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Keep the most recent durable row if repair still fails.
            }

            // If the re-read finds nothing, the row loaded before the refresh is kept.
            row = await outbox.GetByMessageIdAsync(id, ct) ?? row;
        }

        return ToRecorded(row);
    }

    /// <summary>
    /// Rebuilds a result from the inbox row and its stored transaction, with no live process result
    /// and the row's own json as the prior. The row keeps its existing transport and publish flag.
    /// Returns whether the upsert changed anything.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> RefreshRowAsync(
        IntegrationResultOutbox row, System.Threading.CancellationToken ct)
    {
        if (row.IntegrationInboxId is not { } inboxId)
            return false;

        var inboxRow = await inbox.GetByIdAsync(inboxId, ct);
        if (inboxRow is null)
            return false;

        var transaction = await LoadTransactionAsync(inboxRow, ct);
        var prior = SafeDeserialize(row.ResultJson);
        var now = System.DateTime.UtcNow;
        var result = ConnectorResultFactory.Processed(
            row.MessageId, inboxRow, transaction, live: null, prior, now);

        var upsert = await outbox.UpsertAsync(
            result,
            row.SourceKey,
            inboxId,
            row.LastTransport,
            row.RequiresFilePublish,
            now,
            ct);

        return upsert.Changed;
    }

    /// <summary>
    /// Creates the missing outbox row for an inbox row, deriving transport and the file-publish
    /// flag from the inbox's stored transport and result mode. An invalid id, or an outbox row that
    /// already exists, yields false.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> RepairMissingRowAsync(
        IntegrationInbox inboxRow, System.Threading.CancellationToken ct)
    {
        var messageId = Normalize(inboxRow.MessageId);
        if (messageId is null)
            return false;
        if (await outbox.GetByMessageIdAsync(messageId, ct) is not null)
            return false;

        var transaction = await LoadTransactionAsync(inboxRow, ct);
        var prior = await LoadPriorAsync(messageId, inboxRow.Operation, inboxRow.SourceKey, ct);
        var now = System.DateTime.UtcNow;
        var result = ConnectorResultFactory.Processed(
            messageId, inboxRow, transaction, live: null, prior, now);
        var delivery = ConnectorDelivery.FromStored(inboxRow.Transport, inboxRow.ResultMode);

        var upsert = await outbox.UpsertAsync(
            result,
            inboxRow.SourceKey,
            inboxRow.Id,
            delivery.Transport,
            delivery.PublishesResultFile,
            now,
            ct);

        return upsert.Changed;
    }

    private async System.Threading.Tasks.Task<Transaction> LoadTransactionAsync(
        IntegrationInbox inboxRow, System.Threading.CancellationToken ct)
    {
        // Only an exact upper-case "SALE" reads the sale store; every other operation is looked up
        // as a correction.
        if (string.Equals(inboxRow.Operation, "SALE", System.StringComparison.Ordinal))
        {
            return saleStore is null
                ? null
                : await saleStore.GetByInboxIdAsync(inboxRow.Id, ct);
        }

        if (correctionStore is null)
            return null;

        return (await correctionStore.GetByInboxIdAsync(inboxRow.Id, ct))?.Transaction;
    }

    private async System.Threading.Tasks.Task<ConnectorResultV1> LoadPriorAsync(
        string messageId, string operation, string sourceKey, System.Threading.CancellationToken ct)
    {
        // The message's own stored result takes precedence. Otherwise the latest accepted result
        // for the same operation and source key is used, or null if neither exists.
        var existing = await outbox.GetByMessageIdAsync(messageId, ct);
        if (existing is not null)
            return SafeDeserialize(existing.ResultJson);

        var latest = await outbox.GetLatestAcceptedByOperationAndSourceKeyAsync(operation, sourceKey, ct);
        return latest is null ? null : SafeDeserialize(latest.ResultJson);
    }

    private static ConnectorResultRecorded ToRecorded(IntegrationResultOutbox row)
    {
        var result = SafeDeserialize(row.ResultJson);
        if (result is null)
            return null;

        return new ConnectorResultRecorded(result, row.ResultJson, row.Revision, row.Terminal);
    }

    private static ConnectorResultV1 SafeDeserialize(string json)
    {
        try
        {
            // Only JSON format errors are turned into null; any other exception from the codec
            // propagates to the caller.
            return ConnectorResultCodec.Deserialize(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string Normalize(string messageId)
    {
        // Only the hyphenated "D" form is accepted, after trimming. For example, "
        // 0A0B0C0D-0000-0000-0000-000000000001 " becomes "0a0b0c0d-0000-0000-0000-000000000001".
        // Braced, unhyphenated or all-zero ids yield null.
        var t = (messageId ?? "").Trim();
        if (!System.Guid.TryParseExact(t, "D", out var g) || g == System.Guid.Empty)
            return null;
        return g.ToString("D");
    }

    /// <summary>Extracts operation/source for rejected rows without re-running full validation.</summary>
    private static (string Operation, CommandSource Source) PeekEnvelope(byte[] rawBody)
    {
        try
        {
            // Malformed JSON raises JsonException, which the catch turns into ("SALE", null). A
            // root that is not an object gets the same fallback.
            using var doc = System.Text.Json.JsonDocument.Parse(rawBody);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return ("SALE", null);

            string operation = null;
            string system = null;
            string instanceId = null;
            string documentId = null;

            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Property names match case-insensitively. If a name appears more than once, the
                // last string value wins, and a non-string operation is ignored.
                if (p.NameEquals("operation") || string.Equals(p.Name, "operation", System.StringComparison.OrdinalIgnoreCase))
                {
                    if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                        operation = p.Value.GetString();
                    continue;
                }

                if (string.Equals(p.Name, "source", System.StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    foreach (var s in p.Value.EnumerateObject())
                    {
                        // Non-string source fields are skipped, so a numeric documentId, for
                        // example, leaves documentId null.
                        if (s.Value.ValueKind != System.Text.Json.JsonValueKind.String)
                            continue;
                        if (string.Equals(s.Name, "system", System.StringComparison.OrdinalIgnoreCase))
                            system = s.Value.GetString();
                        else if (string.Equals(s.Name, "instanceId", System.StringComparison.OrdinalIgnoreCase))
                            instanceId = s.Value.GetString();
                        else if (string.Equals(s.Name, "documentId", System.StringComparison.OrdinalIgnoreCase))
                            documentId = s.Value.GetString();
                    }
                }
            }

            // For example, " correction " becomes "CORRECTION" and is kept only if
            // ConnectorContract lists it. A missing or unknown operation becomes "SALE".
            operation = (operation ?? "").Trim().ToUpperInvariant();
            if (!ConnectorContract.Operations.Contains(operation))
                operation = "SALE";

            CommandSource source = null;
            // A source object is created only when at least one of its three fields was found as a
            // string.
            if (system is not null || instanceId is not null || documentId is not null)
            {
                source = new CommandSource
                {
                    System = system,
                    InstanceId = instanceId,
                    DocumentId = documentId,
                };
            }

            return (operation, source);
        }
        catch (System.Text.Json.JsonException)
        {
            return ("SALE", null);
        }
    }
}
