/*
 * Stores incoming sale, return and cancel commands as rows of the IntegrationInbox table and moves
 * those rows through the Received, Claimed, Failed and Completed processing states. Each
 * AcceptAsync overload validates the source identity, builds a row carrying hashes and the
 * serialized command, and stamps the delivery transport and result mode. AcceptBuiltAsync then
 * looks up an existing row by Operation and SourceKey under a single-writer semaphore: it inserts
 * when none exists, and otherwise reports a replay or a conflict by comparing fiscal payload
 * hashes. TryClaimAsync succeeds only for Received, Failed or stale Claimed rows, while the Mark
 * methods update a row by Id without checking its state. The remaining methods are read queries
 * for lookup, keyset paging and health counts.
 */
using System.Text.Json;
using CalneRel.Core.Connector;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services.Connector;

/// <summary>Durable at-least-once inbox rows in the main POS SQLite DB.</summary>
    public sealed class IntegrationInboxRepository : IIntegrationInboxRepository
    {
        /// <summary>
        /// Shared by serialization in Build and the correction overloads and by the Deserialize
        /// helpers. Property names are written in camelCase and matched case-sensitively on read,
        /// so stored CommandJson only round-trips with these same options. Changing the naming
        /// policy would leave older rows' properties unmatched and at their defaults. With Never,
        /// null properties are written too.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
            WriteIndented = false,
        };

        private readonly ISqliteConnectionProvider _provider;
        /// <summary>
        /// Serializes the check-then-insert in AcceptBuiltAsync, but only within this instance.
        /// Inserts from other instances or connections are handled by the constraint-violation
        /// path.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public IntegrationInboxRepository(ISqliteConnectionProvider provider)
        {
            // Only the provider is kept; every method fetches the connection from it at call time.
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        /// <summary>
        /// GuardIdentity runs first, so a missing source part, a blank reference-data version or a
        /// non-UTC timestamp throws before any key, hash or JSON is computed.
        /// </summary>
        public Task<InboxAcceptance> AcceptAsync(
            SaleCommandV1 command,
            string referenceDataVersion,
            DateTime receivedAtUtc,
            ConnectorDelivery delivery,
            CancellationToken ct = default)
        {
            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            var (sourceSystem, sourceInstanceId, sourceDocumentId, refVersion) =
                GuardIdentity(command.Source, referenceDataVersion, receivedAtUtc, ct);

            // Duplicate detection uses Operation together with this key. The same key can
            // therefore exist once as SALE and once each as RETURN and CANCEL.
            var sourceKey = IdempotencyKey.For(command.Source);
            var candidate = Build(command, sourceKey, refVersion, receivedAtUtc, sourceSystem, sourceInstanceId, sourceDocumentId);
            Stamp(candidate, delivery);
            return AcceptBuiltAsync(candidate, ct);
        }

        /// <summary>Accepts a <c>RETURN</c> correction command.</summary>
        public Task<InboxAcceptance> AcceptAsync(
            ReturnCommandV1 command,
            string referenceDataVersion,
            DateTime receivedAtUtc,
            ConnectorDelivery delivery,
            CancellationToken ct = default)
        {
            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            var (sourceSystem, sourceInstanceId, sourceDocumentId, refVersion) =
                GuardIdentity(command.Source, referenceDataVersion, receivedAtUtc, ct);

            var sourceKey = IdempotencyKey.For(command.Source);
            // Correction rows get their fiscal and envelope hashes from the return-specific
            // CanonicalPayload functions and are built with a fixed "RETURN" operation. A null
            // schema version is stored as an empty string.
            var candidate = BuildCorrection(
                "RETURN", sourceKey, refVersion, receivedAtUtc,
                sourceSystem, sourceInstanceId, sourceDocumentId,
                CanonicalEncoding.Text(command.MessageId),
                command.SchemaVersion?.Trim() ?? "",
                CanonicalPayload.ReturnSha256Hex(command),
                CanonicalPayload.ReturnEnvelopeSha256Hex(command),
                JsonSerializer.Serialize(command, JsonOptions));
            Stamp(candidate, delivery);
            return AcceptBuiltAsync(candidate, ct);
        }

        /// <summary>Accepts a <c>CANCEL</c> correction command.</summary>
        public Task<InboxAcceptance> AcceptAsync(
            CancelCommandV1 command,
            string referenceDataVersion,
            DateTime receivedAtUtc,
            ConnectorDelivery delivery,
            CancellationToken ct = default)
        {
            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            var (sourceSystem, sourceInstanceId, sourceDocumentId, refVersion) =
                GuardIdentity(command.Source, referenceDataVersion, receivedAtUtc, ct);

            var sourceKey = IdempotencyKey.For(command.Source);
            // Same path as the return overload, but with the cancel-specific hash functions and
            // the "CANCEL" operation.
            var candidate = BuildCorrection(
                "CANCEL", sourceKey, refVersion, receivedAtUtc,
                sourceSystem, sourceInstanceId, sourceDocumentId,
                CanonicalEncoding.Text(command.MessageId),
                command.SchemaVersion?.Trim() ?? "",
                CanonicalPayload.CancelSha256Hex(command),
                CanonicalPayload.CancelEnvelopeSha256Hex(command),
                JsonSerializer.Serialize(command, JsonOptions));
            Stamp(candidate, delivery);
            return AcceptBuiltAsync(candidate, ct);
        }

        /// <summary>
        /// Null transport or result mode is stored as an empty string, matching the NOT NULL
        /// DEFAULT '' columns added by the schema migration.
        /// </summary>
        private static void Stamp(IntegrationInbox candidate, ConnectorDelivery delivery)
        {
            candidate.Transport = delivery.Transport ?? "";
            candidate.ResultMode = delivery.ResultMode ?? "";
        }

        private async Task<InboxAcceptance> AcceptBuiltAsync(IntegrationInbox candidate, CancellationToken ct)
        {
            var conn = _provider.GetConnection();
            // The wait sits outside the try block. If cancellation fires while waiting, the lock
            // was never taken and the finally block does not release it; moving the wait inside
            // the try would let Release over-count the semaphore.
            await _writeLock.WaitAsync(ct);
            try
            {
                // This lookup uses the same Operation and SourceKey pair as the unique index
                // UX_IntegrationInbox_Operation_SourceKey.
                var existing = await GetByOperationAndSourceKeyAsync(candidate.Operation, candidate.SourceKey, ct);
                if (existing is not null)
                {
                    // The stored row is returned, not the candidate. The new delivery's Transport
                    // and ResultMode are not recorded for a duplicate.
                    return Classify(existing, candidate.FiscalPayloadHash);
                }

                try
                {
                    // A second row with the same Operation and SourceKey is rejected by the
                    // composite unique index with a Constraint result, which is caught below.
                    await conn.InsertAsync(candidate);
                    return new InboxAcceptance(InboxOutcome.New, candidate);
                }
                catch (SQLiteException ex) when (ex.Result == SQLite3.Result.Constraint)
                {
                    // Race: concurrent insert for the same Operation+SourceKey.
                    var winner = await GetByOperationAndSourceKeyAsync(candidate.Operation, candidate.SourceKey, ct);
                    // If the constraint that failed was not the Operation and SourceKey pair, no
                    // matching row exists and the original exception is rethrown.
                    if (winner is not null)
                    {
                        return Classify(winner, candidate.FiscalPayloadHash);
                    }

                    throw;
                }
            }
            finally
            {
                // Released on every path out of the try, including the rethrow.
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Returns the canonicalized source parts and reference-data version. Empty values and a
        /// Kind other than Utc throw ArgumentException. A Local or Unspecified timestamp is
        /// rejected even when its clock value happens to be UTC.
        /// </summary>
        private static (string SourceSystem, string SourceInstanceId, string SourceDocumentId, string RefVersion)
            GuardIdentity(CommandSource source, string referenceDataVersion, DateTime receivedAtUtc, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var sourceSystem = CanonicalEncoding.Text(source?.System);
            var sourceInstanceId = CanonicalEncoding.Text(source?.InstanceId);
            var sourceDocumentId = CanonicalEncoding.Text(source?.DocumentId);
            if (sourceSystem.Length == 0 || sourceInstanceId.Length == 0 || sourceDocumentId.Length == 0)
            {
                throw new ArgumentException("Source system, instanceId, and documentId are required.", nameof(source));
            }

            var refVersion = CanonicalEncoding.Text(referenceDataVersion);
            if (refVersion.Length == 0)
            {
                throw new ArgumentException("Reference-data version is required.", nameof(referenceDataVersion));
            }

            if (receivedAtUtc.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Received timestamp must have DateTimeKind.Utc.", nameof(receivedAtUtc));
            }

            return (sourceSystem, sourceInstanceId, sourceDocumentId, refVersion);
        }

        /// <summary>
        /// Filters only on SourceKey with no ordering. When one key is stored under several
        /// operations, the row returned is whichever one the query yields first.
        /// </summary>
        public async Task<IntegrationInbox?> GetBySourceKeyAsync(string sourceKey, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var conn = _provider.GetConnection();
            return await conn.Table<IntegrationInbox>().Where(r => r.SourceKey == sourceKey).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Matches the composite unique index, so at most one row can exist for a given pair.
        /// </summary>
        public async Task<IntegrationInbox?> GetByOperationAndSourceKeyAsync(string operation, string sourceKey, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var conn = _provider.GetConnection();
            return await conn.Table<IntegrationInbox>()
                .Where(r => r.Operation == operation && r.SourceKey == sourceKey)
                .FirstOrDefaultAsync();
        }

        public async Task<IntegrationInbox?> GetByMessageIdAsync(string messageId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // The input must be a non-empty GUID in the hyphenated 36-character "D" form after
            // trimming; anything else returns null without a query. The parsed value is
            // reformatted in lowercase, and NOCASE lets it match a row stored in uppercase.
            if (!Guid.TryParseExact((messageId ?? "").Trim(), "D", out var g) || g == Guid.Empty)
            {
                return null;
            }

            var conn = _provider.GetConnection();
            // If several rows share a message id, ORDER BY Id with LIMIT 1 returns the earliest
            // inserted one.
            var rows = await conn.QueryAsync<IntegrationInbox>(
                @"SELECT * FROM IntegrationInbox
                  WHERE MessageId = ? COLLATE NOCASE
                  ORDER BY Id ASC
                  LIMIT 1",
                g.ToString("D"));
            return rows.Count == 0 ? null : rows[0];
        }

        public async Task<IntegrationInbox?> GetByIdAsync(int id, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var conn = _provider.GetConnection();
            return await conn.Table<IntegrationInbox>().Where(r => r.Id == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// A single UPDATE acts as an atomic compare-and-set. It succeeds when the row is Received,
        /// Failed, or Claimed with ClaimedAtUtc at or before staleBeforeUtc. For example, a claim
        /// taken at 10:00 is not reclaimable when staleBeforeUtc is 09:59, but it is when
        /// staleBeforeUtc is 10:01. A missing id, a fresh claim or a Completed row updates nothing
        /// and returns false.
        /// </summary>
        public async Task<bool> TryClaimAsync(
            int id,
            DateTime claimedAtUtc,
            DateTime staleBeforeUtc,
            string correlationId,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            RequireUtc(claimedAtUtc, nameof(claimedAtUtc));
            RequireUtc(staleBeforeUtc, nameof(staleBeforeUtc));

            var conn = _provider.GetConnection();
            // Parameters are positional: the new state, claim time, correlation id and claim time
            // again (as UpdatedAtUtc), then the id, the two claimable states, the Claimed state
            // and the stale cutoff. Reordering the SQL requires reordering these values. A
            // successful claim also clears the previous error.
            var rows = await conn.ExecuteAsync(
                @"UPDATE IntegrationInbox
                  SET ProcessingState = ?, ClaimedAtUtc = ?, CorrelationId = ?,
                      LastErrorCode = NULL, LastErrorMessage = NULL, UpdatedAtUtc = ?
                  WHERE Id = ?
                    AND (ProcessingState = ?
                         OR ProcessingState = ?
                         OR (ProcessingState = ? AND ClaimedAtUtc IS NOT NULL AND ClaimedAtUtc <= ?))",
                "Claimed",
                claimedAtUtc,
                correlationId,
                claimedAtUtc,
                id,
                "Received",
                "Failed",
                "Claimed",
                staleBeforeUtc);
            return rows == 1;
        }

        /// <summary>
        /// The update is unconditional on state, and a missing id silently does nothing.
        /// ClaimedAtUtc and CorrelationId are left as they were; the error fields are cleared.
        /// </summary>
        public async Task MarkCompletedAsync(int id, DateTime completedAtUtc, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            RequireUtc(completedAtUtc, nameof(completedAtUtc));
            var conn = _provider.GetConnection();
            await conn.ExecuteAsync(
                @"UPDATE IntegrationInbox
                  SET ProcessingState = ?, CompletedAtUtc = ?, UpdatedAtUtc = ?,
                      LastErrorCode = NULL, LastErrorMessage = NULL
                  WHERE Id = ?",
                "Completed",
                completedAtUtc,
                completedAtUtc,
                id);
        }

        /// <summary>
        /// ClaimedAtUtc and CorrelationId are kept. TryClaimAsync can take a Failed row regardless
        /// of its error code, whereas ResetFailedForRetryAsync acts only on retryable codes.
        /// </summary>
        public async Task MarkFailedAsync(
            int id,
            string errorCode,
            string errorMessage,
            DateTime failedAtUtc,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            RequireUtc(failedAtUtc, nameof(failedAtUtc));
            var conn = _provider.GetConnection();
            await conn.ExecuteAsync(
                @"UPDATE IntegrationInbox
                  SET ProcessingState = ?, LastErrorCode = ?, LastErrorMessage = ?, UpdatedAtUtc = ?
                  WHERE Id = ?",
                "Failed",
                errorCode,
                errorMessage,
                failedAtUtc,
                id);
        }

        /// <summary>
        /// Keyset paging, newest first. Rows come strictly after the cursor (beforeReceivedTicks,
        /// beforeId) in descending order, and a limit of zero or less becomes 50. With cursor (T,
        /// 17), rows received before T are included, and rows at exactly T only when their Id is
        /// below 17, so rows sharing a timestamp are neither skipped nor repeated. ReceivedAtUtc is
        /// compared with a tick count, so this assumes DateTime columns are stored as ticks.
        /// </summary>
        public async Task<IReadOnlyList<InboxHealthRow>> GetRecentHealthAsync(int limit, long beforeReceivedTicks, int beforeId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            if (limit <= 0)
            {
                limit = 50;
            }

            var conn = _provider.GetConnection();
            return await conn.QueryAsync<InboxHealthRow>(
                @"SELECT i.Id AS Id, i.Operation AS Operation, i.SourceSystem AS SourceSystem, i.SourceInstanceId AS SourceInstanceId,
                         i.SourceDocumentId AS SourceDocumentId, i.MessageId AS MessageId,
                         i.ProcessingState AS ProcessingState, i.ReceivedAtUtc AS ReceivedAtUtc,
                         i.CompletedAtUtc AS CompletedAtUtc, i.LastErrorCode AS LastErrorCode,
                         i.LastErrorMessage AS LastErrorMessage,
                         t.TransactionNumber AS TransactionNumber, t.SubmissionState AS SubmissionState
                  FROM IntegrationInbox i
                  LEFT JOIN ""Transaction"" t ON t.IntegrationInboxId = i.Id
                  WHERE i.ReceivedAtUtc < ? OR (i.ReceivedAtUtc = ? AND i.Id < ?)
                  ORDER BY i.ReceivedAtUtc DESC, i.Id DESC
                  LIMIT ?",
                beforeReceivedTicks,
                beforeReceivedTicks,
                beforeId,
                limit);
        }

        public async Task<IReadOnlyList<InboxHealthRow>> QueryActivityAsync(
            ConnectorActivityFilter filter,
            int limit,
            long beforeReceivedTicks,
            int beforeId,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // A null filter is replaced with a default filter. The limit and cursor are passed
            // unchanged to ConnectorActivityQuery.BuildPage, which produces both the SQL and its
            // arguments.
            var (sql, args) = ConnectorActivityQuery.BuildPage(filter ?? new ConnectorActivityFilter(), limit, beforeReceivedTicks, beforeId);
            var conn = _provider.GetConnection();
            return await conn.QueryAsync<InboxHealthRow>(sql, args);
        }

        /// <summary>
        /// Counts inbox rows per combination of processing state, submission state and last error
        /// code. Rows without a transaction are grouped under a null SubmissionState. The partial
        /// unique index on Transaction.IntegrationInboxId keeps the join from counting an inbox row
        /// twice.
        /// </summary>
        public async Task<IReadOnlyList<InboxStateAggregate>> GetStateAggregatesAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var conn = _provider.GetConnection();
            return await conn.QueryAsync<InboxStateAggregate>(
                @"SELECT i.ProcessingState AS ProcessingState, t.SubmissionState AS SubmissionState,
                         i.LastErrorCode AS LastErrorCode, COUNT(*) AS Count
                  FROM IntegrationInbox i
                  LEFT JOIN ""Transaction"" t ON t.IntegrationInboxId = i.Id
                  GROUP BY i.ProcessingState, t.SubmissionState, i.LastErrorCode");
        }

        /// <summary>
        /// Blank inputs after trimming return false without querying. Otherwise the method returns
        /// true when at least one SALE row matches both source parts.
        /// </summary>
        public async Task<bool> HasSaleFromSourceInstanceAsync(string sourceSystem, string sourceInstanceId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var ss = (sourceSystem ?? string.Empty).Trim();
            var id = (sourceInstanceId ?? string.Empty).Trim();
            if (ss.Length == 0 || id.Length == 0)
            {
                return false;
            }

            var conn = _provider.GetConnection();
            var n = await conn.ExecuteScalarAsync<int>(
                @"SELECT COUNT(1) FROM IntegrationInbox
                  WHERE Operation = ? AND SourceSystem = ? AND SourceInstanceId = ? LIMIT 1",
                "SALE",
                ss,
                id);
            return n > 0;
        }

        public async Task<bool> HasAnySaleAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var conn = _provider.GetConnection();
            var n = await conn.ExecuteScalarAsync<int>(
                @"SELECT COUNT(1) FROM IntegrationInbox WHERE Operation = ? LIMIT 1",
                "SALE");
            return n > 0;
        }

        /// <summary>
        /// Moves a Failed row back to Received and clears the claim, correlation and error fields,
        /// so it is claimable as a fresh row. Returns true only when the row was Failed with a code
        /// in RetryableErrorCodes.
        /// </summary>
        public async Task<bool> ResetFailedForRetryAsync(int id, DateTime nowUtc, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            RequireUtc(nowUtc, nameof(nowUtc));

            var codes = ConnectorProblemCatalog.RetryableErrorCodes;
            // One placeholder is generated per retryable code. With two codes, the SQL ends in "IN
            // (?, ?)" and the arguments are Received, nowUtc, id, Failed, code1, code2, in the
            // order the placeholders appear.
            var placeholders = string.Join(", ", codes.Select(_ => "?"));
            var args = new List<object?> { "Received", nowUtc, id, "Failed" };
            args.AddRange(codes);

            var conn = _provider.GetConnection();
            var rows = await conn.ExecuteAsync(
                $@"UPDATE IntegrationInbox
                   SET ProcessingState = ?, ClaimedAtUtc = NULL, CorrelationId = NULL,
                       LastErrorCode = NULL, LastErrorMessage = NULL, UpdatedAtUtc = ?
                   WHERE Id = ? AND ProcessingState = ? AND LastErrorCode IN ({placeholders})",
                args.ToArray());
            return rows == 1;
        }

        /// <summary>
        /// Only FiscalPayloadHash is compared, ordinally and case-sensitively. A duplicate whose
        /// differences show up only in EnvelopeHash is therefore a Replay, not a Conflict.
        /// </summary>
        private static InboxAcceptance Classify(IntegrationInbox existing, string candidateHash)
        {
            if (!string.Equals(existing.FiscalPayloadHash, candidateHash, StringComparison.Ordinal))
            {
                return new InboxAcceptance(InboxOutcome.Conflict, existing);
            }

            return new InboxAcceptance(InboxOutcome.Replay, existing);
        }

        /// <summary>
        /// A sale row starts in Received, with CreatedAtUtc and UpdatedAtUtc set to the receive
        /// time. PayloadSizeBytes is the UTF-8 byte count of the stored JSON, so a single "é"
        /// counts as 2 bytes.
        /// </summary>
        private static IntegrationInbox Build(
            SaleCommandV1 command,
            string sourceKey,
            string referenceDataVersion,
            DateTime receivedAtUtc,
            string sourceSystem,
            string sourceInstanceId,
            string sourceDocumentId)
        {
            var json = JsonSerializer.Serialize(command, JsonOptions);
            return new IntegrationInbox
            {
                Operation = "SALE",
                SourceKey = sourceKey,
                SourceSystem = sourceSystem,
                SourceInstanceId = sourceInstanceId,
                SourceDocumentId = sourceDocumentId,
                MessageId = (command.MessageId ?? string.Empty).Trim(),
                FiscalPayloadHash = CanonicalPayload.Sha256Hex(command),
                EnvelopeHash = CanonicalPayload.EnvelopeSha256Hex(command),
                SchemaVersion = (command.SchemaVersion ?? string.Empty).Trim(),
                ReferenceDataVersion = referenceDataVersion,
                CommandJson = json,
                PayloadSizeBytes = System.Text.Encoding.UTF8.GetByteCount(json),
                ReceivedAtUtc = receivedAtUtc,
                ProcessingState = "Received",
                CreatedAtUtc = receivedAtUtc,
                UpdatedAtUtc = receivedAtUtc,
            };
        }

        /// <summary>
        /// Same row shape as Build, but the hashes, message id, schema version and JSON are all
        /// supplied by the caller.
        /// </summary>
        private static IntegrationInbox BuildCorrection(
            string operation,
            string sourceKey,
            string referenceDataVersion,
            DateTime receivedAtUtc,
            string sourceSystem,
            string sourceInstanceId,
            string sourceDocumentId,
            string messageId,
            string schemaVersion,
            string fiscalHash,
            string envelopeHash,
            string json)
        {
            return new IntegrationInbox
            {
                Operation = operation,
                SourceKey = sourceKey,
                SourceSystem = sourceSystem,
                SourceInstanceId = sourceInstanceId,
                SourceDocumentId = sourceDocumentId,
                MessageId = messageId,
                FiscalPayloadHash = fiscalHash,
                EnvelopeHash = envelopeHash,
                SchemaVersion = schemaVersion,
                ReferenceDataVersion = referenceDataVersion,
                CommandJson = json,
                PayloadSizeBytes = System.Text.Encoding.UTF8.GetByteCount(json),
                ReceivedAtUtc = receivedAtUtc,
                ProcessingState = "Received",
                CreatedAtUtc = receivedAtUtc,
                UpdatedAtUtc = receivedAtUtc,
            };
        }

        /// <summary>
        /// The null-forgiving operator only silences the compiler. A JSON literal null still yields
        /// null here.
        /// </summary>
        internal static SaleCommandV1 DeserializeCommandJson(string json)
            => JsonSerializer.Deserialize<SaleCommandV1>(json, JsonOptions)!;

        internal static ReturnCommandV1 DeserializeReturnJson(string json)
            => JsonSerializer.Deserialize<ReturnCommandV1>(json, JsonOptions)!;

        internal static CancelCommandV1 DeserializeCancelJson(string json)
            => JsonSerializer.Deserialize<CancelCommandV1>(json, JsonOptions)!;

        /// <summary>
        /// Checks only DateTime.Kind, not the clock value.
        /// </summary>
        private static void RequireUtc(DateTime value, string parameterName)
        {
            if (value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must have DateTimeKind.Utc.", parameterName);
            }
        }
    }
