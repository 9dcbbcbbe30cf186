/*
 * Turns receipt line items into catalog products. EnsureProductsExistAsync loads settings, merges
 * duplicate lines, validates each merged line, and then either reuses a product found by code or
 * name or creates a new one through the database service. Settings are read lazily from the
 * preferences store into one cached field, which most public operations load first and
 * SetAutoCreateSettingsAsync replaces. Products found by code are refreshed from the receipt when
 * they were auto-created, and new products get either the receipt code or a generated code made
 * unique against the database. Per-item problems are collected in the result instead of stopping
 * the batch, and new products are logged afterwards.
 */
using System.Text.RegularExpressions;
using CalneRel.Services.Interfaces;
using CalneRel.Models.JsonReceipt;
using CalneRel.Models.Database;
using CalneRel.Core;
using CalneRel.Core.Catalog;

namespace CalneRel.Services;

/// <summary>
/// Service for automatically creating products from invoice line items
/// </summary>
public class ProductAutoCreateService : IProductAutoCreateService
{
    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferencesService;
    /// <summary>
    /// Null until LoadSettingsAsync or SetAutoCreateSettingsAsync fills it; after that it is reused
    /// for the life of the service, so later changes in the preferences store are not reread.
    /// </summary>
    private ProductAutoCreateSettings _settings;
    private const string SettingsKey = "product_auto_create_settings";

    public ProductAutoCreateService(IDatabaseService databaseService, IPreferencesService preferencesService)
    {
        _databaseService = databaseService;
        _preferencesService = preferencesService;
    }

    #region Main Operations

    /// <summary>
    /// Returns a result instead of throwing: exceptions for single items are recorded and the loop
    /// moves on, and a failure outside the loop becomes one error entry. Reused products go to
    /// ExistingProducts and new ones to CreatedProducts, and both also go to AllProducts.
    /// </summary>
    public async Task<ProductAutoCreateResult> EnsureProductsExistAsync(List<JsonReceiptItem> receiptItems)
    {
        var result = new ProductAutoCreateResult();
        
        try
        {
            await LoadSettingsAsync();
            
            // When disabled, this returns with one error and leaves IsSuccess unset, which differs
            // from the empty-input case below.
            if (!_settings.IsEnabled)
            {
                result.Errors.Add("Product auto-creation is disabled");
                return result;
            }

            // An empty or null list counts as success, with only a warning.
            if (receiptItems == null || !receiptItems.Any())
            {
                result.Warnings.Add("No receipt items to process");
                result.IsSuccess = true;
                return result;
            }

            // Remove duplicates (code first, then name)
            var uniqueItems = DeduplicateItems(receiptItems);

            foreach (var item in uniqueItems)
            {
                try
                {
                    // Validate product data
                    var validationErrors = await ValidateProductDataAsync(item);
                    // An item that fails validation is skipped entirely and is neither looked up
                    // nor created.
                    if (validationErrors.Any())
                    {
                        result.Errors.AddRange(validationErrors.Select(e => $"Item '{item.Name}': {e}"));
                        continue;
                    }

                    // Check if product already exists
                    var existingProduct = await FindExistingProductAsync(item);
                    if (existingProduct != null)
                    {
                        result.ExistingProducts.Add(existingProduct);
                        result.AllProducts.Add(existingProduct);
                        continue;
                    }

                    // Create new product
                    var newProduct = await CreateProductFromReceiptItemAsync(item, _settings.DefaultCategory);
                    if (newProduct != null)
                    {
                        result.CreatedProducts.Add(newProduct);
                        result.AllProducts.Add(newProduct);
                    }
                    else
                    {
                        result.Errors.Add($"Failed to create product for item: {item.Name}");
                    }
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"Error processing item '{item.Name}': {ex.Message}");
                }
            }

            // Success means no errors at all, so a batch with one rejected line is reported as
            // failed even though the other products were created.
            result.IsSuccess = !result.HasErrors;

            // Log activity
            if (result.CreatedProductCount > 0)
            {
                await LogAutoCreateActivityAsync(result.CreatedProducts);
            }
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Product auto-creation failed: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Takes the printed code when HasCode accepts it, else builds one from the name. Exceptions
    /// from the database call propagate to the caller.
    /// </summary>
    public async Task<Product> CreateProductFromReceiptItemAsync(JsonReceiptItem receiptItem, string categoryName = "Auto-Created")
    {
        try
        {
            await LoadSettingsAsync();
            // Prefer the code printed on the receipt over an auto-generated one.
            string productCode = ProductIdentityPolicy.HasCode(receiptItem.Code)
                ? ProductIdentityPolicy.NormalizeCode(receiptItem.Code)
                : await EnsureUniqueProductCodeAsync(GenerateProductCode(receiptItem.Name));
            // The receipt gives the rate as a percentage, and the product stores a fraction, so 20
            // becomes 0.20.
            decimal taxRate = receiptItem.TaxRatePercentage / 100m;
            
            // Receipt prices are gross; the stored product price is net.
            decimal suggestedNetPrice = GrossToNet(receiptItem.Price, taxRate);

            // With UseReceiptPriceAsDefault off, the price is stored as zero for manual entry.
            // IsActive is the inverse of CreateInactiveProducts.
            var product = new Product
            {
                ProductCode = productCode,
                Name = CleanProductName(receiptItem.Name),
                Category = categoryName,
                Price = _settings.UseReceiptPriceAsDefault ? suggestedNetPrice : 0m,
                Unit = !string.IsNullOrEmpty(receiptItem.Unit) ? receiptItem.Unit : _settings.DefaultUnit,
                // Take the item type as the category code, defaulting to "TT".
                CategoryCode = string.IsNullOrWhiteSpace(receiptItem.Type) ? "TT" : receiptItem.Type.Trim().ToUpperInvariant(),
                TaxRate = taxRate,
                TaxRateCode = receiptItem.TaxRateLetter,
                IsActive = !_settings.CreateInactiveProducts,
                IsAutoCreated = true,
                CreatedDate = DateTime.Now,
                Description = $"Auto-created from receipt item on {DateTime.Now:yyyy-MM-dd HH:mm}"
            };

            var result = await _databaseService.CreateProductAsync(product);

            return result;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// A receipt code decides the lookup outright: if no product has that code, this returns null
    /// without trying the name, so the caller creates a new product.
    /// </summary>
    public async Task<Product?> FindExistingProductAsync(JsonReceiptItem receiptItem)
    {
        try
        {
            await LoadSettingsAsync();

            // Match on the product code first when the receipt carries one.
            if (ProductIdentityPolicy.HasCode(receiptItem.Code))
            {
                var byCode = await _databaseService.GetProductByCodeAsync(
                    ProductIdentityPolicy.NormalizeCode(receiptItem.Code));
                if (byCode != null)
                {
                    // A matching product is synced with the receipt before it is returned, so the
                    // caller receives the updated values.
                    await RefreshProductFromReceiptAsync(byCode, receiptItem);
                }
                return byCode;
            }

            // Name-only receipts fall back to a lookup by the cleaned name.
            string cleanName = CleanProductName(receiptItem.Name);
            var existingProduct = await FindProductByNameAsync(cleanName);

            return existingProduct;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Aligns a product found by code with the latest receipt data.
    /// Only auto-created products take over the receipt's name, price and tax fields;
    /// manually created products are never touched.
    /// </summary>
    private async Task RefreshProductFromReceiptAsync(Product product, JsonReceiptItem receiptItem)
    {
        // Every change marks the product dirty, and one update call is made only when something
        // changed. Any exception is swallowed.
        try
        {
            string cleanName = CleanProductName(receiptItem.Name);
            decimal taxRate = receiptItem.TaxRatePercentage / 100m;
            bool changed = false;

            // Never overwrite the catalog names of manually created products.
            if (product.IsAutoCreated && !string.IsNullOrWhiteSpace(cleanName)
                && !string.Equals(product.Name, cleanName, StringComparison.Ordinal))
            {
                product.Name = cleanName;
                changed = true;
            }

            if (product.IsAutoCreated)
            {
                decimal netPrice = GrossToNet(receiptItem.Price, taxRate);
                // A zero receipt price does not overwrite an existing price. With receipt prices
                // disabled, the price is left as it is.
                if (_settings.UseReceiptPriceAsDefault && receiptItem.Price > 0 && product.Price != netPrice)
                {
                    product.Price = netPrice;
                    changed = true;
                }

                // Rate and letter are replaced together whenever either one differs.
                if (product.TaxRate != taxRate || product.TaxRateCode != receiptItem.TaxRateLetter)
                {
                    product.TaxRate = taxRate;
                    product.TaxRateCode = receiptItem.TaxRateLetter;
                    changed = true;
                }
            }

            if (changed)
            {
                product.ModifiedDate = DateTime.Now;
                await _databaseService.UpdateProductAsync(product);
            }
        }
        catch (Exception)
        {
            // Best-effort sync; importing an invoice must not fail because of it.
        }
    }

    #endregion

    #region Product Data Extraction

    // Receipt lines carry a gross (VAT-inclusive) price, while the stored
    // product price is net.
    private static decimal GrossToNet(decimal grossPrice, decimal taxRate)
    {
        // taxRate is a fraction such as 0.20, not a percentage.
        return FiscalMath.GrossToNetUnitPrice(grossPrice, taxRate);
    }

    #endregion

    #region Business Logic

    /// <summary>
    /// Collects every failed rule rather than stopping at the first. An exception while validating
    /// becomes one more error instead of propagating.
    /// </summary>
    public async Task<List<string>> ValidateProductDataAsync(JsonReceiptItem receiptItem)
    {
        var errors = new List<string>();

        try
        {
            await LoadSettingsAsync();

            // Required fields validation
            if (string.IsNullOrWhiteSpace(receiptItem.Name))
            {
                errors.Add("Product name is required");
            }

            if (receiptItem.Price < 0)
            {
                errors.Add("Product price cannot be negative");
            }

            if (receiptItem.Quantity <= 0)
            {
                errors.Add("Product quantity must be greater than zero");
            }

            // Length validation
            if (!string.IsNullOrWhiteSpace(receiptItem.Name))
            {
                // The limit is checked on the raw name, before cleaning.
                if (receiptItem.Name.Length > 100)
                {
                    errors.Add("Product name is too long (max 100 characters)");
                }

                // Check excluded words
                var lowerName = receiptItem.Name.ToLower();
                var excludedWord = _settings.ExcludedWords?.FirstOrDefault(w => lowerName.Contains(w.ToLower()));
                if (!string.IsNullOrEmpty(excludedWord))
                {
                    errors.Add($"Product name contains excluded word: '{excludedWord}'");
                }
            }

            // Business rules
            if (receiptItem.Price > 100000)
            {
                errors.Add("Product price is unusually high");
            }

            // Validate total calculation
            if (!TotalMatchesPriceTimesQuantity(receiptItem))
            {
                errors.Add("Total amount doesn't match price × quantity");
            }
        }
        catch (Exception ex)
        {
            errors.Add($"Validation error: {ex.Message}");
        }

        return errors;
    }

    /// <summary>
    /// A failure while reading stats gives an empty stats object instead of an exception.
    /// </summary>
    public async Task<ProductAutoCreateStats> GetAutoCreateStatsAsync()
    {
        try
        {
            return await _databaseService.GetProductAutoCreateStatsAsync();
        }
        catch (Exception)
        {
            return new ProductAutoCreateStats();
        }
    }

    #endregion

    #region Settings Management

    /// <summary>
    /// The cache is replaced before the value is persisted, so if saving throws, the new settings
    /// still apply for this instance. Null is stored as defaults.
    /// </summary>
    public async Task SetAutoCreateSettingsAsync(ProductAutoCreateSettings settings)
    {
        try
        {
            _settings = settings ?? new ProductAutoCreateSettings();
            var settingsJson = System.Text.Json.JsonSerializer.Serialize(_settings);
            await _preferencesService.SetAsync(SettingsKey, settingsJson);
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<ProductAutoCreateSettings> GetAutoCreateSettingsAsync()
    {
        await LoadSettingsAsync();
        return _settings;
    }

    /// <summary>
    /// A missing key, an empty string, JSON that deserializes to null, or any read or parse failure
    /// all fall back to default settings.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        if (_settings != null)
            return;

        try
        {
            var settingsJson = await _preferencesService.GetAsync(SettingsKey, "");

            if (!string.IsNullOrEmpty(settingsJson))
            {
                _settings = System.Text.Json.JsonSerializer.Deserialize<ProductAutoCreateSettings>(settingsJson)
                           ?? new ProductAutoCreateSettings();
            }
            else
            {
                _settings = new ProductAutoCreateSettings();
            }
        }
        catch (Exception)
        {
            _settings = new ProductAutoCreateSettings();
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Fields not listed here are not carried into the merged item. Example: two lines with price
    /// 1.99, quantity 1 and total 1.99 each merge into quantity 2 and total 3.98. If any line's
    /// total is off by more than a cent, the stated totals are summed instead.
    /// </summary>
    private List<JsonReceiptItem> DeduplicateItems(List<JsonReceiptItem> items)
    {
        // A line is identified by its product code when one was printed on the
        // receipt, otherwise by its name; quantities and totals are summed.
        return items
            .GroupBy(i => ProductIdentityPolicy.Key(i.Code, i.Name))
            .Select(g => new JsonReceiptItem
            {
                Code = g.First().Code,
                Name = g.First().Name,
                Price = g.First().Price,
                Unit = g.First().Unit,
                Quantity = g.Sum(i => i.Quantity),
                Total = g.All(TotalMatchesPriceTimesQuantity)
                    ? g.Sum(i => i.Price * i.Quantity)
                    : g.Sum(i => i.Total),
                TaxRate = g.First().TaxRate,
                Type = g.First().Type
            })
            .ToList();
    }

    /// <summary>
    /// Example: "Fresh Milk 1L" loses punctuation, splits into Fresh, Milk and 1L, and takes three
    /// letters of the first two words, giving "FREMIL". "Bread" gives "BREAD". "!!!" leaves no
    /// words and gives "AUTO". A blank name gets a timestamp code.
    /// </summary>
    private string GenerateProductCode(string productName)
    {
        if (string.IsNullOrWhiteSpace(productName))
            return $"AUTO{DateTime.Now:yyyyMMddHHmmss}";

        // Clean product name and create a code
        var cleanName = System.Text.RegularExpressions.Regex.Replace(productName, @"[^\w\s]", "");
        var words = cleanName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        string codeBase;
        if (words.Length >= 2)
        {
            // Use first letters of first two words
            var part1 = words[0].Length >= 3 ? words[0].Substring(0, 3) : words[0];
            var part2 = words[1].Length >= 3 ? words[1].Substring(0, 3) : words[1];
            codeBase = part1 + part2;
        }
        else if (words.Length == 1)
        {
            // Use first 6 characters of single word
            codeBase = words[0].Length >= 6 ? words[0].Substring(0, 6) : words[0];
        }
        else
        {
            codeBase = "AUTO";
        }

        return codeBase.ToUpperInvariant();
    }

    /// <summary>
    /// Tries the base code, then base01 through base98, each against the database. When base98 is
    /// also taken, base99 is set and then replaced by a time-of-day suffix, which is returned
    /// without another lookup.
    /// </summary>
    private async Task<string> EnsureUniqueProductCodeAsync(string baseCode)
    {
        string productCode = baseCode;
        int counter = 1;

        while (await _databaseService.GetProductByCodeAsync(productCode) != null)
        {
            productCode = $"{baseCode}{counter:D2}";
            counter++;

            if (counter > 99)
            {
                productCode = $"{baseCode}{DateTime.Now:HHmmss}";
                break;
            }
        }

        return productCode;
    }

    private static string CleanProductName(string name)
    {
        return ProductIdentityPolicy.NormalizeName(name);
    }

    // Receipt totals are rounded to cents, so they may differ from price × quantity by up to one cent,
    // the same tolerance JsonReceiptParser allows.
    private static bool TotalMatchesPriceTimesQuantity(JsonReceiptItem item)
    {
        // Example: price 0.333, quantity 3 and total 1.00 differ by 0.001 and pass, while a total
        // of 1.02 fails.
        return Math.Abs(item.Total - item.Price * item.Quantity) <= 0.01m;
    }

    /// <summary>
    /// Lookup errors are treated as "not found", so the caller goes on to create a product.
    /// </summary>
    private async Task<Product?> FindProductByNameAsync(string name)
    {
        try
        {
            return await _databaseService.GetProductByNameAsync(name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Takes up to 100 search results and returns the most similar one scoring at least 0.8. Null
    /// means no match or a failed search.
    /// </summary>
    private async Task<Product?> FindProductByFuzzyMatchAsync(string name)
    {
        try
        {
            var searchResults = await _databaseService.SearchProductsDropdownAsync(name, 100);
            var bestMatch = searchResults
                .Select(p => new { Product = p, Similarity = CalculateSimilarity(name, p.Name) })
                .Where(x => x.Similarity >= 0.8) // 80% similarity threshold
                .OrderByDescending(x => x.Similarity)
                .FirstOrDefault();

            return bestMatch?.Product;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Similarity is 1 minus the edit distance divided by the longer length, compared without case.
    /// Example: "bread" and "breads" are one edit apart, giving 1 - 1/6, about 0.83. "milk" and
    /// "mlik" are two edits apart, giving 0.5. An empty or null input scores 0.
    /// </summary>
    private double CalculateSimilarity(string text1, string text2)
    {
        // Simple Levenshtein distance-based similarity
        if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            return 0.0;

        text1 = text1.ToLowerInvariant();
        text2 = text2.ToLowerInvariant();

        if (text1 == text2)
            return 1.0;

        var matrix = new int[text1.Length + 1, text2.Length + 1];

        // Initialize first row and column
        for (int i = 0; i <= text1.Length; i++)
            matrix[i, 0] = i;
        for (int j = 0; j <= text2.Length; j++)
            matrix[0, j] = j;

        // Fill the matrix
        for (int i = 1; i <= text1.Length; i++)
        {
            for (int j = 1; j <= text2.Length; j++)
            {
                int cost = text1[i - 1] == text2[j - 1] ? 0 : 1;
                // Each cell is the cheapest of deleting, inserting, or substituting (free when the
                // characters match).
                matrix[i, j] = Math.Min(Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1), matrix[i - 1, j - 1] + cost);
            }
        }

        int maxLength = Math.Max(text1.Length, text2.Length);
        return maxLength == 0 ? 1.0 : 1.0 - ((double)matrix[text1.Length, text2.Length] / maxLength);
    }

    #endregion

    #region Error Handling

    /// <summary>
    /// Writes one log entry per created product. The metadata date is when logging ran, not the
    /// product's CreatedDate.
    /// </summary>
    private async Task LogAutoCreateActivityAsync(List<Product> createdProducts)
    {
        try
        {
            foreach (var product in createdProducts)
            {
                await _databaseService.LogActionAsync(
                    tableName: "Products",
                    actionType: "AUTO_CREATED",
                    recordId: product.Id.ToString(),
                    details: null,
                    metadata: new
                    {
                        ProductCode = product.ProductCode,
                        ProductName = product.Name,
                        Category = product.Category,
                        Price = product.Price,
                        CreatedDate = DateTime.Now
                    },
                    createdBy: 1
                );
            }
        }
        catch (Exception)
        {
            // Don't fail the whole operation if logging fails
        }
    }

    #endregion
}
