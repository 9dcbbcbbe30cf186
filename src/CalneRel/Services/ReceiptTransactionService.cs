/*
 * Turns a parsed JSON receipt and a caller-supplied product list into a saved transaction row with
 * its item rows. CreateTransactionFromReceiptAsync runs the steps in order: input checks, product
 * matching, fiscal issuance, number generation, inserting the transaction, inserting the items,
 * then integrity and totals checks that only add warnings. Problems are reported in the result
 * object, and exceptions are caught and turned into error text. The transaction row is written
 * before its items, so a later failure can leave that row with partial or no items. Product lookup
 * by code or name goes through FindMatchingProduct, which both validation and item creation call.
 */
using CalneRel.Models.JsonReceipt;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using System.Text.RegularExpressions;

namespace CalneRel.Services
{
    /// <summary>
    /// Service for handling JSON receipt to Transaction data transformation
    /// </summary>
    public class ReceiptTransactionService : IReceiptTransactionService
    {
        #region Dependencies

        /// <summary>
        /// Used to look up the day's transactions when numbering, and to insert the transaction and
        /// each item row.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        /// <summary>
        /// Read only for the ERP integration operator name that is stamped on the transaction.
        /// </summary>
        private readonly IPreferencesService _preferencesService;
        /// <summary>
        /// Supplies the issuance instant, or a refusal, that dates the transaction and its number.
        /// </summary>
        private readonly IFiscalService _fiscalService;

        #endregion

        #region Constructor

        public ReceiptTransactionService(IDatabaseService databaseService, IPreferencesService preferencesService, IFiscalService fiscalService)
        {
            _databaseService = databaseService;
            _preferencesService = preferencesService;
            _fiscalService = fiscalService;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Any step that finds errors returns at once, and IsSuccess is then never set. Warnings
        /// from product matching, the integrity check and the totals check do not block success.
        /// </summary>
        public async Task<ReceiptTransactionResult> CreateTransactionFromReceiptAsync(
            JsonReceiptData receiptData, 
            List<Product> products,
            string fileName = "")
        {
            var result = new ReceiptTransactionResult { FileName = fileName };

            try
            {
                // Step 1: Validate inputs
                var inputValidation = await ValidateInputsAsync(receiptData, products);
                // Returning here keeps the later steps from touching a null receipt, since
                // ValidateInputsAsync reports null data, missing items, missing payments and a
                // non-positive total.
                if (inputValidation.Any())
                {
                    result.Errors.AddRange(inputValidation);
                    return result;
                }

                // Step 2: Validate product matching
                var productValidation = await ValidateProductMatchAsync(receiptData.Items, products);
                if (productValidation.HasErrors)
                {
                    result.Errors.AddRange(productValidation.Errors);
                    return result;
                }

                // Extra receipt lines, price differences and tax rate differences are kept as
                // warnings, and creation goes on.
                if (productValidation.HasWarnings)
                {
                    result.Warnings.AddRange(productValidation.Warnings);
                }

                // Step 3: Resolve the fiscal issuance moment. A refused
                // issuance is reported before any transaction row is written.
                var issuance = await _fiscalService.ResolveIssuanceInstantAsync();
                // The refusal code is added to Errors as it is, and nothing has been written to
                // the database yet.
                if (issuance.IsRefused)
                {
                    result.Errors.Add(issuance.RefusalCode);
                    return result;
                }

                // The UTC moment is stored as FiscalIssuedAtUtc. The civil value feeds
                // TransactionDate, CreatedDate and the date part of the transaction number.
                var issuedAtUtc = issuance.Instant.IssuedAtUtc;
                var issuedCivil = issuance.Instant.KosovoCivil;

                // Step 4: Generate transaction number
                var transactionNumber = await GenerateTransactionNumberAsync(issuedCivil);

                // Step 5: Read the configured ERP integration operator and
                // stamp it on the transaction row.
                var operatorNameOverride = (await _preferencesService
                    .GetAsync("erp_integration_operator", ""))?.Trim() ?? "";

                // The stored payment kind and coupon JSON come from this resolver, not from
                // DeterminePrimaryPaymentMethod.
                var jsonPaymentTyped = JsonReceiptPaymentResolver.Resolve(
                    receiptData.Payments);

                // Step 6: Create transaction record
                var transaction = new Transaction
                {
                    TransactionNumber = transactionNumber,
                    TransactionDate = issuedCivil,
                    FiscalIssuedAtUtc = issuedAtUtc,
                    CustomerName = "Person Fizik",
                    PaymentMethod = jsonPaymentTyped.Kind,
                    PaymentsJson = jsonPaymentTyped.CouponJson,
                    SubTotal = receiptData.TotalNoTax,
                    TaxAmount = receiptData.TotalTax,
                    TotalAmount = receiptData.Total,
                    DiscountAmount = receiptData.TotalDiscount,
                    Status = "Printed",
                    Notes = $"Created from JSON receipt file: {fileName}",
                    UserId = 1, // Default system user
                    OperatorNameOverride = operatorNameOverride,
                    CreatedDate = issuedCivil
                };

                // Save transaction to database
                var createdTransaction = await _databaseService.CreateTransactionAsync(transaction);
                // A null return means no row exists, so the method returns before creating any
                // items.
                if (createdTransaction == null)
                {
                    result.Errors.Add("Failed to create transaction in database");
                    return result;
                }
                
                // This is set before items are created, so later errors still return the saved
                // transaction to the caller.
                result.Transaction = createdTransaction;

                // Step 6: Create transaction items based on JSON receipt structure
                var transactionItems = await CreateTransactionItemsAsync(
                    receiptData.Items, 
                    products, 
                    createdTransaction.Id);

                // The list is empty when no line matched a product or every insert returned null.
                // The transaction row saved above is not removed by this method.
                if (!transactionItems.Any())
                {
                    result.Errors.Add("Failed to create transaction items");
                    return result;
                }

                result.TransactionItems = transactionItems;

                // Step 7: Validate transaction data integrity
                var validationErrors = await ValidateTransactionDataAsync(
                    createdTransaction, transactionItems);
                // The rows already exist at this point, so integrity problems are reported as
                // warnings only.
                if (validationErrors.Any())
                {
                    result.Warnings.AddRange(validationErrors);
                }

                // Step 8: Calculate final totals and verify consistency
                var calculationResult = await CalculateTransactionTotalsAsync(receiptData, transactionItems);
                if (!calculationResult.CalculationsMatch)
                {
                    result.Warnings.AddRange(calculationResult.CalculationWarnings);
                }

                // This is reached only when no step returned early and nothing threw.
                result.IsSuccess = true;

            }
            catch (Exception ex)
            {
                // This also catches exceptions rethrown from CreateTransactionItemsAsync and from
                // the database calls.
                result.Errors.Add($"Transaction creation failed: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Runs before any row is written. A receipt line with no matching product is an error.
        /// Price or tax rate differences above 0.01 become warnings, and price differences are also
        /// recorded in Mismatches. For example, a receipt price of 2.50 against a product price of
        /// 2.52 differs by 0.02, which gives a mismatch.
        /// </summary>
        public async Task<ProductMatchValidationResult> ValidateProductMatchAsync(
            List<JsonReceiptItem> receiptItems,
            List<Product> products)
        {
            var result = new ProductMatchValidationResult();

            try
            {
                if (receiptItems == null || !receiptItems.Any())
                {
                    result.Errors.Add("No receipt items to validate");
                    return result;
                }

                if (products == null || !products.Any())
                {
                    result.Errors.Add("No products provided for validation");
                    return result;
                }

                // Check if we have the same number of products as items
                if (products.Count < receiptItems.Count)
                {
                    // Fewer products than lines only warns, because one product may match several
                    // lines; the loop below decides the errors.
                    result.Warnings.Add($"Product count mismatch: {receiptItems.Count} receipt items but only {products.Count} products");
                }

                // Validate each receipt item has a matching product
                foreach (var receiptItem in receiptItems)
                {
                    // This is the same lookup CreateTransactionItemsAsync uses, so with the same
                    // lists, the lines that pass here are the ones that get rows.
                    var matchingProduct = FindMatchingProduct(receiptItem, products);
                    
                    if (matchingProduct == null)
                    {
                        result.Errors.Add($"No matching product found for receipt item: {receiptItem.Name}");
                        // Checking goes on so that every unmatched name is reported in one pass.
                        continue;
                    }

                    // Verify product price matches receipt price
                    if (Math.Abs(matchingProduct.Price - receiptItem.Price) > 0.01m)
                    {
                        // The tolerance is 0.01 in either direction, so rounding differences of a
                        // cent or less are ignored.
                        var mismatch = new ProductMismatch
                        {
                            ReceiptItemName = receiptItem.Name,
                            ProductName = matchingProduct.Name,
                            MismatchType = "Price",
                            Description = $"Receipt price: {receiptItem.Price:F2}, Product price: {matchingProduct.Price:F2}",
                            ReceiptPrice = receiptItem.Price,
                            ProductPrice = matchingProduct.Price
                        };
                        
                        result.Mismatches.Add(mismatch);
                        result.Warnings.Add($"Price mismatch for {receiptItem.Name}: {mismatch.Description}");
                    }

                    // Verify tax rate matches
                    if (Math.Abs(matchingProduct.TaxRate - receiptItem.TaxRatePercentage) > 0.01m)
                    {
                        // The receipt's percentage is compared directly with the product's
                        // TaxRate, so both must use the same scale (for example 18 and 18).
                        result.Warnings.Add($"Tax rate mismatch for {receiptItem.Name}: Receipt {receiptItem.TaxRatePercentage}%, Product {matchingProduct.TaxRate}%");
                    }
                }

                // An exception skips this line and leaves IsValid at its initial value.
                result.IsValid = !result.HasErrors;
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Product match validation failed: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Builds prefix, then the civil date as yyyyMMdd, then a four-digit sequence. The sequence
        /// is the highest existing suffix for that prefix plus one, not a count, so gaps are never
        /// filled. If the lookup throws, the number falls back to the prefix plus the civil date
        /// and time to the second, with no sequence.
        /// </summary>
        public async Task<string> GenerateTransactionNumberAsync(
            DateTime issuedCivil, string prefix = "RCP")
        {
            try
            {
                // Format: RCP{civil-date}{4-digit sequence}. The date part is
                // taken from the fiscal civil issuance instant.
                var datePrefix = $"{prefix}{issuedCivil:yyyyMMdd}";

                // Get existing transactions for today to find next sequence
                var existingTransactions = (await _databaseService.GetTodaysTransactionsAsync())
                    .Where(t => t.TransactionNumber.StartsWith(datePrefix))
                    .ToList();

                // Stays 1 when no transaction from the database's "today" list shares this date
                // prefix.
                var nextSequence = 1;
                if (existingTransactions.Any())
                {
                    // Extract sequences from existing transaction numbers
                    var sequences = existingTransactions
                        .Select(t => t.TransactionNumber.Substring(datePrefix.Length))
                        .Where(s => int.TryParse(s, out _))
                        .Select(int.Parse)
                        .DefaultIfEmpty(0);

                    // Suffixes that do not parse as int are skipped. DefaultIfEmpty(0) makes Max
                    // return 0 instead of throwing when none parse, so the sequence becomes 1.
                    // With suffixes 0001 and 0007, the next is 8.
                    nextSequence = sequences.Max() + 1;
                }

                // D4 pads 8 to 0008; values above 9999 print all their digits.
                return $"{datePrefix}{nextSequence:D4}";
            }
            catch (Exception)
            {
                // Fallback to timestamp-based number
                return $"{prefix}{issuedCivil:yyyyMMddHHmmss}";
            }
        }

        /// <summary>
        /// Rebuilds totals from the saved items and compares each with the receipt within 0.01.
        /// SubTotal sums the items' net TotalAmount, and the total adds each item's TaxAmount. For
        /// example, nets of 10.00 and 5.00 with tax of 1.80 and 0.90 give 15.00, 2.70 and 17.70. A
        /// receipt Total of 17.71 passes, but 17.72 adds a warning.
        /// </summary>
        public async Task<TransactionCalculationResult> CalculateTransactionTotalsAsync(
            JsonReceiptData receiptData,
            List<TransactionItem> transactionItems)
        {
            var result = new TransactionCalculationResult();

            try
            {
                // Calculate totals from transaction items
                result.SubTotal = transactionItems.Sum(item => item.TotalAmount);
                result.TaxAmount = transactionItems.Sum(item => item.TaxAmount);
                result.TotalAmount = transactionItems.Sum(item => item.TotalAmount + item.TaxAmount);
                // The discount is copied from the receipt and takes no part in the comparisons
                // below.
                result.DiscountAmount = receiptData.TotalDiscount;
                
                // Verify calculations match receipt
                var subTotalMatch = Math.Abs(result.SubTotal - receiptData.TotalNoTax) <= 0.01m;
                var taxMatch = Math.Abs(result.TaxAmount - receiptData.TotalTax) <= 0.01m;
                var totalMatch = Math.Abs(result.TotalAmount - receiptData.Total) <= 0.01m;
                
                // All three must be within tolerance; each failing one adds its own warning below.
                result.CalculationsMatch = subTotalMatch && taxMatch && totalMatch;
                
                if (!subTotalMatch)
                {
                    result.CalculationWarnings.Add($"Subtotal mismatch: Calculated {result.SubTotal:F2}, Receipt {receiptData.TotalNoTax:F2}");
                }
                
                if (!taxMatch)
                {
                    result.CalculationWarnings.Add($"Tax mismatch: Calculated {result.TaxAmount:F2}, Receipt {receiptData.TotalTax:F2}");
                }
                
                if (!totalMatch)
                {
                    result.CalculationWarnings.Add($"Total mismatch: Calculated {result.TotalAmount:F2}, Receipt {receiptData.Total:F2}");
                }
            }
            catch (Exception ex)
            {
                // An exception is reported as a calculation warning, never as an error.
                result.CalculationWarnings.Add($"Calculation error: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Inserts one row per receipt line that matches a product. Unmatched lines and null
        /// inserts are skipped without notice, so the list can be shorter than receiptItems. The
        /// amounts come from LegacyReceiptLineMath.FromGross, using the receipt's gross price,
        /// gross line total and tax rate. The product supplies only its id, code and name.
        /// </summary>
        public async Task<List<TransactionItem>> CreateTransactionItemsAsync(
            List<JsonReceiptItem> receiptItems,
            List<Product> products,
            int transactionId)
        {
            var transactionItems = new List<TransactionItem>();

            try
            {
                foreach (var receiptItem in receiptItems)
                {
                    // Find matching product
                    var product = FindMatchingProduct(receiptItem, products);
                    
                    // Lines without a product are skipped here; in the main flow,
                    // ValidateProductMatchAsync has already turned them into errors.
                    if (product != null)
                    {
                        // Derive net/tax line amounts from the receipt's gross values
                        var line = CalneRel.Core.Connector.LegacyReceiptLineMath
                            .FromGross(
                                receiptItem.Price,
                                receiptItem.Total,
                                receiptItem.TaxRate);

                        // TotalAmount holds the net line amount and TaxAmount the line tax; the
                        // totals and integrity checks sum these two per item.
                        var transactionItem = new TransactionItem
                        {
                            TransactionId = transactionId,
                            ProductId = product.Id,
                            ProductCode = product.ProductCode ?? string.Empty,
                            ProductName = product.Name,
                            UnitPrice = line.NetUnit,
                            UnitPriceGross = line.GrossUnit,
                            LineTotalGross = line.GrossLine,
                            Quantity = receiptItem.Quantity,
                            Unit = receiptItem.Unit,
                            TaxRate = line.TaxRateFraction,
                            TaxRateCode = line.TaxCode,
                            TaxAmount = line.Tax,
                            TotalAmount = line.NetLine
                        };

                        // Each item is inserted on its own. If a later insert throws, the items
                        // already saved stay in the database.
                        var createdItem = await _databaseService.CreateTransactionItemAsync(transactionItem);
                        
                        if (createdItem != null)
                        {
                            transactionItems.Add(createdItem);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The exception goes up unchanged to the caller's catch, which reports it as an
                // error.
                throw;
            }

            return transactionItems;
        }

        /// <summary>
        /// The payment with the largest Amount wins. OrderByDescending is stable, so on a tie the
        /// first payment in the list is chosen. A null or empty list gives "Cash".
        /// </summary>
        public string DeterminePrimaryPaymentMethod(List<JsonReceiptPayment> payments)
        {
            if (payments == null || !payments.Any())
                return "Cash";

            // Return the payment method with the highest amount
            var primaryPayment = payments.OrderByDescending(p => p.Amount).First();
            return primaryPayment.PaymentMethodName;
        }

        /// <summary>
        /// Collects messages instead of throwing. A null transaction or an empty item list ends the
        /// checks early, because the remaining checks depend on them.
        /// </summary>
        public async Task<List<string>> ValidateTransactionDataAsync(
            Transaction transaction,
            List<TransactionItem> transactionItems)
        {
            var errors = new List<string>();

            try
            {
                // Validate transaction
                if (transaction == null)
                {
                    errors.Add("Transaction is null");
                    return errors;
                }

                if (string.IsNullOrEmpty(transaction.TransactionNumber))
                    errors.Add("Transaction number is required");

                // The transaction's TotalAmount was copied from the receipt's Total.
                if (transaction.TotalAmount <= 0)
                    errors.Add("Transaction total must be greater than zero");

                if (string.IsNullOrEmpty(transaction.CustomerName))
                    errors.Add("Customer name is required");

                // Validate transaction items
                if (transactionItems == null || !transactionItems.Any())
                {
                    errors.Add("Transaction must have at least one item");
                    return errors;
                }

                foreach (var item in transactionItems)
                {
                    if (item.Quantity <= 0)
                        errors.Add($"Item {item.ProductName}: Quantity must be greater than zero");

                    // UnitPrice holds the net unit price derived from the receipt's gross price.
                    if (item.UnitPrice <= 0)
                        errors.Add($"Item {item.ProductName}: Unit price must be greater than zero");

                    if (item.TotalAmount <= 0)
                        errors.Add($"Item {item.ProductName}: Total amount must be greater than zero");
                }

                // Verify item totals add up to transaction total
                var itemsTotal = transactionItems.Sum(i => i.TotalAmount + i.TaxAmount);
                // For example, items summing to 17.70 against a transaction total of 17.75 differ
                // by 0.05, which is over the 0.01 tolerance and gives an error.
                if (Math.Abs(itemsTotal - transaction.TotalAmount) > 0.01m)
                {
                    errors.Add($"Transaction total mismatch: Items sum to {itemsTotal:F2}, but transaction total is {transaction.TotalAmount:F2}");
                }
            }
            catch (Exception ex)
            {
                errors.Add($"Validation error: {ex.Message}");
            }

            return errors;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reports every problem found, not just the first. The null-conditional checks let the
        /// item, payment and total checks run even when receiptData is null.
        /// </summary>
        private async Task<List<string>> ValidateInputsAsync(
            JsonReceiptData receiptData, 
            List<Product> products)
        {
            var errors = new List<string>();

            if (receiptData == null)
                errors.Add("Receipt data is null");

            if (products == null)
                errors.Add("Products list is null");

            if (receiptData?.Items == null || !receiptData.Items.Any())
                errors.Add("Receipt has no items");

            if (receiptData?.Payments == null || !receiptData.Payments.Any())
                errors.Add("Receipt has no payments");

            // With a null receiptData, the comparison of a null total with 0 is false, so no extra
            // message is added.
            if (receiptData?.Total <= 0)
                errors.Add("Receipt total must be greater than zero");

            // Nothing is awaited apart from this already completed task, so the method finishes
            // synchronously.
            await Task.CompletedTask;

            return errors;
        }

        /// <summary>
        /// Matching is tried in order: exact product code when the line has one, then exact cleaned
        /// name, then the best word-overlap score of at least 0.8. A line with a code never falls
        /// back to name matching, so an unknown code returns null.
        /// </summary>
        private Product FindMatchingProduct(JsonReceiptItem receiptItem, List<Product> products)
        {
            if (receiptItem == null || products == null || !products.Any())
                return null;

            // A receipt line carrying a product code is matched by exact code.
            if (receiptItem.HasCode)
            {
                // The receipt's normalized code is compared with the product code as stored,
                // ignoring case.
                return products.FirstOrDefault(p =>
                    string.Equals(p.ProductCode, receiptItem.CodeNormalized,
                        StringComparison.OrdinalIgnoreCase));
            }

            // Codeless lines are matched by name.

            var cleanReceiptName = CleanProductName(receiptItem.Name);

            // Exact name match (after cleaning)
            var exactMatch = products.FirstOrDefault(p => 
                string.Equals(CleanProductName(p.Name), cleanReceiptName, StringComparison.OrdinalIgnoreCase));

            // For example, "Coca  Cola" and "coca cola" are equal after cleaning and match here.
            if (exactMatch != null)
                return exactMatch;

            // Fuzzy match - find product with highest similarity score
            var fuzzyMatches = products
                .Select(p => new { 
                    Product = p, 
                    Similarity = CalculateNameSimilarity(receiptItem.Name, p.Name) 
                })
                .Where(x => x.Similarity >= 0.8) // 80% similarity threshold
                .OrderByDescending(x => x.Similarity)
                .FirstOrDefault();

            // The score is shared words divided by the larger word count. Four of five words gives
            // 0.8 and passes; three of four gives 0.75 and fails. On equal scores, the earlier
            // product wins because the ordering is stable.
            return fuzzyMatches?.Product;
        }

        /// <summary>
        /// Trims the name, collapses each run of whitespace to one space and lowercases it. Null or
        /// blank names become an empty string.
        /// </summary>
        private string CleanProductName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "";

            // Remove extra spaces and convert to lowercase for comparison
            return Regex.Replace(name.Trim(), @"\s+", " ").ToLowerInvariant();
        }

        /// <summary>
        /// Returns a ratio from 0 to 1 on cleaned names. Intersect removes duplicates, so a
        /// repeated word counts once. For example, "red apple" against "red apple large" shares 2
        /// words out of 3, about 0.67, which is below the match threshold.
        /// </summary>
        private double CalculateNameSimilarity(string name1, string name2)
        {
            if (string.IsNullOrEmpty(name1) || string.IsNullOrEmpty(name2))
                return 0;

            name1 = CleanProductName(name1);
            name2 = CleanProductName(name2);

            if (name1 == name2)
                return 1.0;

            // Simple similarity calculation based on common words
            var words1 = name1.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var words2 = name2.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            
            var commonWords = words1.Intersect(words2).Count();
            var longerWordCount = Math.Max(words1.Length, words2.Length);
            
            // The guard keeps the ratio from dividing by zero when neither name has any words.
            return longerWordCount > 0 ? (double)commonWords / longerWordCount : 0;
        }

        #endregion
    }
}
