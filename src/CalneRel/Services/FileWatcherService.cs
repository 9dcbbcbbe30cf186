/*
 * Watches one ERP drop folder for top-level *.json receipts and turns each one into a fiscalized,
 * printed sale. The source file then moves into a "Successful Prints" or "Error Prints" subfolder.
 * StartWatchingAsync restarts a FileSystemWatcher and the separate connector file-drop service,
 * then feeds every file already in the folder through ProcessFileAsync. Watcher Created and
 * Changed events reach the same method through HandleFileEvent. ProcessFileAsync holds a one-slot
 * semaphore, so files are handled one at a time: after size and lock checks it either diverts
 * Connector v1 payloads or runs the legacy pipeline (parse, ensure products, record transaction,
 * fiscalize, seal snapshot, print, save, archive). Outcomes go through
 * RaiseProcessingStatusChanged, which fires ProcessingStatusChanged and keeps a recent-activity
 * list that GetProcessingStatsAsync reads back with the folder file counts.
 */
using System.IO;
using System.Text.Json;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Connector;
using CalneRel.Services.Printing;
using CalneRel.Services.Notifications;
using CalneRel.Models.JsonReceipt;
using CalneRel.ViewModels;

namespace CalneRel.Services
{
    /// <summary>
    /// One instance owns at most one FileSystemWatcher at a time. It stays subscribed to the
    /// connector service's ProcessingCompleted event from construction until Dispose.
    /// </summary>
    public class FileWatcherService : IFileWatcherService, IDisposable
    {
        private readonly IPreferencesService _preferences;
        private readonly IAlertService _alertService;
        private readonly IJsonReceiptParser _jsonParser;
        private readonly IProductAutoCreateService _productAutoCreateService;
        private readonly IReceiptTransactionService _receiptTransactionService;
        private readonly IThermalPrinterService _thermalPrinterService;
        private readonly IDatabaseService _databaseService;
        private readonly IFiscalService _fiscalService;
        /// <summary>
        /// Separate watcher for the connector root. It is started and stopped together with the ERP
        /// watcher, and its completion events are mirrored into this service's status stream.
        /// </summary>
        private readonly IConnectorFileDropService _connectorFileDrop;
        // Optional: carries the ERP fiscalization failure to the cashier across
        // screens (bell/banner). Null keeps this service backward-compatible.
        private readonly INotificationCenter? _notifications;
        // Builds the sealed ERP receipt snapshot. Optional; when null no
        // snapshot is captured.
        private readonly IReceiptSnapshotFactory? _receiptSnapshotFactory;

        /// <summary>
        /// Null while not watching. StopWatchingAsync disposes the previous instance, so each
        /// StartWatchingAsync builds a fresh one.
        /// </summary>
        private FileSystemWatcher? _fileWatcher;
        private bool _isWatching = false;
        /// <summary>
        /// A single slot, so ProcessFileAsync never runs two files at once, whether it is called
        /// from the initial scan, a watcher event or a lock retry. Each caller waits for the one
        /// before it.
        /// </summary>
        private readonly SemaphoreSlim _processingSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Empty when not watching. HandleFileEvent ignores events whose directory differs from it,
        /// and every archive, error-log and PDF destination is built under it.
        /// </summary>
        private string _watchedFolderPath = "";

        private const string SuccessfulFolderName = "Successful Prints";
        private const string ErrorFolderName = "Error Prints";
        // Connector file-drop root (a directory, distinct from the ERP folder).
        private const string ConnectorRootKey = "connector.files.root";
        /// <summary>
        /// Full path of the connector root once its service started; empty otherwise.
        /// TryDivertConnectorPayloadAsync forwards ready files to the inbox only while this is set.
        /// </summary>
        private string _connectorRootPath = "";
        // Update maintenance barrier. Null when the service is constructed
        // without a gate.
        private readonly CalneRel.Core.Updates.UpdateMaintenanceGate? _maintenanceGate;

        public event EventHandler<FileDetectedEventArgs>? FileDetected;
        /// <summary>
        /// Raised for each reported outcome, success or failure. Subscribers run synchronously
        /// inside RaiseProcessingStatusChanged, before the activity list is saved.
        /// </summary>
        public event EventHandler<FileProcessingStatusEventArgs>? ProcessingStatusChanged;

        public bool IsWatching => _isWatching;
        public string WatchedFolderPath => _watchedFolderPath;

        /// <summary>
        /// The last three dependencies default to null, and each use of them checks for null first.
        /// The event subscription made here is undone only by Dispose.
        /// </summary>
        public FileWatcherService(
            IPreferencesService preferences,
            IAlertService alertService,
            IJsonReceiptParser jsonParser,
            IProductAutoCreateService productAutoCreateService,
            IReceiptTransactionService receiptTransactionService,
            IThermalPrinterService thermalPrinterService,
            IDatabaseService databaseService,
            IFiscalService fiscalService,
            IConnectorFileDropService connectorFileDrop,
            IReceiptSnapshotFactory? receiptSnapshotFactory = null,
            INotificationCenter? notifications = null,
            CalneRel.Core.Updates.UpdateMaintenanceGate? maintenanceGate = null)
        {
            _maintenanceGate = maintenanceGate;
            _notifications = notifications;
            _receiptSnapshotFactory = receiptSnapshotFactory;
            _preferences = preferences;
            _alertService = alertService;
            _jsonParser = jsonParser;
            _productAutoCreateService = productAutoCreateService;
            _receiptTransactionService = receiptTransactionService;
            _thermalPrinterService = thermalPrinterService;
            _databaseService = databaseService;
            _fiscalService = fiscalService;
            _connectorFileDrop = connectorFileDrop;
            // Connector outcomes are mirrored from construction on, even before StartWatchingAsync
            // runs.
            _connectorFileDrop.ProcessingCompleted += OnConnectorProcessingCompleted;
        }

        /// <summary>
        /// Returns true only after the ERP watcher is live and the backlog scan has finished. It
        /// returns false for a blank or missing folder, where the connector watcher may already be
        /// running, or after any exception, which tears everything down again.
        /// </summary>
        public async Task<bool> StartWatchingAsync(string folderPath)
        {
            try
            {
                // Stopping first also stops the connector service and clears both stored paths, so
                // a restart with a new folder never leaves the old watcher alive.
                await StopWatchingAsync();

                // (Re)start the Connector v1 file-drop watcher as well. Its root
                // is distinct from the ERP folder: the ERP watcher does not
                // treat *.json as connector input.
                string connectorRoot = await _preferences.GetAsync(ConnectorRootKey, "");
                // The connector watcher is skipped on Android, when no root is configured, or when
                // that directory is absent. In those cases _connectorRootPath stays empty from the
                // stop above.
                if (!OperatingSystem.IsAndroid()
                    && !string.IsNullOrWhiteSpace(connectorRoot)
                    && Directory.Exists(connectorRoot))
                {
                    try
                    {
                        await _connectorFileDrop.StartAsync(connectorRoot);
                        // Stored as a full path so inbox paths built from it later do not depend
                        // on the working directory at that time.
                        _connectorRootPath = Path.GetFullPath(connectorRoot);
                    }
                    catch (Exception connectorEx)
                    {
                        // A connector start failure is only logged, and the ERP watcher still
                        // starts below.
                        _connectorRootPath = "";
                        System.Diagnostics.Debug.WriteLine("Connector file-drop start failed: " + connectorEx.Message);
                    }
                }

                // This check comes after the connector start, so a bad ERP folder returns false
                // while the connector watcher can already be running.
                if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                {
                    return false;
                }

                // Ensure subfolders exist
                await EnsureSubfoldersExistAsync(folderPath);

                // Only top-level *.json files raise events. LastWrite is included, so each further
                // write to a file also raises Changed, and every event reaches ProcessFileAsync.
                _fileWatcher = new FileSystemWatcher(folderPath)
                {
                    Filter = "*.json",
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = false
                };

                _fileWatcher.Created += OnFileCreated;
                _fileWatcher.Changed += OnFileChanged;
                _fileWatcher.Error += OnWatcherError;

                // Set after the watcher is already live. An event arriving in that gap is dropped
                // by HandleFileEvent, but the file is still caught by the scan below.
                _watchedFolderPath = folderPath;
                _isWatching = true;

                // Save as the receipt files path
                await _preferences.SetAsync("receipt_files_path", folderPath);

                // Process any existing files in the root folder
                await ProcessExistingFilesAsync(folderPath);

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error starting file watcher: {ex.Message}");
                // Tears the half-built setup down so IsWatching reports false after a failed
                // start.
                await StopWatchingAsync();
                return false;
            }
        }

        /// <summary>
        /// Can be called repeatedly: with no watcher it only clears state and stops the connector.
        /// Handlers are unsubscribed before Dispose, and the cleared _watchedFolderPath makes any
        /// event reaching HandleFileEvent afterwards return early.
        /// </summary>
        public async Task StopWatchingAsync()
        {
            try
            {
                if (_fileWatcher != null)
                {
                    _fileWatcher.EnableRaisingEvents = false;
                    _fileWatcher.Created -= OnFileCreated;
                    _fileWatcher.Changed -= OnFileChanged;
                    _fileWatcher.Error -= OnWatcherError;
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }

                _isWatching = false;
                _watchedFolderPath = "";
                _connectorRootPath = "";
                // Inside the try, so a connector stop failure is only logged and never surfaces to
                // StartWatchingAsync.
                await _connectorFileDrop.StopAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error stopping file watcher: {ex.Message}");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Creates both archive subfolders if they are missing. Unlike most helpers here it
        /// rethrows, so a creation failure aborts StartWatchingAsync through its catch.
        /// </summary>
        public async Task EnsureSubfoldersExistAsync(string basePath)
        {
            try
            {
                string successfulPath = Path.Combine(basePath, SuccessfulFolderName);
                string errorPath = Path.Combine(basePath, ErrorFolderName);

                if (!Directory.Exists(successfulPath))
                {
                    Directory.CreateDirectory(successfulPath);
                    System.Diagnostics.Debug.WriteLine($"Created successful folder: {successfulPath}");
                }

                if (!Directory.Exists(errorPath))
                {
                    Directory.CreateDirectory(errorPath);
                    System.Diagnostics.Debug.WriteLine($"Created error folder: {errorPath}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error ensuring subfolders exist: {ex.Message}");
                throw;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Entry point for every file, whether from events, the initial scan or lock retries. A
        /// missing or empty file is reported and left in place, and a locked file is retried later.
        /// Exceptions thrown past the pipeline land in the catch below, which reports them and
        /// moves the file to the error folder.
        /// </summary>
        public async Task ProcessFileAsync(string filePath)
        {
            // Acquire semaphore to ensure sequential processing
            if (!await _processingSemaphore.WaitAsync(Timeout.Infinite))
            {
                System.Diagnostics.Debug.WriteLine($"Skipping {filePath}: Another file is currently being processed");
                return;
            }

            try
            {
                string fileName = Path.GetFileName(filePath);

                // Check if file exists
                if (!File.Exists(filePath))
                {
                    // This is also where a repeated event or scan entry ends when an earlier run
                    // has already moved the file.
                    await RaiseProcessingStatusChanged(filePath, false, "File not found");
                    return;
                }

                // Check file size (ensure it's not empty)
                FileInfo fileInfo = new FileInfo(filePath);
                // An empty file is reported and left in the root. A later Changed event, raised
                // once content is written, brings it back here.
                if (fileInfo.Length == 0)
                {
                    await RaiseProcessingStatusChanged(filePath, false, "File is empty");
                    return;
                }

                // Wait for file to be fully written (avoid processing incomplete files)
                await Task.Delay(500);

                // Check if file is locked
                if (IsFileLocked(filePath))
                {
                    // Retry after a delay
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(2000);
                            await ProcessFileAsync(filePath);
                        }
                        catch (Exception retryEx)
                        {
                            System.Diagnostics.Debug.WriteLine($"Retry failed for {filePath}: {retryEx.Message}");
                        }
                    });
                    return;
                }

                // Connector v1 payloads are diverted to the connector inbox where its own
                // coordinator handles business failures. Only legacy-shaped JSON continues into ParseReceiptFileAsync.
                if (await TryDivertConnectorPayloadAsync(filePath))
                {
                    return;
                }

                await ProcessReceiptPipelineAsync(filePath);
            }
            catch (Exception ex)
            {
                // Reports first, then moves. MoveToErrorFolderAsync swallows its own failures, so
                // a failed move leaves the file in the root without a second exception.
                System.Diagnostics.Debug.WriteLine($"Error processing file {filePath}: {ex.Message}");
                await RaiseProcessingStatusChanged(filePath, false, ex.Message);
                await MoveToErrorFolderAsync(filePath, ex.Message, NotificationType.ErpFileRejected);
            }
            finally
            {
                // Released on every path, including early returns and the lock-retry branch, so
                // the detached retry can acquire it later.
                _processingSemaphore.Release();
            }
        }

        /// <summary>
        /// Counts *.json files in the archive folders under the current watched folder; the .txt
        /// error logs stored beside them are excluded by the filter. With no watched folder, or on
        /// an unexpected exception, all counts come back as zero.
        /// </summary>
        public async Task<FileProcessingStats> GetProcessingStatsAsync()
        {
            try
            {
                FileProcessingStats stats = new FileProcessingStats();

                if (string.IsNullOrEmpty(_watchedFolderPath))
                {
                    return stats;
                }

                string successfulPath = Path.Combine(_watchedFolderPath, SuccessfulFolderName);
                string errorPath = Path.Combine(_watchedFolderPath, ErrorFolderName);

                // New flat layout keeps outcomes in "completed"/"failed"/"quarantine";
                // count both generations so history survives the layout change.
                string completedPath = Path.Combine(_watchedFolderPath, "completed");
                string failedPath = Path.Combine(_watchedFolderPath, "failed");
                string quarantinePath = Path.Combine(_watchedFolderPath, "quarantine");

                if (Directory.Exists(successfulPath))
                {
                    stats.SuccessfulCount = Directory.GetFiles(successfulPath, "*.json").Length;
                }

                if (Directory.Exists(errorPath))
                {
                    stats.ErrorCount = Directory.GetFiles(errorPath, "*.json").Length;
                }

                if (Directory.Exists(completedPath))
                {
                    stats.SuccessfulCount += Directory.GetFiles(completedPath, "*.json").Length;
                }

                if (Directory.Exists(failedPath))
                {
                    stats.ErrorCount += Directory.GetFiles(failedPath, "*.json").Length;
                }

                if (Directory.Exists(quarantinePath))
                {
                    stats.ErrorCount += Directory.GetFiles(quarantinePath, "*.json").Length;
                }

                // For example, 3 files in Successful Prints, 1 in completed, 2 in Error Prints and
                // 1 in quarantine give 4 successes, 3 errors and 7 in total.
                stats.TotalProcessed = stats.SuccessfulCount + stats.ErrorCount;

                // Load recent activity from preferences
                string activityJson = await _preferences.GetAsync("recent_file_processing_activity", "[]");
                try
                {
                    // A corrupt stored list degrades to an empty list instead of failing the whole
                    // stats call.
                    stats.RecentActivity = System.Text.Json.JsonSerializer.Deserialize<List<FileProcessingActivity>>(activityJson) ?? new List<FileProcessingActivity>();
                }
                catch
                {
                    stats.RecentActivity = new List<FileProcessingActivity>();
                }

                if (stats.RecentActivity.Any())
                {
                    // Takes the newest ProcessedAt by sorting, although SaveRecentActivityAsync
                    // already inserts the newest entry first.
                    stats.LastProcessedTime = stats.RecentActivity.OrderByDescending(a => a.ProcessedAt).First().ProcessedAt;
                }

                return stats;
            }
            catch (Exception)
            {
                return new FileProcessingStats();
            }
        }

        /// <summary>
        /// async void because it is an event handler. HandleFileEvent catches everything, so no
        /// exception escapes to the watcher's thread.
        /// </summary>
        private async void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            await HandleFileEvent(e.FullPath, "File created");
        }

        /// <summary>
        /// Fires for the same file as Created and again for later writes, so one drop can run
        /// ProcessFileAsync several times. Repeats that arrive after the file has moved end at the
        /// File.Exists check.
        /// </summary>
        private async void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            await HandleFileEvent(e.FullPath, "File changed");
        }

        private async Task HandleFileEvent(string filePath, string eventType)
        {
            try
            {
                string fileName = Path.GetFileName(filePath);

                // Skip files in subfolders
                if (Path.GetDirectoryName(filePath) != Path.TrimEndingDirectorySeparator(_watchedFolderPath)) return;

                // Subscribers hear about the file before processing starts; the outcome follows
                // later through ProcessingStatusChanged.
                FileDetected?.Invoke(this, new FileDetectedEventArgs
                {
                    FilePath = filePath,
                    FileName = fileName,
                    DetectedAt = DateTime.Now
                });

                await ProcessFileAsync(filePath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error handling file event: {ex.Message}");
            }
        }

        /// <summary>
        /// The restart is detached: it waits 5 s, then StartWatchingAsync rebuilds both watchers
        /// and rescans the folder. If StopWatchingAsync runs during those 5 s, the path is empty
        /// and no restart happens.
        /// </summary>
        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"FileSystemWatcher error: {e.GetException().Message}");

            // Restart watcher on error
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(5000);
                    if (!string.IsNullOrEmpty(_watchedFolderPath))
                    {
                        await StartWatchingAsync(_watchedFolderPath);
                    }
                }
                catch (Exception restartEx)
                {
                    System.Diagnostics.Debug.WriteLine($"Error restarting watcher: {restartEx.Message}");
                }
            });
        }

        // Mirrors the manual-scan outcome so Settings counters cover connector files too.
        private void OnConnectorProcessingCompleted(object? sender, ConnectorFileDropOutcome outcome)
        {
            // Not awaited, so the status event fires synchronously here while the activity-list
            // save finishes in the background.
            RaiseProcessingStatusChanged(outcome.FilePath, outcome.IsConfirmed, outcome.Message);
        }

        /// <summary>
        /// Each file is awaited in turn, so StartWatchingAsync returns only after the whole backlog
        /// is handled. One file's failure does not stop the loop, because ProcessFileAsync catches
        /// its own errors.
        /// </summary>
        private async Task ProcessExistingFilesAsync(string folderPath)
        {
            try
            {
                string[] jsonFiles = Directory.GetFiles(folderPath, "*.json");
                System.Diagnostics.Debug.WriteLine($"Processing {jsonFiles.Length} existing files in root folder");

                foreach (string file in jsonFiles)
                {
                    await ProcessFileAsync(file);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error processing existing files: {ex.Message}");
            }
        }

        /// <summary>
        /// Each failure path ends with the file in the error folder and a failed status; the
        /// maintenance-gate return is the one exception. The only success path is a fiscalized or
        /// offline sale, which is archived even when printing fails.
        /// </summary>
        private async Task ProcessReceiptPipelineAsync(string filePath)
        {
            var fileName = Path.GetFileName(filePath);
            try
            {
                // Intake is healthy, so this file still flows through the embedded
                // processor — but it is non-compliant: no two-phase coupon protocol,
                // no fiscal-print barrier, no delivery tracking, and no support for
                // the companyTin + integerAmount channel-5 contract. Track it so true
                // legacy volume is measurable before the producer migrates.
                await IncrementLegacyUsageAsync();

                // Parse errors are joined with "; " for both the error log and the status message,
                // so errors a and b become "a; b".
                JsonReceiptParseResult parseResult = await _jsonParser.ParseReceiptFileAsync(filePath);
                if (!parseResult.IsSuccess)
                {
                    await MoveToErrorFolderAsync(filePath, string.Join("; ", parseResult.Errors), NotificationType.ErpFileRejected);
                    await RaiseProcessingStatusChanged(filePath, false, string.Join("; ", parseResult.Errors));
                    return;
                }

                // The rest is receipt processing: ensure/create products, record the
                // local transaction, fiscalize, print and archive. This is the work
                // the update migrations contend with, so it runs under one barrier
                // hold — each hold is brief and processing resumes right after.
                using IDisposable? maintenanceWork = _maintenanceGate?.BeginOperation();
                // A gate that refuses the hold returns null. The file is then left in the root,
                // unprocessed and unreported, yet already counted as legacy usage; the next
                // start's scan or a later event picks it up again.
                if (_maintenanceGate != null && maintenanceWork == null)
                {
                    return;
                }

                // Products are ensured before any transaction is recorded, so a product failure
                // stops this method before a transaction exists.
                var productResult = await _productAutoCreateService.EnsureProductsExistAsync(parseResult.ReceiptData!.Items);
                if (!productResult.IsSuccess)
                {
                    await MoveToErrorFolderAsync(filePath, string.Join("; ", productResult.Errors), NotificationType.ErpFileRejected);
                    await RaiseProcessingStatusChanged(filePath, false, string.Join("; ", productResult.Errors));
                    return;
                }

                var transactionResult = await _receiptTransactionService.CreateTransactionFromReceiptAsync(
                    parseResult.ReceiptData!, productResult.AllProducts!, fileName);
                // A success flag without a Transaction is also treated as a failure.
                if (!transactionResult.IsSuccess || transactionResult.Transaction == null)
                {
                    await MoveToErrorFolderAsync(filePath, string.Join("; ", transactionResult.Errors), NotificationType.ErpFileRejected);
                    await RaiseProcessingStatusChanged(filePath, false, string.Join("; ", transactionResult.Errors));
                    return;
                }

                var txn = transactionResult.Transaction;
                // Rebuilds cart lines for the printer and the PDF renderer from the stored items.
                // Price is net of tax: a UnitPrice of 118 at a TaxRate of 18 gives 118 / 1.18 =
                // 100, and TaxRate becomes the fraction 0.18. With a TaxRate of 0 the unit price
                // is used as it is.
                var cartItems = transactionResult.TransactionItems.Select(item => new CartItem
                {
                    Product = new CalneRel.Models.Database.Product
                    {
                        Id = item.ProductId,
                        ProductCode = item.ProductCode,
                        Name = item.ProductName,
                        Price = item.TaxRate > 0 ? item.UnitPrice / (1 + item.TaxRate / 100) : item.UnitPrice,
                        Unit = item.Unit,
                        TaxRate = item.TaxRate / 100,
                        TaxRateCode = item.TaxRateCode
                    },
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    TotalPrice = item.TotalAmount
                }).ToList();

                // There are three outcomes. Accepted means fiscalized. A network failure means
                // offline, still issued and printed. Any other error or exception means Failed,
                // and the sale is never printed.
                bool fiscalized = false;
                bool offline = false;
                try
                {
                    var fiscalResult = await _fiscalService.SubmitTransactionAsync(txn);

                    if (fiscalResult.Success)
                    {
                        fiscalized = true;
                        txn.Status = "Fiscalized";
                        txn.Notes = AppendNote(txn.Notes, "ATK: " + fiscalResult.Message);
                    }
                    else if (fiscalResult.IsNetworkFailure)
                    {
                        // Offline sales get status "Printed" before any printing and keep it
                        // afterwards, because only a fiscalized sale can become "Completed".
                        offline = true;
                        txn.IsOffline = true;
                        txn.Status = "Printed";
                        txn.Notes = AppendNote(txn.Notes, "Offline at issue: " + fiscalResult.Error);
                    }
                    else
                    {
                        txn.Status = "Failed";
                        txn.Notes = AppendNote(txn.Notes, "ATK Error: " + fiscalResult.Error);
                    }
                }
                catch (Exception fiscalEx)
                {
                    // A thrown submit is handled like a rejection, so the file later goes to the
                    // error folder as ErpCouponFailed.
                    txn.Status = "Failed";
                    txn.Notes = AppendNote(txn.Notes, "Fiscal Error: " + fiscalEx.Message);
                }

                // Coupon fields (identifier/issueDate/operation/pac/items) only
                // exist once IssueReceipt runs — seal the snapshot before printing.
                if (fiscalized || offline)
                {
                    var sealed_ = false;
                    try
                    {
                        if (_receiptSnapshotFactory != null)
                        {
                            // Gross unit prices are passed as a list whose order matches the
                            // transaction items.
                            sealed_ = await _receiptSnapshotFactory.CaptureAsync(
                                txn,
                                transactionResult.TransactionItems,
                                transactionResult.TransactionItems.Select(i => (decimal?)i.UnitPriceGross).ToList(),
                                CalneRel.Core.Fiscal.Document.FiscalDocumentKind.Sale);
                        }
                    }
                    catch (Exception snapEx)
                    {
                        System.Diagnostics.Debug.WriteLine("ERP receipt snapshot failed: " + snapEx.Message);
                    }
                    if (!sealed_)
                    {
                        txn.Notes = AppendNote(txn.Notes,
                            "MANUAL REVIEW: missing sealed receipt snapshot — the coupon is registered but cannot be rendered from a sealed snapshot.");
                    }
                }

                bool printed = false;
                // Print failures are logged and leave printed false; they never turn the sale into
                // a failure.
                if (fiscalized || offline)
                {
                    try
                    {
                        var printResult = await _thermalPrinterService.PrintReceiptAsync(txn, cartItems);
                        printed = printResult.Printed;
                    }
                    catch (Exception printEx)
                    {
                        System.Diagnostics.Debug.WriteLine("Coupon auto-print failed: " + printEx.Message);
                    }
                }

                // A fiscalized but unprinted sale keeps "Fiscalized"; only a sale that is both
                // fiscalized and printed reaches "Completed".
                if (fiscalized && printed) txn.Status = "Completed";
                else if (!fiscalized && !offline && printed) txn.Status = "Printed"; // print-only, counter pending

                txn.ModifiedDate = DateTime.Now;
                // Saved for every fiscal outcome, Failed included, before the file is routed. An
                // exception here sends the file to the error folder through the catch below, even
                // for a fiscalized sale.
                await _databaseService.UpdateTransactionAsync(txn);

                if (fiscalized || offline)
                {
                    // Printer gone but coupon sealed in the ATK: keep an on-disk
                    // copy so a paper coupon can be produced manually later.
                    var pdfSaved = false;
                    if (!printed)
                    {
                        // A PDF is attempted only when printing failed, and whether it saved
                        // changes only the status text.
                        pdfSaved = await SaveCouponPdfAsync(txn, cartItems, fileName);
                    }

                    // Fiscalized documents are archived even if printing failed — the
                    // sale exists in the ATK, not in the input file.
                    await MoveToSuccessfulFolderAsync(filePath);
                    // A printed sale gets no suffix. An unprinted sale with a PDF gets "printer
                    // unavailable — PDF copy saved", and without one it gets "print failed —
                    // coupon registered".
                    var suffix = printed ? "" : (pdfSaved ? " (printer unavailable — PDF copy saved)" : " (print failed — coupon registered)");
                    await RaiseProcessingStatusChanged(filePath, true,
                        $"Transaction {txn.TransactionNumber} — {txn.Status}{suffix} (legacy-v0; migrate producer to inbox/*.ready.json)");
                }
                else
                {
                    // Uses ErpCouponFailed rather than ErpFileRejected, and carries the
                    // transaction notes, which hold the fiscal error text.
                    await MoveToErrorFolderAsync(filePath, "Fiscalization failed for " + txn.TransactionNumber + ": " + txn.Notes, NotificationType.ErpCouponFailed);
                    await RaiseProcessingStatusChanged(filePath, false, "Fiscalization failed: " + txn.TransactionNumber);
                }
            }
            catch (Exception ex)
            {
                // Also catches exceptions from the legacy counter's checked overflow, the database
                // save and the successful-folder move.
                System.Diagnostics.Debug.WriteLine($"Error processing receipt pipeline for {filePath}: {ex.Message}");
                await MoveToErrorFolderAsync(filePath, ex.Message, NotificationType.ErpFileRejected);
                await RaiseProcessingStatusChanged(filePath, false, ex.Message);
            }
        }
        /// <summary>
        /// Joins notes with a newline and skips a note already present as a substring. Existing "A"
        /// plus "B" gives "A\nB", adding "B" again leaves it unchanged, and a null or empty
        /// existing value returns just the note.
        /// </summary>
        private static string AppendNote(string? existing, string note)
        {
            if (string.IsNullOrEmpty(existing)) return note;
            return existing.Contains(note) ? existing : existing + "\n" + note;
        }

        // The embedded processor is the legacy path: rich receipts still fiscalize,
        // but without the two-phase protocol/fiscal barrier/delivery tracking and
        // without companyTin/integerAmount support. The counter + first-use audit
        // make true legacy volume measurable so the producer can be retired.
        private async Task IncrementLegacyUsageAsync()
        {
            // An unparsable stored value leaves count at 0, so the count restarts at 1 and the
            // deprecation audit is written again.
            long.TryParse(await _preferences.GetAsync("connector_legacy_v0_file_count", "0"), out var count);
            // checked throws OverflowException at long.MaxValue; that exception reaches the
            // pipeline's catch, and the file goes to the error folder.
            var next = checked(count + 1);
            await _preferences.SetAsync("connector_legacy_v0_file_count", next.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The audit entry is written only on the step from 0 to 1. Logging failures are
            // ignored, so the file still proceeds.
            if (count == 0)
            {
                try
                {
                    await _databaseService.LogActionAsync("Connector", "CONNECTOR_LEGACY_V0_DEPRECATION", "connector_legacy_v0_file_count", null,
                        new { Message = "Root-level *.json legacy-v0 intake used; migrate to /v1/sale or inbox/*.ready.json." }, 0);
                }
                catch { }
            }
        }

        // Renders the sealed coupon to PDF and saves it into the archive folder
        // next to the processed receipt.
        private async Task<bool> SaveCouponPdfAsync(CalneRel.Models.Database.Transaction txn, List<CartItem> cartItems, string sourceFileName)
        {
            try
            {
                var pdfBytes = await _thermalPrinterService.RenderCouponPdfAsync(txn, cartItems, false);
                if (pdfBytes == null || pdfBytes.Length == 0) return false;

                var successFolder = Path.Combine(_watchedFolderPath, SuccessfulFolderName);
                var baseName = Path.GetFileNameWithoutExtension(sourceFileName);
                var pdfPath = Path.Combine(successFolder, baseName + ".pdf");
                var counter = 1;
                while (File.Exists(pdfPath))
                {
                    pdfPath = Path.Combine(successFolder, $"{baseName}_{counter++}.pdf");
                }
                await File.WriteAllBytesAsync(pdfPath, pdfBytes);
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Coupon PDF save failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rethrows on failure, so ProcessReceiptPipelineAsync's catch then tries the error-folder
        /// move and reports a failure for that file.
        /// </summary>
        private async Task MoveToSuccessfulFolderAsync(string filePath)
        {
            try
            {
                string fileName = Path.GetFileName(filePath);
                string successfulFolder = Path.Combine(_watchedFolderPath, SuccessfulFolderName);
                string destinationPath = Path.Combine(successfulFolder, fileName);

                // Handle duplicate file names
                int counter = 1;
                // Appends _1, _2 and so on before the extension until a name is free: if r1.json
                // exists the file becomes r1_1.json, and if that exists too, r1_2.json.
                while (File.Exists(destinationPath))
                {
                    string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                    string extension = Path.GetExtension(fileName);
                    destinationPath = Path.Combine(successfulFolder, $"{nameWithoutExt}_{counter}{extension}");
                    counter++;
                }

                File.Move(filePath, destinationPath);
                System.Diagnostics.Debug.WriteLine($"Moved {fileName} to successful folder");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error moving file to successful folder: {ex.Message}");
                throw;
            }

            await Task.CompletedTask;
        }

        // Connector v1 files are read ONCE here to recognise them. A recognised v1
        // payload is diverted (never parsed as receipt business data by this flow),
        // because the embedded processor has no v1 contract and would otherwise route
        // a perfectly valid message into the hard-error folder. Recognition is by
        // filename or by the v1 payload signature.
        private async Task<bool> TryDivertConnectorPayloadAsync(string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            string? content = null;
            if (!CalneRel.Core.Connector.ConnectorPayloadDetector.HasReadyName(fileName))
            {
                try
                {
                    content = await File.ReadAllTextAsync(filePath);
                }
                catch
                {
                    return false; // unreadable here — the main flow reports it
                }
            }
            if (!CalneRel.Core.Connector.ConnectorPayloadDetector.IsConnectorV1(fileName, content))
            {
                return false;
            }

            // If a connector root is configured, hand it to the connector processor for the
            // inbox: it validates the contract and answers back through its own outbox.
            if (CalneRel.Core.Connector.ConnectorPayloadDetector.HasReadyName(fileName) &&
                !string.IsNullOrWhiteSpace(_connectorRootPath))
            {
                var inbox = Path.Combine(_connectorRootPath, "inbox");
                try
                {
                    var forward = await CalneRel.Core.Connector.ConnectorLegacyForwarder.ForwardToInboxAsync(filePath, inbox);
                    switch (forward.Outcome)
                    {
                        case CalneRel.Core.Connector.ConnectorForwardOutcome.Forwarded:
                            await RaiseProcessingStatusChanged(filePath, true,
                                "Connector v1 file forwarded to the connector inbox for fiscalization.");
                            return true;
                        case CalneRel.Core.Connector.ConnectorForwardOutcome.DuplicateReplay:
                            {
                                // Idempotence: a byte-identical copy of an already-queued message is
                                // a duplicate delivery, not an error. The queued file is left in
                                // place and never re-queued.
                                const string dupMsg = "Connector v1 redelivery: an identical message is already queued in the connector inbox, so this duplicate copy was not re-queued (no second fiscalization).";
                                await MoveToErrorFolderAsync(filePath, dupMsg, NotificationType.ErpFileRejected);
                                await RaiseProcessingStatusChanged(filePath, false, dupMsg);
                                return true;
                            }
                        case CalneRel.Core.Connector.ConnectorForwardOutcome.Conflict:
                            {
                                // A different message reuses an already-queued messageId:
                                // never overwrite the queued file.
                                const string conflictMsg = "Connector v1 conflict: a DIFFERENT message with the same id is already queued in the connector inbox. The queued file was left intact and this copy was not queued. Resolve the duplicate messageId at the source.";
                                await MoveToErrorFolderAsync(filePath, conflictMsg, NotificationType.ErpFileRejected);
                                await RaiseProcessingStatusChanged(filePath, false, conflictMsg);
                                return true;
                            }
                        // Other outcomes fall through to the
                        // "configure the connector folder" guidance below.
                    }
                }
                catch (Exception forwardEx)
                {
                    // A forwarding exception is only logged, and the file then takes the same
                    // hint-and-error-folder path as an unhandled outcome.
                    System.Diagnostics.Debug.WriteLine("Connector forward failed: " + forwardEx.Message);
                }
            }

            // The hint depends on whether a connector root is set: with none it points to
            // Settings, and with one it names the exact inbox path.
            string hint = string.IsNullOrWhiteSpace(_connectorRootPath)
                ? "This is a Connector v1 file. The legacy ERP folder only accepts legacy receipts (items[]/total). Configure the connector folder in Settings -> Konektori and drop it as <messageId>.ready.json inside its 'inbox'."
                : "This is a Connector v1 file. Drop it as <messageId>.ready.json inside the connector inbox: " + Path.Combine(_connectorRootPath, "inbox");
            await MoveToErrorFolderAsync(filePath, hint, NotificationType.ErpFileRejected);
            await RaiseProcessingStatusChanged(filePath, false, hint);
            // True in every v1 case, so ProcessFileAsync never passes a recognised v1 file on to
            // the legacy pipeline.
            return true;
        }

        /// <summary>
        /// Swallows its own failures, so a file that cannot be moved stays in the root and callers
        /// need no try around this call. The log is written after the move, and the notification
        /// follows the log.
        /// </summary>
        private async Task MoveToErrorFolderAsync(string filePath, string errorMessage, NotificationType kind = NotificationType.ErpFileRejected)
        {
            try
            {
                string fileName = Path.GetFileName(filePath);
                string errorFolder = Path.Combine(_watchedFolderPath, ErrorFolderName);
                string destinationPath = Path.Combine(errorFolder, fileName);
                // The log shares the destination's base name, and the loop below renames both
                // together, so r1_1.json gets r1_1.txt.
                string errorLogPath = Path.Combine(errorFolder, Path.GetFileNameWithoutExtension(fileName) + ".txt");

                // Handle duplicate file names
                int counter = 1;
                while (File.Exists(destinationPath))
                {
                    string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                    string extension = Path.GetExtension(fileName);
                    destinationPath = Path.Combine(errorFolder, $"{nameWithoutExt}_{counter}{extension}");
                    errorLogPath = Path.Combine(errorFolder, $"{nameWithoutExt}_{counter}.txt");
                    counter++;
                }

                File.Move(filePath, destinationPath);

                // Create error log
                string errorLog = $"Error processing file: {fileName}\n" +
                                 $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                                 $"Error: {errorMessage}\n";

                // WriteAllTextAsync replaces any existing log with the same name.
                await File.WriteAllTextAsync(errorLogPath, errorLog);

                // Surface the rejection on the dashboard (bell/banner). Same
                // document → same notification, so reprocessing doesn't duplicate.
                if (_notifications != null)
                {
                    try
                    {
                        await _notifications.RaiseAsync(
                            kind,
                            CouponNotificationKeys.ErpRejection(filePath, errorMessage),
                            new { file = fileName, reason = errorMessage },
                            fileName);
                    }
                    catch (Exception)
                    {
                        // notification problems never block error handling
                    }
                }

                System.Diagnostics.Debug.WriteLine($"Moved {fileName} to error folder");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error moving file to error folder: {ex.Message}");
            }
        }

        /// <summary>
        /// Opening with FileShare.None fails while another handle holds the file. Any IOException
        /// counts as locked; other exceptions, such as access denied, propagate to
        /// ProcessFileAsync's catch.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            try
            {
                using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Never throws. If a subscriber throws, the exception is caught here and the activity
        /// entry is not saved, because the save comes after the invoke.
        /// </summary>
        private async Task RaiseProcessingStatusChanged(string filePath, bool isSuccess, string message)
        {
            try
            {
                string fileName = Path.GetFileName(filePath);
                ProcessingStatusChanged?.Invoke(this, new FileProcessingStatusEventArgs
                {
                    FilePath = filePath,
                    FileName = fileName,
                    IsSuccess = isSuccess,
                    Message = message,
                    ProcessedAt = DateTime.Now
                });

                // Also save to recent activity
                await SaveRecentActivityAsync(fileName, isSuccess, message);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error raising status changed event: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps the newest entry first and at most 20 entries: a full list of 20 plus a new entry
        /// keeps the new one and drops the oldest. A corrupt stored list throws on deserialize, and
        /// this entry is lost rather than the list being reset.
        /// </summary>
        private async Task SaveRecentActivityAsync(string fileName, bool isSuccess, string message)
        {
            try
            {
                string activityJson = await _preferences.GetAsync("recent_file_processing_activity", "[]");
                List<FileProcessingActivity> recentActivity = JsonSerializer.Deserialize<List<FileProcessingActivity>>(activityJson) ?? new List<FileProcessingActivity>();

                recentActivity.Insert(0, new FileProcessingActivity
                {
                    FileName = fileName,
                    IsSuccess = isSuccess,
                    Message = message,
                    ProcessedAt = DateTime.Now
                });

                // Keep only last 20 entries
                if (recentActivity.Count > 20)
                {
                    recentActivity = recentActivity.Take(20).ToList();
                }

                string updatedActivityJson = JsonSerializer.Serialize(recentActivity);
                await _preferences.SetAsync("recent_file_processing_activity", updatedActivityJson);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving recent activity: {ex.Message}");
            }
        }

        /// <summary>
        /// Unsubscribes from the connector service first so it stops calling into this instance,
        /// then starts stopping the watchers without awaiting the stop.
        /// </summary>
        public void Dispose()
        {
            _connectorFileDrop.ProcessingCompleted -= OnConnectorProcessingCompleted;
            _ = StopWatchingAsync();
            _processingSemaphore?.Dispose();
        }
    }

}
