/*
 * Moves command files dropped into an inbox folder through a processing folder and then into
 * completed, failed or quarantine, writing PDF, status, catalog and error report files beside
 * them. StartAsync starts a long-running mode: a folder watcher, a periodic scanner and startup
 * recovery all push paths into a bounded channel that one worker reads. DrainOnceAsync is a
 * one-shot pass that processes files directly under a non-blocking gate. Both end in
 * ProcessReadyFileAsync, which claims full paths in a shared concurrent set, then validates,
 * accepts and processes each file through the command router and raises ProcessingCompleted.
 * RootPath is set by both modes, and every folder path is derived from it.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

using CalneRel.Core.Connector;
using CalneRel.Services.Support;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>File-drop transport: validate → inbox → receipt → ATK. Durable on-disk queue, duplicate-delivery safe, restart-safe. No ERP business entries; the client only drops structured files.</summary>
public sealed class ConnectorFileDropService : IConnectorFileDropService, IDisposable
{
    /// <summary>
    /// Subfolder names under the root. EnsureFolders creates these and a "results" folder.
    /// </summary>
    public const string InboxFolderName = "inbox";
    public const string ProcessingFolderName = "processing";
    public const string CompletedFolderName = "completed";
    public const string FailedFolderName = "failed";
    public const string QuarantineFolderName = "quarantine";
    public const string ArtifactsFolderName = "artifacts";

    /// <summary>
    /// Marks a file as ready. The watcher filter, every scan and HasValidReadyName use it, and the
    /// name part before it is the message id.
    /// </summary>
    private const string ReadySuffix = ".ready.json";
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes. Empty files and files larger than this are quarantined
    /// before they are read.
    /// </summary>
    private const long MaxPayloadBytes = 1 << 20;
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Periodic scans re-queue a processing file only if its last write time is at least this old.
    /// </summary>
    private static readonly TimeSpan ProcessingRetryAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Supplies the reference data snapshot that is fetched again for every accepted file.
    /// </summary>
    private IConnectorReferenceDataProvider _referenceData;
    private readonly ConnectorCommandRouter _router;
    private readonly IConnectorResultService? _results;
    private readonly ISupportEventLog? _supportEvents;
    private readonly IConnectorArtifactSink? _artifactSink;
    /// <summary>
    /// Used as a concurrent set of claimed full paths, compared case-insensitively; the byte value
    /// is unused. ProcessReadyFileAsync adds and removes entries, Queue only reads them, and
    /// StopCoreAsync clears them.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _queuedOrRunning = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes StartAsync and StopAsync so that only one watcher, worker and scanner set exists
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Allows one drain pass at a time. It is tried with a zero timeout, so a second caller never
    /// waits.
    /// </summary>
    private readonly SemaphoreSlim _drainGate = new(1, 1);
    private FileSystemWatcher? _watcher;
    private CancellationTokenSource? _cts;
    private Channel<string>? _queue;
    private Task? _worker;
    private Task? _scanner;
    /// <summary>
    /// True from StartAsync until StopCoreAsync cancels the run and sets _cts to null.
    /// </summary>
    public bool IsRunning => _cts is { IsCancellationRequested: false };
    /// <summary>
    /// Empty until StartAsync or DrainOnceAsync sets it. SweepResultsBestEffortAsync checks for
    /// this empty value and does nothing.
    /// </summary>
    public string RootPath { get; private set; }
    public string Transport { get; private set; }

    public event EventHandler<ConnectorFileDropOutcome>? ProcessingCompleted;

    /// <summary>
    /// Builds the router from the processor and the optional correction processor. The other
    /// optional services may be null, and every use of them checks for null first.
    /// </summary>
    public ConnectorFileDropService(
        IIntegrationProcessor processor,
        IConnectorReferenceDataProvider referenceDataProvider,
        ICorrectionProcessor? correctionProcessor = null,
        IConnectorArtifactSink? artifactSink = null,
        IConnectorResultService? resultService = null,
        ISupportEventLog? supportEvents = null)
    {
        _referenceData = referenceDataProvider;
        _router = new ConnectorCommandRouter(processor, correctionProcessor);
        _results = resultService;
        _supportEvents = supportEvents;
        _artifactSink = artifactSink;
        RootPath = "";
        Transport = "FILE_DROP";
    }

    public async Task StartAsync(string rootPath, CancellationToken ct = default)
    {
        // The path is validated before the lifecycle lock is taken, so a bad root throws without
        // stopping a run that is already going.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        string fullRoot = Path.GetFullPath(rootPath);
        if (!Directory.Exists(fullRoot))
            throw new DirectoryNotFoundException("Connector root folder does not exist: " + fullRoot);

        await _lifecycle.WaitAsync(ct);
        try
        {
            // Starting again first tears down the previous run, including its claim set, so the
            // recovery scan below can safely re-queue everything.
            await StopCoreAsync();
            RootPath = fullRoot;
            Transport = "FILE_DROP";
            EnsureFolders(fullRoot);
            // If the caller cancels at this point, the old run is already stopped and nothing new
            // has started.
            ct.ThrowIfCancellationRequested();
            // The run gets its own token source and does not use ct, so ct can only abort the
            // startup. StopAsync ends the run.
            _cts = new CancellationTokenSource();
            // The channel holds at most 256 paths. With DropWrite, a write to a full channel
            // discards the new path instead of blocking the watcher thread. The file stays on
            // disk, so a later scan queues it again.
            _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(256)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropWrite
            });
            _worker = Task.Run(() => WorkerLoopAsync(_cts.Token), _cts.Token);
            _scanner = Task.Run(() => ScannerLoopAsync(_cts.Token), _cts.Token);
            try
            {
                // The watcher covers only the top level of the inbox and only names with the ready
                // suffix. Events stay off until the handlers are attached.
                _watcher = new FileSystemWatcher(InboxPath, "*" + ReadySuffix)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = false
                };
                // Renamed is handled as well as Created, so a file written under another name and
                // then renamed to the ready suffix is also seen.
                _watcher.Created += OnReadyFile;
                _watcher.Renamed += OnReadyFile;
                // A watcher error, for example an overflowed event buffer, is answered with a full
                // inbox scan.
                _watcher.Error += OnWatcherError;
                _watcher.EnableRaisingEvents = true;
            }
            catch
            {
                // Network shares / sandboxes can refuse watchers. The scanner remains authoritative.
                _watcher = null;
            }
            // Startup recovery re-queues every processing file, however fresh, because the claim
            // set is empty after the stop. It runs before the inbox scan so that interrupted
            // claims enter the FIFO channel first.
            ScanProcessing(includeFresh: true);
            ScanInbox();
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public Task<DrainSummary> DrainOnceAsync(string rootPath, CancellationToken ct = default) => DrainOnceAsync(rootPath, false, ct);

    public Task<DrainSummary> DrainOnceAsync(string rootPath, bool durableArtifactCopy, CancellationToken ct = default) => DrainOnceAsync(rootPath, durableArtifactCopy, "FILE_DROP", ct);

    /// <summary>
    /// Processes files on the caller's flow, without the channel or worker. The summary receives
    /// the number of settled files, the number still waiting, an I/O error flag, and a fourth flag
    /// that is true only when another drain held the gate.
    /// </summary>
    public async Task<DrainSummary> DrainOnceAsync(string rootPath, bool durableArtifactCopy, string transport, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        string fullRoot = Path.GetFullPath(rootPath);
        // A zero timeout makes this a try-acquire that returns false at once if the gate is held.
        if (!await _drainGate.WaitAsync(0, ct))
        {
            // A scheduled pass or a connector worker is already draining. Concurrent passes
            // would process the same durable rows twice; report the contention instead so the
            // caller can re-check a moment later.
            return new DrainSummary(0, 0, false, true);
        }

        try
        {
            // The folder properties read RootPath, so these assignments also redirect every later
            // path computation, including those of a started run. Transport is passed on to
            // AcceptAsync for each file.
            EnsureFolders(fullRoot);
            RootPath = fullRoot;
            Transport = transport;

            // Holds every path tried in this pass. An inbox file moved into processing has a new
            // path, so a later round can retry it once more under its processing path.
            HashSet<string> attempted = new(StringComparer.OrdinalIgnoreCase);
            bool ioError = false;

            // Inbox+processing are re-scanned until no unattempted file remains (bounded), so
            // files dropped while the pass is running are picked up in the same pass. Each file
            // is attempted at most once per pass.
            for (int pass = 0; pass < 100; pass++)
            {
                ct.ThrowIfCancellationRequested();
                (List<string> processingSnapshot, bool processingScanError) = SafeList(ProcessingPath);
                (List<string> inboxSnapshot, bool inboxScanError) = SafeList(InboxPath);
                // Scan errors add up across rounds and are reported in the summary. A directory
                // that cannot be listed counts as empty.
                ioError |= processingScanError || inboxScanError;

                // HashSet.Add returns false for a path already tried, so the filter keeps only new
                // paths. Processing files come first, ahead of new inbox files.
                List<string> batch = processingSnapshot.Concat(inboxSnapshot).Where(p => attempted.Add(p)).ToList();
                // The loop ends on the first round that finds nothing new, or after 100 rounds.
                if (batch.Count == 0) break;
                foreach (string path in batch)
                {
                    ct.ThrowIfCancellationRequested();
                    using ISupportStep? step = _supportEvents?.Step("connector", "intake");
                    try
                    {
                        // Returns without any work if the worker of a started run already holds
                        // the claim for this path.
                        await ProcessReadyFileAsync(path, durableArtifactCopy, ct);
                        step?.Ok();
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Only cancellation of the caller's token stops the drain. Every other
                        // exception is recorded on the support step by type name, and the next
                        // file is tried.
                        throw;
                    }
                    catch (Exception error)
                    {
                        step?.Fail(error.GetType().Name);
                    }
                }
            }

            // Each drain also settles already-sent messages toward their terminal result.
            await SweepResultsBestEffortAsync(ct);
            (List<string> inbox, bool inboxError) = SafeList(InboxPath);
            (List<string> processing, bool processingError) = SafeList(ProcessingPath);
            // Remaining counts ready files still in inbox and processing after the pass. Example:
            // 5 tried and 1 left in processing gives 4 settled and 1 remaining.
            ioError = ioError || inboxError || processingError;
            // Files dropped during the final sweep can make remaining larger than attempted.
            // Example: 2 tried and 3 newly arrived gives 2 - 3 = -1, which Math.Max clamps to 0.
            int remaining = inbox.Count + processing.Count;
            // failed + quarantine are archived error artifacts, not attempted work.
            return new DrainSummary(Math.Max(0, attempted.Count - remaining), remaining, ioError, false);
        }
        finally
        {
            _drainGate.Release();
        }
    }

    /// <summary>Lists the *.ready.json files in <paramref name="dir"/> with the same tolerance the
    /// long-running scanner has: a locked or temporarily unavailable directory is listed as
    /// empty and reported, instead of aborting the whole pass.</summary>
    private static (List<string> Files, bool IoError) SafeList(string dir)
    {
        try
        {
            // A directory that does not exist is listed as empty and is not counted as an I/O
            // error.
            return (!Directory.Exists(dir)
                ? []
                : Directory.EnumerateFiles(dir, "*" + ReadySuffix, SearchOption.TopDirectoryOnly).ToList(), false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Returns an empty list with the error flag set, matching the scanner's handling of
            // the same exceptions.
            return ([], true);
        }
    }

    /// <summary>
    /// Waits for the lifecycle lock with no timeout and no token, so it also waits for a StartAsync
    /// that is still running.
    /// </summary>
    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync();
        try { await StopCoreAsync(); }
        finally { _lifecycle.Release(); }
    }

    public Task ProcessReadyFileAsync(string filePath, CancellationToken ct = default) => ProcessReadyFileAsync(filePath, false, ct);

    /// <summary>
    /// The first claim is on the path as given. An inbox path also claims its future processing
    /// path, so a processing scan that sees the moved file skips it. Either claim failing means
    /// another caller owns the file, and this call returns silently.
    /// </summary>
    public async Task ProcessReadyFileAsync(string filePath, bool durableArtifactCopy, CancellationToken ct = default)
    {
        // The file watcher, scanner and startup recovery may all see the same source file.
        // The key is the physical full path that is about to be claimed; duplicate business
        // messages arriving with different paths remain protected by IntegrationInbox.
        string fullPath = Path.GetFullPath(filePath);
        if (!_queuedOrRunning.TryAdd(fullPath, 0))
            return;
        // An inbox file is moved into processing under the same name, so that path is claimed too.
        string processingKey = Path.GetFullPath(Path.Combine(ProcessingPath, Path.GetFileName(fullPath)));
        // False when the file is already in processing. In that case the two keys are the same and
        // only one claim is taken.
        bool extraClaim = !string.Equals(processingKey, fullPath, StringComparison.OrdinalIgnoreCase);
        if (extraClaim && !_queuedOrRunning.TryAdd(processingKey, 0))
        {
            // Rolls back the first claim so the file can be picked up again later.
            _queuedOrRunning.TryRemove(fullPath, out _);
            return;
        }

        try { await ProcessPathCoreAsync(fullPath, durableArtifactCopy, ct); }
        finally
        {
            // Claims are released even when processing throws, so a failed file can be retried by
            // a later scan.
            _queuedOrRunning.TryRemove(fullPath, out _);
            if (extraClaim) _queuedOrRunning.TryRemove(processingKey, out _);
        }
    }

    private async Task ProcessPathCoreAsync(string filePath, bool durableArtifactCopy, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The file may already have been moved or archived between queuing and now. A missing file
        // is a no-op.
        if (!File.Exists(filePath))
            return;

        string? directory = Path.GetDirectoryName(filePath);
        string processingPath;
        if (PathEquals(directory, InboxPath))
        {
            // The name is checked before the move, so a badly named file goes to quarantine
            // straight from the inbox and never occupies processing.
            if (!HasValidReadyName(filePath, out string fileMessageId))
            {
                await ArchiveAsync(filePath, QuarantinePath, "INVALID_FILE_NAME", "Expected <messageId>.ready.json.", ct);
                return;
            }
            processingPath = Path.Combine(ProcessingPath, Path.GetFileName(filePath));
            // overwrite: false makes the move fail if processing already holds the same name. That
            // case is quarantined as a duplicate. Other IOExceptions, where the target does not
            // exist, pass to the caller.
            try { File.Move(filePath, processingPath, overwrite: false); }
            catch (IOException) when (File.Exists(processingPath))
            {
                await ArchiveAsync(filePath, QuarantinePath, "DUPLICATE_DELIVERY_FILE", "A file with this messageId is already claimed in processing.", ct);
                return;
            }
        }
        else if (PathEquals(directory, ProcessingPath))
        {
            processingPath = filePath;
        }
        else
        {
            // The drain loop records this on its support step, and the worker raises it as an
            // unexpected error outcome.
            throw new InvalidOperationException("Connector file must be inside inbox or processing.");
        }

        // I/O and access failures leave the file in processing. A periodic scan re-queues it once
        // the file's last write time is older than the retry age.
        try { await ProcessClaimedAsync(processingPath, durableArtifactCopy, ct); }
        catch (IOException ex)
        {
            // Leave it in processing; the next scan retries after the transient condition.
            RaiseOutcome(processingPath, false, "File temporarily unavailable; retry scheduled: " + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            RaiseOutcome(processingPath, false, "File access denied; retry scheduled: " + ex.Message);
        }
    }

    private async Task ProcessClaimedAsync(string processingPath, bool durableArtifactCopy, CancellationToken ct)
    {
        // Checked again because processing files can come from scans and recovery, not only from
        // the inbox move.
        if (!HasValidReadyName(processingPath, out string messageId))
        {
            await ArchiveAsync(processingPath, QuarantinePath, "INVALID_FILE_NAME", "Expected <messageId>.ready.json.", ct);
            return;
        }

        FileInfo info = new(processingPath);
        // Uses the on-disk length before the file is read, so an oversized file is never loaded
        // into memory.
        if (info.Length <= 0 || info.Length > MaxPayloadBytes)
        {
            await ArchiveAsync(processingPath, QuarantinePath, "INVALID_FILE_SIZE", $"Payload must be between 1 and {MaxPayloadBytes} bytes; actual {info.Length}.", ct);
            return;
        }

        byte[] body;
        ConnectorCommandEnvelope envelope;
        try
        {
            body = await File.ReadAllBytesAsync(processingPath, ct);
            // Peek only parses the envelope. Malformed JSON is quarantined; any other exception
            // passes up to the caller.
            envelope = ConnectorCommandRouter.Peek(body);
        }
        catch (JsonException ex)
        {
            await ArchiveAsync(processingPath, QuarantinePath, "JSON_INVALID", ex.Message, ct);
            return;
        }

        // The filename id and the payload id must match, ignoring case. For example, a file named
        // with an upper-case GUID matches a payload that carries the same GUID in lower case.
        if (!string.Equals(envelope.MessageId, messageId, StringComparison.OrdinalIgnoreCase))
        {
            await ArchiveAsync(processingPath, QuarantinePath, "MESSAGE_ID_FILE_MISMATCH", $"Filename messageId '{messageId}' differs from payload messageId '{envelope.MessageId}'.", ct);
            return;
        }

        ReferenceDataSnapshot snapshot = await _referenceData.GetSnapshotAsync(ct);
        ConnectorAcceptResult accepted;
        // The acceptance time is taken at this call, and the transport is the service's current
        // Transport value.
        try { accepted = await _router.AcceptAsync(body, snapshot, DateTime.UtcNow, Transport, ct); }
        catch (JsonException ex)
        {
            await ArchiveAsync(processingPath, QuarantinePath, "JSON_INVALID", ex.Message, ct);
            return;
        }

        // The validation result is recorded and published before the file is moved to quarantine.
        if (accepted.Status is ConnectorAcceptStatus.RejectedValidation)
        {
            string detail = string.Join(Environment.NewLine, accepted.Errors.Select(x => $"{x.Code} [{x.Path}]: {x.Message}"));
            await RecordValidationResultBestEffortAsync(messageId, body, accepted.Errors, ct);
            await ArchiveAsync(processingPath, QuarantinePath, "COMMAND_VALIDATION_FAILED", detail, ct);
            return;
        }
        // A conflict goes to failed, not quarantine, and a result is recorded only when the
        // existing inbox row is returned.
        if (accepted.Status is ConnectorAcceptStatus.Conflict)
        {
            await RecordConflictResultBestEffortAsync(messageId, accepted.Inbox, ct);
            await ArchiveAsync(processingPath, FailedPath, "IDEMPOTENCY_CONFLICT", "The source document identity was already accepted with different fiscal content.", ct);
            return;
        }
        if (accepted.Inbox is null)
        {
            await ArchiveAsync(processingPath, FailedPath, "INBOX_ACCEPT_FAILED", "The command was accepted without a durable inbox row.", ct);
            return;
        }

        // Processing is driven by the durable inbox row's id and operation rather than the raw
        // body.
        ConnectorProcessResult result = await _router.ProcessPendingAsync(accepted.Inbox.Id, accepted.Inbox.Operation, ct);
        // The catalog artifact and the result record are written for every status, including Busy
        // and Rejected. Both swallow their own errors.
        await WriteCatalogArtifactBestEffortAsync(processingPath, result.CatalogActions, ct);
        await RecordProcessedResultBestEffortAsync(messageId, accepted.Inbox, result, ct);

        switch (result.Status)
        {
            // The PDF is saved before the move, so an I/O failure while writing it leaves the file
            // in processing for a retry. Only this status raises a confirmed outcome.
            case ConnectorProcessStatus.Completed:
                await SaveArtifactAsync(processingPath, result.PdfArtifact, result.Transaction?.TransactionNumber, durableArtifactCopy, ct);
                await MoveCompletedAsync(processingPath, ct);
                // Example: with no transaction, the message shows the source document id of the
                // inbox row.
                RaiseOutcome(processingPath, true, "Fiscalized: " + (result.Transaction?.TransactionNumber ?? accepted.Inbox.SourceDocumentId));
                break;

            // Also ends in completed, but the outcome is raised as unconfirmed, and a status file
            // records the offline state.
            case ConnectorProcessStatus.PendingOffline:
                await SaveArtifactAsync(processingPath, result.PdfArtifact, result.Transaction?.TransactionNumber, durableArtifactCopy, ct);
                await WriteStatusArtifactAsync(processingPath, "PENDING_OFFLINE", "Coupon issued offline and queued for the guarded SyncService retry path.", ct);
                await MoveCompletedAsync(processingPath, ct);
                RaiseOutcome(processingPath, false, "Accepted but pending ATK transmission: " + result.Transaction?.TransactionNumber);
                break;

            // Archived as completed with a status file that warns against resubmission, and the
            // outcome is unconfirmed.
            case ConnectorProcessStatus.NeedsManualReview:
                await SaveArtifactAsync(processingPath, result.PdfArtifact, result.Transaction?.TransactionNumber, durableArtifactCopy, ct);
                await WriteStatusArtifactAsync(processingPath, "NEEDS_MANUAL_REVIEW", "ATK request may have been received but confirmation was lost. Never auto-resubmit.", ct);
                await MoveCompletedAsync(processingPath, ct);
                RaiseOutcome(processingPath, false, "Accepted; ATK confirmation requires review: " + result.Transaction?.TransactionNumber);
                break;

            // The file is neither moved nor archived. It stays in processing until a periodic scan
            // finds it older than the retry age.
            case ConnectorProcessStatus.Busy:
                RaiseOutcome(processingPath, false, "Already being processed; recovery scan will reconcile it.");
                break;

            // Falls back to ATK_REJECTED and a default message when the processor supplies none.
            case ConnectorProcessStatus.Rejected:
                await ArchiveAsync(processingPath, FailedPath, result.ErrorCode ?? "ATK_REJECTED", result.ErrorMessage ?? "ATK rejected the coupon.", ct);
                break;

            case ConnectorProcessStatus.NotFound:
            case ConnectorProcessStatus.Failed:
                await ArchiveAsync(processingPath, FailedPath, result.ErrorCode ?? "CONNECTOR_PROCESSING_FAILED", result.ErrorMessage ?? $"Processor returned {result.Status}.", ct);
                break;
        }
    }

    /// <summary>
    /// The only reader of the channel. It handles one file at a time and never requests a durable
    /// artifact copy.
    /// </summary>
    private async Task WorkerLoopAsync(CancellationToken ct)
    {
        // Holds the reader of the channel created in StartAsync. StopCoreAsync completes the
        // writer, which makes WaitToReadAsync return false and ends the loop.
        ChannelReader<string> reader = _queue!.Reader;
        try
        {
            // Single bounded worker preserves FIFO submission order and gives the ATK API exactly
            // one supervised in-flight operation. A signal drains the bounded queue; the scanner
            // independently recovers any missed notifications.
            while (await reader.WaitToReadAsync(ct))
            {
                // Empties everything already buffered before waiting again.
                while (reader.TryRead(out string? path))
                {
                    try { await ProcessReadyFileAsync(path!, ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { RaiseOutcome(path!, false, "Unexpected processing error; recovery scheduled: " + ex.Message); }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Waits before the first scan because StartAsync has just scanned both folders.
    /// </summary>
    private async Task ScannerLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(ScanInterval, ct);
                ScanInbox();
                // Periodic processing scans skip fresh files, unlike the startup scan.
                ScanProcessing(includeFresh: false);

                // Pick up receipts for submissions that finished on another surface or
                // after a late ATK response, and re-materialize result files.
                await SweepResultsBestEffortAsync(ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Queues every ready file in the inbox. I/O and access errors are swallowed because the next
    /// interval scans again.
    /// </summary>
    private void ScanInbox()
    {
        try
        {
            if (!Directory.Exists(InboxPath)) return;
            foreach (string path in Directory.EnumerateFiles(InboxPath, "*" + ReadySuffix, SearchOption.TopDirectoryOnly))
                Queue(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void ScanProcessing(bool includeFresh)
    {
        try
        {
            if (!Directory.Exists(ProcessingPath)) return;
            // Example: at 12:00:30 the cutoff is 12:00:00, so a file last written at 12:00:10 is
            // skipped on this pass.
            DateTime staleBefore = DateTime.UtcNow - ProcessingRetryAge;
            foreach (string path in Directory.EnumerateFiles(ProcessingPath, "*" + ReadySuffix, SearchOption.TopDirectoryOnly))
            {
                // Fresh processing files are only re-queued at startup; periodic scans take over
                // only files older than the retry age, so a live claim is not raced.
                if (includeFresh || File.GetLastWriteTimeUtc(path) <= staleBefore)
                    Queue(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Queue does not claim the path, so the same path can be enqueued several times, for example
    /// by Created, by Renamed and by a scan. The claim in ProcessReadyFileAsync and the file-exists
    /// check make the later copies no-ops.
    /// </summary>
    private void Queue(string path)
    {
        string fullPath = Path.GetFullPath(path);
        if (_queuedOrRunning.ContainsKey(fullPath))
            return;
        // Does nothing when stopped, because _queue is then null.
        _queue?.Writer.TryWrite(fullPath);
    }

    /// <summary>
    /// Runs on the watcher's callback thread and only enqueues, so processing never happens on that
    /// thread.
    /// </summary>
    private void OnReadyFile(object sender, FileSystemEventArgs e) => Queue(e.FullPath);
    private void OnWatcherError(object sender, ErrorEventArgs e) => ScanInbox();
    /// <summary>
    /// Wraps a synchronous move, and checks cancellation only before it starts.
    /// </summary>
    private async Task MoveCompletedAsync(string processingPath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        MoveUnique(processingPath, CompletedPath);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Moves the file and writes a report beside it. A source that is already gone produces no
    /// report and no event.
    /// </summary>
    private async Task ArchiveAsync(string sourcePath, string destinationDirectory, string code, string message, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!File.Exists(sourcePath)) return;
        string destination = MoveUnique(sourcePath, destinationDirectory);
        // ChangeExtension replaces only ".json". Example: quarantine/abc.ready.json gets
        // abc.ready.error.txt, and a renamed abc.ready.1.json gets abc.ready.1.error.txt.
        string reportPath = Path.ChangeExtension(destination, ".error.txt");
        string report = $"Code: {code}{Environment.NewLine}UTC: {DateTime.UtcNow:O}{Environment.NewLine}File: {Path.GetFileName(sourcePath)}{Environment.NewLine}Message: {message}{Environment.NewLine}";
        await File.WriteAllTextAsync(reportPath, report, new UTF8Encoding(false), ct);
        // The outcome carries the archived destination path, not the original path.
        RaiseOutcome(destination, false, code + ": " + message);
    }

    /// <summary>
    /// Skips a null or empty PDF. The local copy under artifacts is written first. The sink copy,
    /// named by transaction number or else message id, is attempted only when requested and a sink
    /// is present.
    /// </summary>
    private async Task SaveArtifactAsync(string sourcePath, byte[]? pdf, string? transactionNumber, bool durableCopy, CancellationToken ct)
    {
        if (pdf is not { Length: > 0 }) return;
        // Assumes the name ends with the ready suffix, which HasValidReadyName has already checked
        // on every path that reaches this point.
        string messageId = Path.GetFileName(sourcePath)[..^ReadySuffix.Length];
        string path = UniquePath(ArtifactsPath, messageId, ".pdf");
        await File.WriteAllBytesAsync(path, pdf, ct);
        if (durableCopy && _artifactSink is not null)
        {
            string name = string.IsNullOrWhiteSpace(transactionNumber) ? messageId : transactionNumber!;
            try { await _artifactSink.SaveCouponPdfAsync(pdf, name, ct); }
            catch (Exception) { /* The artifacts folder copy remains for recovery. */ }
        }
    }

    /// <summary>
    /// Writes one line per catalog action, followed by any warnings, to
    /// &lt;messageId&gt;.catalog.txt, or to a numbered name on collision.
    /// </summary>
    private async Task WriteCatalogArtifactBestEffortAsync(string sourcePath, IReadOnlyList<ConnectorCatalogAction> actions, CancellationToken ct)
    {
        if (actions is not { Count: > 0 }) return;
        try
        {
            string messageId = Path.GetFileName(sourcePath)[..^ReadySuffix.Length];
            string path = UniquePath(ArtifactsPath, messageId, ".catalog.txt");
            StringBuilder report = new();
            report.Append("Catalog actions for ").Append(messageId).Append(Environment.NewLine);
            report.Append("UTC: ").Append(DateTime.UtcNow.ToString("O")).Append(Environment.NewLine).Append(Environment.NewLine);
            foreach (ConnectorCatalogAction action in actions)
                report.Append("- [").Append(ConnectorCatalogActionReport.Token(action.Kind)).Append("] ")
                      .Append(ConnectorCatalogActionReport.Describe(action)).Append(Environment.NewLine);
            IReadOnlyList<string> warnings = ConnectorCatalogActionReport.Warnings(actions);
            if (warnings.Count > 0)
            {
                report.Append(Environment.NewLine).Append("Warnings:").Append(Environment.NewLine);
                foreach (string warning in warnings)
                    report.Append("- ").Append(warning).Append(Environment.NewLine);
            }
            await File.WriteAllTextAsync(path, report.ToString(), new UTF8Encoding(false), ct);
        }
        catch (Exception) { /* An artifact writing problem must never undo a committed fiscal result. */ }
    }

    /// <summary>
    /// Reads the delivery settings stored on the inbox row to decide whether a result file is
    /// published.
    /// </summary>
    private static bool WritesResultFileFor(IntegrationInbox? inbox)
        => ConnectorDelivery.FromStored(inbox?.Transport, inbox?.ResultMode).PublishesResultFile;

    /// <summary>
    /// A result file is published only when recording returned a value and the row's delivery
    /// settings ask for a file.
    /// </summary>
    private async Task RecordProcessedResultBestEffortAsync(string messageId, IntegrationInbox inbox, ConnectorProcessResult result, CancellationToken ct)
    {
        if (_results is null) return;
        try
        {
            bool publishFile = WritesResultFileFor(inbox);
            ConnectorResultRecorded? recorded = await _results.RecordProcessedAsync(
                messageId, inbox, result, "FILE_DROP", publishFile, ct);
            if (recorded is not null && publishFile)
                await _results.PublishFileAsync(RootPath, messageId, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { /* Result I/O must never undo a committed fiscal outcome. */ }
    }

    /// <summary>
    /// Always asks for a file. The file is published only when recording returned a value.
    /// </summary>
    private async Task RecordValidationResultBestEffortAsync(string messageId, byte[] body, IReadOnlyList<ValidationError> errors, CancellationToken ct)
    {
        if (_results is null) return;
        try
        {
            if (await _results.RecordValidationRejectedAsync(messageId, body, errors, "FILE_DROP", true, ct) is not null)
                await _results.PublishFileAsync(RootPath, messageId, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { }
    }

    /// <summary>
    /// Needs the existing row. Without one, nothing is recorded.
    /// </summary>
    private async Task RecordConflictResultBestEffortAsync(string messageId, IntegrationInbox? existingRow, CancellationToken ct)
    {
        if (_results is null || existingRow is null) return;
        try
        {
            if (await _results.RecordConflictAsync(messageId, existingRow, "FILE_DROP", true, ct) is not null)
                await _results.PublishFileAsync(RootPath, messageId, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { }
    }

    /// <summary>Best-effort receipt pass + status-change republish. No-ops before the first start.</summary>
    private async Task SweepResultsBestEffortAsync(CancellationToken ct)
    {
        // Each sweep refreshes and publishes at most 25 items, so a backlog is worked off over
        // several sweeps.
        if (_results is null || string.IsNullOrEmpty(RootPath)) return;
        try
        {
            await _results.RefreshNonTerminalAsync(25, ct);
            await _results.PublishPendingFilesAsync(RootPath, 25, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { /* Coupons are fiscalized regardless; results retry on the next sweep. */ }
    }

    /// <summary>
    /// Writes the status, a UTC timestamp and the message to &lt;messageId&gt;.status.txt.
    /// </summary>
    private async Task WriteStatusArtifactAsync(string sourcePath, string status, string message, CancellationToken ct)
    {
        string messageId = Path.GetFileName(sourcePath)[..^ReadySuffix.Length];
        string path = UniquePath(ArtifactsPath, messageId, ".status.txt");
        await File.WriteAllTextAsync(path, $"Status: {status}{Environment.NewLine}UTC: {DateTime.UtcNow:O}{Environment.NewLine}{message}", new UTF8Encoding(false), ct);
    }

    /// <summary>
    /// Example for abc.ready.json: extension is ".json" and baseName is "abc.ready", so collisions
    /// produce abc.ready.1.json, then abc.ready.2.json. The final move does not overwrite.
    /// </summary>
    private static string MoveUnique(string sourcePath, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        // Do not mutate the business messageId. Preserve any extra suffix supplied by an
        // external system (for example <messageId>.v2.ready.json) while appending a numeric
        // marker only to the final extension when collisions occur.
        string extension = Path.GetExtension(sourcePath);
        string baseName = Path.GetFileNameWithoutExtension(sourcePath);
        string destination = Path.Combine(destinationDirectory, Path.GetFileName(sourcePath));
        int marker = 1;
        while (File.Exists(destination))
            destination = Path.Combine(destinationDirectory, $"{baseName}.{marker++}{extension}");
        File.Move(sourcePath, destination);
        return destination;
    }

    /// <summary>
    /// Only picks a free name. It does not create the file, so the caller writes to the returned
    /// path.
    /// </summary>
    private static string UniquePath(string directory, string baseName, string extension)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, baseName + extension);
        int marker = 1;
        while (File.Exists(path))
            path = Path.Combine(directory, $"{baseName}.{marker++}{extension}");
        return path;
    }

    /// <summary>
    /// The suffix is matched ignoring case. The rest must parse as a GUID in "D" form, which is 36
    /// characters with hyphens, and must not be Guid.Empty. Any extra text before the suffix makes
    /// the parse fail.
    /// </summary>
    private static bool HasValidReadyName(string path, out string messageId)
    {
        string name = Path.GetFileName(path);
        messageId = name.EndsWith(ReadySuffix, StringComparison.OrdinalIgnoreCase)
            ? name[..^ReadySuffix.Length]
            : "";
        return Guid.TryParseExact(messageId, "D", out Guid parsed) && parsed != Guid.Empty;
    }

    /// <summary>
    /// A null left side is compared as "", which never equals a full path. Case is ignored only on
    /// Windows.
    /// </summary>
    private static bool PathEquals(string? left, string right)
        => string.Equals(left == null ? "" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// CreateDirectory does nothing for folders that already exist, so this is safe to repeat on
    /// every start and drain.
    /// </summary>
    private static void EnsureFolders(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, InboxFolderName));
        Directory.CreateDirectory(Path.Combine(root, ProcessingFolderName));
        Directory.CreateDirectory(Path.Combine(root, CompletedFolderName));
        Directory.CreateDirectory(Path.Combine(root, FailedFolderName));
        Directory.CreateDirectory(Path.Combine(root, QuarantineFolderName));
        Directory.CreateDirectory(Path.Combine(root, ArtifactsFolderName));
        Directory.CreateDirectory(Path.Combine(root, "results"));
    }

    /// <summary>
    /// Handlers run synchronously on the processing thread, so a throwing handler surfaces in the
    /// processing call that raised the outcome.
    /// </summary>
    private void RaiseOutcome(string path, bool confirmed, string message)
        => ProcessingCompleted?.Invoke(this, new ConnectorFileDropOutcome(path, Path.GetFileName(path), confirmed, message, DateTime.UtcNow));

    /// <summary>
    /// The watcher is detached first so no new paths arrive. Then the run is cancelled, the channel
    /// completed and both loops awaited, with their exceptions swallowed, before the state is
    /// reset.
    /// </summary>
    private async Task StopCoreAsync()
    {
        if (_watcher is not null)
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Created -= OnReadyFile;
            _watcher.Renamed -= OnReadyFile;
            _watcher.Error -= OnWatcherError;
            _watcher.Dispose();
            _watcher = null;
        }

        if (_cts is not null)
        {
            _cts.Cancel();
            _queue?.Writer.TryComplete();
            Task[] tasks = new[] { _worker, _scanner }.Where(x => x is not null).Cast<Task>().ToArray();
            try { await Task.WhenAll(tasks); }
            catch (OperationCanceledException) { }
            catch (Exception) { }
            _cts.Dispose();
        }

        _cts = null;
        _queue = null;
        _worker = null;
        _scanner = null;
        _queuedOrRunning.Clear();
    }

    /// <summary>
    /// Computed from RootPath on every access, so they follow any change made by StartAsync or
    /// DrainOnceAsync.
    /// </summary>
    private string InboxPath => Path.Combine(RootPath, InboxFolderName);
    private string ProcessingPath => Path.Combine(RootPath, ProcessingFolderName);
    private string CompletedPath => Path.Combine(RootPath, CompletedFolderName);
    private string FailedPath => Path.Combine(RootPath, FailedFolderName);
    private string QuarantinePath => Path.Combine(RootPath, QuarantineFolderName);
    private string ArtifactsPath => Path.Combine(RootPath, ArtifactsFolderName);

    /// <summary>
    /// Cancels the run without awaiting the worker and scanner loops.
    /// </summary>
    public void Dispose()
    {
        _watcher?.Dispose();
        _cts?.Cancel();
        _cts?.Dispose();
        _lifecycle.Dispose();
    }
}
