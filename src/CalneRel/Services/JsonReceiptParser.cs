/*
 * Parses and checks receipt JSON exported from other systems. ParseReceiptFileAsync reads the file
 * and hands the text to ParseReceiptContentAsync. That method trims the text, checks its outer
 * braces, deserializes it with lenient options and then runs ValidateReceiptAsync.
 * ValidateReceiptAsync passes one errors list and one warnings list to every private check, and
 * each check only appends to them. AnalyzeFileAsync is a lighter pass over a JsonDocument for file
 * discovery, and IsValidReceiptFileAsync reduces it to a yes or no. Failures come back as messages
 * in the results rather than as exceptions.
 */
using CalneRel.Models.JsonReceipt;
using CalneRel.Services.Interfaces;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace CalneRel.Services
{
    /// <summary>
    /// Parser for JSON receipt files exported from external systems
    /// </summary>
    public class JsonReceiptParser : IJsonReceiptParser
    {
        private readonly JsonSerializerOptions _jsonOptions;

        public JsonReceiptParser()
        {
            // Property names match in any letter case, trailing commas and comments are tolerated,
            // and numbers may come as strings, so "price": "12.50" reads as 12.50.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            };
        }

        /// <summary>
        /// Parse a JSON receipt file from disk
        /// </summary>
        public async Task<JsonReceiptParseResult> ParseReceiptFileAsync(string filePath)
        {
            // FileName is set first so that results from the early-exit and catch paths still
            // identify the file.
            var result = new JsonReceiptParseResult
            {
                FileName = Path.GetFileName(filePath)
            };

            try
            {
                if (!File.Exists(filePath))
                {
                    result.Errors.Add("File does not exist");
                    return result;
                }

                var jsonContent = await File.ReadAllTextAsync(filePath, System.Text.Encoding.UTF8);
                // On success the result built by the content parser is returned, and the local
                // result is used only for errors.
                return await ParseReceiptContentAsync(jsonContent, result.FileName);
            }
            catch (UnauthorizedAccessException ex)
            {
                result.Errors.Add($"Access denied: {ex.Message}");
            }
            catch (IOException ex)
            {
                result.Errors.Add($"File I/O error: {ex.Message}");
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Unexpected error reading file: {ex.Message}");
            }

            // Reached only after one of the catches above has added its message.
            return result;
        }

        /// <summary>
        /// Parse JSON receipt content from string
        /// </summary>
        public async Task<JsonReceiptParseResult> ParseReceiptContentAsync(string jsonContent, string fileName = "")
        {
            var result = new JsonReceiptParseResult
            {
                FileName = fileName
            };

            try
            {
                // Null, empty and whitespace-only text are all rejected here, before trimming.
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    result.Errors.Add("JSON content is empty");
                    return result;
                }

                // Trim whitespace
                jsonContent = jsonContent.Trim();

                // Check if it looks like a JSON object (basic validation)
                if (!jsonContent.StartsWith("{") || !jsonContent.EndsWith("}"))
                {
                    // Reached when the trimmed text does not both start with { and end with }, for
                    // example a top-level array such as [ ... ].
                    result.Errors.Add("Invalid JSON format: must be a JSON object");
                    return result;
                }

                // Deserialize JSON
                JsonReceiptData? receiptData;
                try
                {
                    // Only JsonException is caught here, so syntax and type-mismatch problems are
                    // reported as parse errors; any other exception falls to the outer catch.
                    receiptData = JsonSerializer.Deserialize<JsonReceiptData>(jsonContent, _jsonOptions);
                }
                catch (JsonException ex)
                {
                    result.Errors.Add($"JSON parsing error: {ex.Message}");
                    return result;
                }

                // Deserialize is declared to return a nullable value, so it is checked before use.
                if (receiptData == null)
                {
                    result.Errors.Add("Failed to deserialize JSON content");
                    return result;
                }

                // ReceiptData is attached before validation, so callers still get the parsed data
                // when validation adds errors.
                result.ReceiptData = receiptData;

                // Validate receipt data
                var (validationErrors, validationWarnings) = await ValidateReceiptAsync(receiptData);
                result.Errors.AddRange(validationErrors);
                result.Warnings.AddRange(validationWarnings);

                // Warnings never affect IsSuccess; only the error list does, through HasErrors.
                result.IsSuccess = !result.HasErrors;

                return result;
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Unexpected parsing error: {ex.Message}");
                return result;
            }
        }

        /// <summary>
        /// Validate parsed receipt data for completeness and correctness
        /// </summary>
        public async Task<(List<string> Errors, List<string> Warnings)> ValidateReceiptAsync(JsonReceiptData receiptData)
        {
            // Both lists are shared by every helper below; helpers append and never clear, so one
            // receipt can collect messages from several checks.
            var errors = new List<string>();
            var warnings = new List<string>();

            try
            {
                // Check receipt data is present
                if (receiptData == null)
                {
                    errors.Add("Receipt data is null");
                    return (errors, warnings);
                }

                // Validate items
                if (receiptData.Items == null || !receiptData.Items.Any())
                {
                    // A missing items list is an error, but the later total, tax and business
                    // checks still run on the same receipt.
                    errors.Add("Receipt must contain at least one item");
                }
                else
                {
                    await ValidateItemsAsync(receiptData.Items, errors, warnings);
                }

                // Validate payments
                if (receiptData.Payments == null || !receiptData.Payments.Any())
                {
                    errors.Add("Receipt must contain at least one payment");
                }
                else
                {
                    ValidatePayments(receiptData.Payments, errors, warnings);
                }

                // Validate totals
                ValidateTotals(receiptData, errors, warnings);

                // Validate tax groups if present
                if (receiptData.TaxGroups != null && receiptData.TaxGroups.Any())
                {
                    // A null items list is replaced by an empty one, so the item tax sum becomes 0
                    // and the groups are compared against that.
                    ValidateTaxGroups(receiptData.TaxGroups, receiptData.Items ?? new(), errors, warnings);
                }
                else
                {
                    // Missing tax groups produce only a warning and never an error.
                    warnings.Add("No tax groups specified - will be calculated automatically");
                }

                // Business logic validation
                await ValidateBusinessLogicAsync(receiptData, errors, warnings);
            }
            catch (Exception ex)
            {
                // Any exception from a helper becomes one error entry. Checks after the one that
                // threw are skipped, while messages already added stay.
                errors.Add($"Validation error: {ex.Message}");
            }

            return (errors, warnings);
        }

        /// <summary>
        /// Check if a file appears to be a valid receipt JSON file
        /// </summary>
        public async Task<bool> IsValidReceiptFileAsync(string filePath)
        {
            try
            {
                var analysis = await AnalyzeFileAsync(filePath);
                // All three flags must be true; issues such as an empty items array or a
                // non-positive total do not make this return false.
                return analysis.FileExists && analysis.IsValidJson && analysis.HasRequiredFields;
            }
            catch
            {
                // Any exception counts as not valid.
                return false;
            }
        }

        /// <summary>
        /// Analyze file without full parsing (for file discovery)
        /// </summary>
        public async Task<FileAnalysisResult> AnalyzeFileAsync(string filePath)
        {
            // Flags start false, so each early return leaves the flags not yet reached at false.
            var result = new FileAnalysisResult();

            try
            {
                result.FileExists = File.Exists(filePath);
                if (!result.FileExists)
                {
                    result.Issues.Add("File does not exist");
                    return result;
                }

                var fileInfo = new FileInfo(filePath);
                result.FileSizeBytes = fileInfo.Length;
                result.LastModified = fileInfo.LastWriteTime;

                // A zero-length file stops here, so IsValidJson stays false.
                if (result.FileSizeBytes == 0)
                {
                    result.Issues.Add("File is empty");
                    return result;
                }

                // The limit is 10 × 1024 × 1024 = 10,485,760 bytes. The message uses integer
                // division, so a 15.9 MB file is reported as 15MB.
                if (result.FileSizeBytes > 10 * 1024 * 1024) // 10MB limit
                {
                    result.Issues.Add($"File too large: {result.FileSizeBytes / 1024 / 1024}MB");
                    return result;
                }

                // No encoding is passed here, unlike ParseReceiptFileAsync, which passes UTF-8.
                var jsonContent = await File.ReadAllTextAsync(filePath);
                // Counts pieces split on '\n': text with no newline counts 1, and a trailing
                // newline adds one more.
                result.LineCount = jsonContent.Split('\n').Length;
                // A fixed label; the file's bytes are not inspected.
                result.FileEncoding = "UTF-8"; // Assuming UTF-8

                // Quick JSON validation
                try
                {
                    // If the root is not an object, the TryGetProperty calls below throw
                    // InvalidOperationException, which the outer catch reports as an analysis
                    // error.
                    using var document = JsonDocument.Parse(jsonContent);
                    result.IsValidJson = true;

                    var root = document.RootElement;

                    // Check for required fields
                    var requiredFields = new[] { "items", "payments", "total" };
                    // TryGetProperty matches names case-sensitively, so "Items" counts as missing
                    // here even though the case-insensitive deserializer would accept it.
                    foreach (var field in requiredFields)
                    {
                        if (!root.TryGetProperty(field, out _))
                        {
                            result.MissingFields.Add(field);
                        }
                    }

                    // Only field presence is checked; a required field holding null still counts
                    // as present.
                    result.HasRequiredFields = !result.MissingFields.Any();

                    // Check for common issues
                    if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    {
                        // Checked only when items is a real array; other kinds are not examined.
                        if (items.GetArrayLength() == 0)
                        {
                            result.Issues.Add("Items array is empty");
                        }
                    }

                    // Only a numeric total is checked; a quoted total such as "5" is skipped here,
                    // although the deserializer accepts it.
                    if (root.TryGetProperty("total", out var total) && total.ValueKind == JsonValueKind.Number)
                    {
                        if (total.GetDecimal() <= 0)
                        {
                            result.Issues.Add("Total amount must be greater than zero");
                        }
                    }
                }
                catch (JsonException ex)
                {
                    // HasRequiredFields also stays false, because it is set only after a
                    // successful parse.
                    result.IsValidJson = false;
                    result.Issues.Add($"Invalid JSON: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                result.Issues.Add($"Analysis error: {ex.Message}");
            }

            return result;
        }

        #region Private Validation Methods

        /// <summary>
        /// Prefixes count from 1, so the third entry reports as "Item 3". Each check is
        /// independent, so one item can add several messages.
        /// </summary>
        private async Task ValidateItemsAsync(List<JsonReceiptItem> items, List<string> errors, List<string> warnings)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var itemPrefix = $"Item {i + 1}";

                // Required fields
                if (string.IsNullOrWhiteSpace(item.Name))
                    errors.Add($"{itemPrefix}: Name is required");

                if (item.Price <= 0)
                    errors.Add($"{itemPrefix}: Price must be greater than zero");

                if (item.Quantity <= 0)
                    errors.Add($"{itemPrefix}: Quantity must be greater than zero");

                if (item.Total <= 0)
                    errors.Add($"{itemPrefix}: Total must be greater than zero");

                // Tax rate validation
                if (string.IsNullOrWhiteSpace(item.TaxRate))
                {
                    // Only a warning is recorded; this method does not change the item's TaxRate.
                    warnings.Add($"{itemPrefix}: Tax rate not specified, defaulting to 'E' (18%)");
                }
                else if (!new[] { "C", "D", "E" }.Contains(item.TaxRate.ToUpper()))
                {
                    warnings.Add($"{itemPrefix}: Unknown tax rate '{item.TaxRate}', defaulting to 'E' (18%)");
                }

                // Price calculation validation
                var expectedTotal = item.Price * item.Quantity;
                // The tolerance is 0.01: Price 2.50 × Quantity 3 = 7.50, so a Total of 7.51 passes
                // (a difference of exactly 0.01 is not > 0.01), while 7.52 warns.
                if (Math.Abs(expectedTotal - item.Total) > 0.01m)
                {
                    warnings.Add($"{itemPrefix}: Price calculation mismatch - Expected: {expectedTotal:F2}, Got: {item.Total:F2}");
                }
            }

            // No real async work is done, so the method completes synchronously.
            await Task.CompletedTask;
        }

        private void ValidatePayments(List<JsonReceiptPayment> payments, List<string> errors, List<string> warnings)
        {
            for (int i = 0; i < payments.Count; i++)
            {
                var payment = payments[i];
                var paymentPrefix = $"Payment {i + 1}";

                // A non-positive amount is an error, while a missing type name below is only a
                // warning.
                if (payment.Amount <= 0)
                    errors.Add($"{paymentPrefix}: Amount must be greater than zero");

                if (string.IsNullOrWhiteSpace(payment.TypeName))
                    warnings.Add($"{paymentPrefix}: Payment type name not specified");
            }
        }

        /// <summary>
        /// Every comparison here allows a 0.01 difference.
        /// </summary>
        private void ValidateTotals(JsonReceiptData receiptData, List<string> errors, List<string> warnings)
        {
            // Calculate sum of all items
            var calculatedTotal = receiptData.Items?.Sum(i => i.Total) ?? 0;
            // A null items list sums to 0. For example, items of 4.00 and 6.00 against a Total of
            // 10.02 differ by 0.02 and give an error.
            if (Math.Abs(calculatedTotal - receiptData.Total) > 0.01m)
            {
                errors.Add($"Total mismatch: Items sum to {calculatedTotal:F2}, but total is {receiptData.Total:F2}");
            }

            // Validate payment totals
            var paymentTotal = receiptData.Payments?.Sum(p => p.Amount) ?? 0;
            // Payments must match Total within 0.01, so paying 20.00 against a 10.00 total is an
            // error here.
            if (Math.Abs(paymentTotal - receiptData.Total) > 0.01m)
            {
                errors.Add($"Payment total mismatch: Payments sum to {paymentTotal:F2}, but total is {receiptData.Total:F2}");
            }

            // Validate tax calculations
            if (receiptData.TotalTax < 0)
                errors.Add("Total tax cannot be negative");

            if (receiptData.TotalNoTax < 0)
                errors.Add("Total without tax cannot be negative");

            // Despite its name, this value is the net total plus tax, and it is compared with the
            // gross Total; a mismatch is only a warning.
            var expectedTax = receiptData.TotalNoTax + receiptData.TotalTax;
            if (Math.Abs(expectedTax - receiptData.Total) > 0.01m)
            {
                warnings.Add($"Tax calculation check: TotalNoTax + TotalTax = {expectedTax:F2}, but Total = {receiptData.Total:F2}");
            }
        }

        private void ValidateTaxGroups(List<JsonReceiptTaxGroup> taxGroups, List<JsonReceiptItem> items, List<string> errors, List<string> warnings)
        {
            // Validate tax group totals against item totals
            var groupTaxTotal = taxGroups.Sum(tg => tg.TotalTax);
            // Compares the sum of group tax with the sum of per-item TaxAmount, not with the
            // receipt's TotalTax.
            var itemsTaxTotal = items.Sum(i => i.TaxAmount);

            if (Math.Abs(groupTaxTotal - itemsTaxTotal) > 0.01m)
            {
                warnings.Add($"Tax groups total ({groupTaxTotal:F2}) doesn't match calculated items tax ({itemsTaxTotal:F2})");
            }

            foreach (var group in taxGroups)
            {
                // Group messages name the group by its TaxRate rather than its position, so two
                // groups with the same rate give identical messages.
                if (group.TotalForTax < 0)
                    errors.Add($"Tax group {group.TaxRate}: Total for tax cannot be negative");

                if (group.TotalTax < 0)
                    errors.Add($"Tax group {group.TaxRate}: Total tax cannot be negative");
            }
        }

        /// <summary>
        /// Every rule here adds warnings only: a total above 100000, more than 100 items, names
        /// longer than 100 characters and prices above 10000.
        /// </summary>
        private async Task ValidateBusinessLogicAsync(JsonReceiptData receiptData, List<string> errors, List<string> warnings)
        {
            // Business rule validations
            if (receiptData.Total > 100000)
            {
                warnings.Add($"Large transaction amount: {receiptData.Total:F2}");
            }

            // When Items is null the lifted comparison is false, so no warning is added.
            if (receiptData.Items?.Count > 100)
            {
                warnings.Add($"Large number of items: {receiptData.Items.Count}");
            }

            // Check item names and prices
            if (receiptData.Items != null)
            {
                foreach (var item in receiptData.Items)
                {
                    if (item.Name?.Length > 100)
                    {
                        // Substring(0, 50) cannot overrun, because this branch needs a length
                        // above 100.
                        warnings.Add($"Item name too long: '{item.Name.Substring(0, 50)}...'");
                    }

                    if (item.Price > 10000)
                    {
                        warnings.Add($"High-priced item: {item.Name} - {item.Price:F2}");
                    }
                }
            }

            // Completes synchronously, like ValidateItemsAsync.
            await Task.CompletedTask;
        }

        #endregion
    }
}
