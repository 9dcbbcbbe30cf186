/*
 * Turns receipt JSON files dropped into a configured folder into saved transactions.
 * StartMonitoringAsync reads the folder from the receipt_files_path preference and creates the two
 * subfolders. It must run first, because it is the only place that sets the Successful Prints and
 * Error Prints paths used by the move helpers. For each new .json file, ProcessJsonFileAsync runs
 * these steps in order: parse the file, ensure its products exist (some may be auto-created),
 * create a transaction from the receipt, then print it. The file then moves to Successful Prints,
 * or to Error Prints together with a .txt report. FileProcessed is raised once per processed file,
 * whatever the outcome.
 */
using CalneRel.Models.Database;
using CalneRel.Models.JsonReceipt;
using CalneRel.Services.Interfaces;
using CalneRel.ViewModels;

namespace CalneRel.Services;

public class ReceiptFileProcessingService : IReceiptFileProcessingService
{
    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferencesService;
    private readonly IProductAutoCreateService _productAutoCreateService;
    private readonly IThermalPrinterService _printerService;
    private readonly IJsonReceiptParser _jsonParser;
    private readonly IReceiptTransactionService _transactionService;
    private FileSystemWatcher? _fileWatcher;
    private bool _isMonitoring;
    private string _receiptFilesPath = "";
    private string _successfulPrintsPath = "";
    private string _errorPrintsPath = "";

    /// <summary>
    /// Raised from the finally block of ProcessJsonFileAsync. When a file arrives through the
    /// watcher, handlers run on a background thread, not the caller's.
    /// </summary>
    public event EventHandler<FileProcessedEventArgs>? FileProcessed;

    public ReceiptFileProcessingService(
        IDatabaseService databaseService,
        IPreferencesService preferencesService,
        IProductAutoCreateService productAutoCreateService,
        IThermalPrinterService printerService,
        IJsonReceiptParser jsonParser,
        IReceiptTransactionService transactionService)
    {
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        _productAutoCreateService = productAutoCreateService;
        _printerService = printerService;
        _jsonParser = jsonParser;
        _transactionService = transactionService;
    }

    public async Task StartMonitoringAsync()
    {
        try
        {
            // An unset path or a folder that does not exist makes this return quietly, without
            // watching and without an exception.
            _receiptFilesPath = await _preferencesService.GetAsync("receipt_files_path", "");
            if (string.IsNullOrEmpty(_receiptFilesPath))
                return;
    
            if (!Directory.Exists(_receiptFilesPath))
                return;
    
            // The subfolders are created before the watcher is enabled, so they exist before the
            // first file is moved.
            await EnsureDirectoriesExistAsync();
    
            // Only the top folder is watched, because IncludeSubdirectories keeps its default of
            // false. That is why files moved into the subfolders do not raise Created again. Only
            // Created is handled; renames and overwrites are ignored.
            _fileWatcher = new FileSystemWatcher(_receiptFilesPath, "*.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };
            _fileWatcher.Created += OnFileCreated;
            _isMonitoring = true;
        }
        catch (Exception)
        {
            throw;
        }
    }
    
    public async Task StopMonitoringAsync()
    {
        try
        {
            if (_fileWatcher != null)
            {
                // Disabling events before unhooking and disposing stops new events. Handlers
                // already inside their delay or their processing still run to completion.
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Created -= OnFileCreated;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }
    
            _isMonitoring = false;
            await Task.CompletedTask;
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Each failing step copies its errors into result, moves the file to Error Prints and returns
    /// early. IsSuccess is set only after the file has been moved to Successful Prints.
    /// </summary>
    public async Task ProcessJsonFileAsync(string filePath)
    {
        var startTime = DateTime.Now;
        var fileName = Path.GetFileName(filePath);
        var result = new JsonReceiptProcessingResult
        {
            FileName = fileName,
            FilePath = filePath
        };
    
        try
        {
            var parseResult = await _jsonParser.ParseReceiptFileAsync(filePath);
            result.ParseResult = parseResult;
    
            if (!parseResult.IsSuccess)
            {
                result.ProcessingErrors.AddRange(parseResult.Errors);
                await HandleErrorFileAsync(filePath, result);
                return;
            }
    
            // AllProducts, which covers existing and newly created products, is what the
            // transaction step receives.
            var productResult = await _productAutoCreateService.EnsureProductsExistAsync(parseResult.ReceiptData.Items);
            if (!productResult.IsSuccess)
            {
                result.ProcessingErrors.AddRange(productResult.Errors);
                await HandleErrorFileAsync(filePath, result);
                return;
            }
    
            result.CreatedProductIds = productResult.CreatedProducts.Select(p => p.Id).ToList();
            result.CreatedProductCodes = productResult.CreatedProducts.Select(p => p.ProductCode ?? string.Empty).ToList();
    
            if (productResult.CreatedProductCount > 0)
            {
                result.ProcessingWarnings.Add($"Auto-created {productResult.CreatedProductCount} new products");
            }
    
            var transactionResult = await _transactionService.CreateTransactionFromReceiptAsync(
                parseResult.ReceiptData, 
                productResult.AllProducts, 
                fileName);
    
            if (!transactionResult.IsSuccess)
            {
                result.ProcessingErrors.AddRange(transactionResult.Errors);
                await HandleErrorFileAsync(filePath, result);
                return;
            }
    
            // When IsSuccess is true, Transaction and TransactionItems are taken to be non-null.
            result.TransactionId = transactionResult.Transaction!.Id;
            result.TransactionNumber = transactionResult.Transaction.TransactionNumber;
    
            // A print failure does not fail the file, because the transaction already exists. The
            // file still goes to Successful Prints, with a warning, and ReceiptPrinted stays
            // false.
            try
            {
                await PrintReceiptAsync(transactionResult.Transaction, transactionResult.TransactionItems!);
                result.ReceiptPrinted = true;
            }
            catch (Exception printEx)
            {
                result.ProcessingWarnings.Add($"Transaction created but printing failed: {printEx.Message}");
            }
    
            await HandleSuccessfulFileAsync(filePath, result);
            // A failed move throws out of HandleSuccessfulFileAsync, so success is reported only
            // once the file has left the incoming folder.
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            // Also reached when the move to Successful Prints throws after the transaction is
            // saved. The file is then routed to Error Prints and reported as failed.
            result.ProcessingErrors.Add($"Unexpected error: {ex.Message}");
            await HandleErrorFileAsync(filePath, result);
        }
        finally
        {
            // Duration is measured on the local clock from the start of this call.
            result.ProcessedAt = DateTime.Now;
            result.ProcessingDuration = result.ProcessedAt - startTime;
    
            FileProcessed?.Invoke(this, new FileProcessedEventArgs
            {
                FilePath = filePath,
                Success = result.IsSuccess,
                ErrorMessage = result.AllErrors,
                ProcessedAt = result.ProcessedAt
            });
        }
    }
    
    public async Task<bool> ValidateJsonFileAsync(string filePath)
    {
        try
        {
            // Any exception from the parser is reported as an invalid file.
            return await _jsonParser.IsValidReceiptFileAsync(filePath);
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// An async void handler cannot pass exceptions to the watcher, so the catch below swallows
    /// them all. The 500 ms delay gives the writer some time to finish the file before it is
    /// parsed.
    /// </summary>
    private async void OnFileCreated(object sender, FileSystemEventArgs e)
    {
        try
        {
            await Task.Delay(500);
    
            // Repeats the *.json filter ignoring case, and skips events that carry no name.
            if (e.Name == null || !e.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                return;
    
            // Accepts only files directly in the watched folder. Trailing separators are trimmed
            // before the ordinal, case-sensitive comparison, so "C:\In\" and "C:\In" match.
            if (Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(e.FullPath) ?? "") != Path.TrimEndingDirectorySeparator(_receiptFilesPath))
                return;
    
            await ProcessJsonFileAsync(e.FullPath);
        }
        catch (Exception)
        {
        }
    }
    
    private async Task EnsureDirectoriesExistAsync()
    {
        try
        {
            _successfulPrintsPath = Path.Combine(_receiptFilesPath, "Successful Prints");
            _errorPrintsPath = Path.Combine(_receiptFilesPath, "Error Prints");
    
            if (!Directory.Exists(_successfulPrintsPath))
            {
                Directory.CreateDirectory(_successfulPrintsPath);
            }
    
            if (!Directory.Exists(_errorPrintsPath))
            {
                Directory.CreateDirectory(_errorPrintsPath);
            }
            await Task.CompletedTask;
        }
        catch (Exception)
        {
            throw;
        }
    }
    
    private async Task HandleSuccessfulFileAsync(string originalFilePath, JsonReceiptProcessingResult result)
    {
        try
        {
            // Name clashes are resolved with a numeric suffix on the original base name. If r.json
            // exists, the file becomes r_1.json, then r_2.json, and so on; suffixes never stack.
            var fileName = Path.GetFileName(originalFilePath);
            var destinationPath = Path.Combine(_successfulPrintsPath, fileName);
            
            int counter = 1;
            while (File.Exists(destinationPath))
            {
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);
                var newFileName = $"{fileNameWithoutExt}_{counter}{extension}";
                destinationPath = Path.Combine(_successfulPrintsPath, newFileName);
                counter++;
            }
    
            // If the move fails, the exception goes to the caller, which reports the failure.
            File.Move(originalFilePath, destinationPath);
            await Task.CompletedTask;
        }
        catch (Exception)
        {
            throw;
        }
    }
    
    private async Task HandleErrorFileAsync(string originalFilePath, JsonReceiptProcessingResult result)
    {
        // Every exception, including a failed move, is swallowed here. A file that cannot be moved
        // stays in the incoming folder, and the caller carries on normally.
        try
        {
            var fileName = Path.GetFileName(originalFilePath);
            var destinationPath = Path.Combine(_errorPrintsPath, fileName);
            
            int counter = 1;
            while (File.Exists(destinationPath))
            {
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);
                var newFileName = $"{fileNameWithoutExt}_{counter}{extension}";
                destinationPath = Path.Combine(_errorPrintsPath, newFileName);
                counter++;
            }
    
            File.Move(originalFilePath, destinationPath);
    
            // The report is named after the destination file, so r_1.json gets r_1.txt, next to it
            // in Error Prints.
            var errorLogPath = Path.GetFileNameWithoutExtension(destinationPath) + ".txt";
            var errorLogFullPath = Path.Combine(_errorPrintsPath, errorLogPath);
            
            var errorLog = $"Processing Error Report\n";
            errorLog += $"========================\n";
            errorLog += $"File: {fileName}\n";
            errorLog += $"Processed At: {result.ProcessedAt:yyyy-MM-dd HH:mm:ss}\n";
            errorLog += $"Processing Duration: {result.ProcessingDuration.TotalSeconds:F2} seconds\n\n";
    
            // A failed parse also copied its errors into ProcessingErrors, so they can appear
            // under both headings.
            if (result.ParseResult?.HasErrors == true)
            {
                errorLog += "Parse Errors:\n";
                foreach (var error in result.ParseResult.Errors)
                {
                    errorLog += $"- {error}\n";
                }
                errorLog += "\n";
            }
    
            if (result.HasProcessingErrors)
            {
                errorLog += "Processing Errors:\n";
                foreach (var error in result.ProcessingErrors)
                {
                    errorLog += $"- {error}\n";
                }
                errorLog += "\n";
            }
    
            if (result.HasProcessingWarnings)
            {
                errorLog += "Warnings:\n";
                foreach (var warning in result.ProcessingWarnings)
                {
                    errorLog += $"- {warning}\n";
                }
            }
    
            await File.WriteAllTextAsync(errorLogFullPath, errorLog);
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Builds cart items from the saved transaction items. Each Product is filled from the item's
    /// own fields rather than loaded from the database.
    /// </summary>
    private async Task PrintReceiptAsync(Transaction transaction, List<TransactionItem> items)
    {
        try
        {
            var cartItems = items.Select(item => new CartItem
            {
                Product = new Product
                {
                    Id = item.ProductId,
                    ProductCode = item.ProductCode,
                    Name = item.ProductName,
                    Price = item.UnitPrice,
                    Unit = item.Unit
                },
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                TotalPrice = item.TotalAmount
            }).ToList();
    
            var printResult = await _printerService.PrintReceiptAsync(transaction, cartItems);
            // A result that reports nothing printed becomes an exception. ProcessJsonFileAsync
            // turns it into a warning.
            if (!printResult.Printed)
            {
                throw new InvalidOperationException("Receipt printing failed");
            }
        }
        catch (Exception)
        {
            throw;
        }
    }
}
