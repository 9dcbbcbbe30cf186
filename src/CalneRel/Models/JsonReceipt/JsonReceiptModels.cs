/*
 * Receipt models read from JSON through System.Text.Json, with each field bound to a camelCase
 * name and each amount held as a decimal. JsonReceiptData holds the totals plus lists of items,
 * payments and tax groups, and its IsValid check compares those totals with the sums of the lists.
 * Properties marked JsonIgnore are worked out when read: the tax split out of an item's gross
 * total, a product code, and display names for payments and tax rates. The two result classes
 * carry the outcome of parsing and of later processing, and join their error and warning lists
 * into single texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CalneRel.Models.JsonReceipt
{
    /// <summary>
    /// Main receipt data structure for JSON input
    /// </summary>
    public class JsonReceiptData
    {
        [JsonPropertyName("total")]
        public decimal Total { get; set; }

        [JsonPropertyName("totalTax")]
        public decimal TotalTax { get; set; }

        [JsonPropertyName("totalNoTax")]
        public decimal TotalNoTax { get; set; }

        [JsonPropertyName("totalDiscount")]
        public decimal TotalDiscount { get; set; }

        [JsonPropertyName("items")]
        public List<JsonReceiptItem> Items { get; set; } = new();

        [JsonPropertyName("payments")]
        public List<JsonReceiptPayment> Payments { get; set; } = new();

        [JsonPropertyName("taxGroups")]
        public List<JsonReceiptTaxGroup> TaxGroups { get; set; } = new();

        // Computed properties for validation
        [JsonIgnore]
        public bool IsValid => ValidateReceipt();

        /// <summary>
        /// Filled by ValidateReceipt, which clears and refills it on every read of IsValid, so it
        /// holds only the messages from the latest check.
        /// </summary>
        [JsonIgnore]
        public List<string> ValidationErrors { get; set; } = new();

        /// <summary>
        /// Runs every check rather than stopping at the first failure, so one call can report
        /// several problems; the receipt is valid only when no message was added.
        /// </summary>
        private bool ValidateReceipt()
        {
            ValidationErrors.Clear();

            // With no items, the later total check also sums to 0, so a receipt with a positive
            // Total gets both this message and a total mismatch.
            if (Items == null || !Items.Any())
                ValidationErrors.Add("No items found in receipt");

            if (Payments == null || !Payments.Any())
                ValidationErrors.Add("No payments found in receipt");

            if (Total <= 0)
                ValidationErrors.Add("Total amount must be greater than zero");

            // Validate totals match
            var calculatedTotal = Items?.Sum(i => i.Total) ?? 0;
            // Sums may differ by at most 0.01: items summing to 10.005 against a Total of 10.00
            // pass, while 10.02 fails.
            if (Math.Abs(calculatedTotal - Total) > 0.01m)
                ValidationErrors.Add($"Total mismatch: calculated {calculatedTotal:F2}, specified {Total:F2}");

            var calculatedPayments = Payments?.Sum(p => p.Amount) ?? 0;
            // Payments must match Total within the same tolerance, so paying 20.00 toward a 15.50
            // total is reported as a mismatch.
            if (Math.Abs(calculatedPayments - Total) > 0.01m)
                ValidationErrors.Add($"Payment total mismatch: payments {calculatedPayments:F2}, total {Total:F2}");

            // Only the tax groups are compared with TotalTax; TotalNoTax and TotalDiscount take
            // part in no check.
            var calculatedTax = TaxGroups?.Sum(t => t.TotalTax) ?? 0;
            if (Math.Abs(calculatedTax - TotalTax) > 0.01m)
                ValidationErrors.Add($"Tax total mismatch: calculated {calculatedTax:F2}, specified {TotalTax:F2}");

            return !ValidationErrors.Any();
        }
    }

    /// <summary>
    /// Individual item in the receipt
    /// </summary>
    public class JsonReceiptItem
    {
        [JsonPropertyName("code")]
        public string Code { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("price")]
        public decimal Price { get; set; }

        [JsonPropertyName("quantity")]
        public decimal Quantity { get; set; }

        [JsonPropertyName("unit")]
        public string Unit { get; set; } = "cope";

        [JsonPropertyName("total")]
        public decimal Total { get; set; }

        [JsonPropertyName("taxRate")]
        public string TaxRate { get; set; } = "E"; // A, C, D, or E

        [JsonPropertyName("type")]
        public string Type { get; set; } = "TT";

        // Computed properties for tax calculations
        [JsonIgnore]
        public decimal TaxRatePercentage => GetTaxRatePercentage();

        [JsonIgnore]
        public decimal TaxAmount => CalculateTaxAmount();

        /// <summary>
        /// The net part of the gross line total: for example, 118.00 at rate E gives 118.00 - 18.00
        /// = 100.00.
        /// </summary>
        [JsonIgnore]
        public decimal PriceWithoutTax => Total - TaxAmount;

        [JsonIgnore]
        public bool HasCode => !string.IsNullOrWhiteSpace(Code);

        [JsonIgnore]
        public string CodeNormalized => (Code ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// Trims and uppercases the rate; A, C and D are kept, and any other value, null included,
        /// becomes E.
        /// </summary>
        [JsonIgnore]
        public string TaxRateLetter => (TaxRate?.Trim().ToUpperInvariant()) switch
        {
            "A" => "A",
            "C" => "C",
            "D" => "D",
            _ => "E",
        };

        /// <summary>
        /// A supplied code is trimmed and uppercased; only a missing or blank code falls back to
        /// one built from the name.
        /// </summary>
        [JsonIgnore]
        public string ProductCode => HasCode ? CodeNormalized : GenerateProductCode();

        /// <summary>
        /// Unknown or null letters get 18, the same rate as E, which agrees with TaxRateLetter
        /// mapping them to E.
        /// </summary>
        private decimal GetTaxRatePercentage()
        {
            return TaxRate?.Trim().ToUpperInvariant() switch
            {
                "A" => 0.0m,
                "C" => 0.0m,  // Tax exemption
                "D" => 8.0m,
                "E" => 18.0m,
                _ => 18.0m
            };
        }

        private decimal CalculateTaxAmount()
        {
            var rate = GetTaxRatePercentage();
            // Zero-rated letters (A and C) return here, before the division.
            if (rate == 0) return 0;
            // Total already includes tax, so the tax is taken out of it: 118.00 at 18% gives 118 ×
            // 18 / 118 = 18.00, and 108.00 at 8% gives 8.00.
            return Total * (rate / (100 + rate));
        }

        private string GenerateProductCode()
        {
            // Generate code from product name if not provided
            var cleanName = new string(Name.Where(c => char.IsLetterOrDigit(c)).ToArray());
            // Keeps only letters and digits, cuts the result to 10 characters and uppercases it;
            // for example, 'Milk 1.5L' becomes 'MILK15L'.
            return cleanName.Length > 10 ? cleanName.Substring(0, 10).ToUpperInvariant() : cleanName.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Payment information for the receipt
    /// </summary>
    public class JsonReceiptPayment
    {
        [JsonPropertyName("type")]
        public int Type { get; set; }

        [JsonPropertyName("typeName")]
        public string TypeName { get; set; } = "";

        [JsonPropertyName("amount")]
        public decimal Amount { get; set; }

        [JsonIgnore]
        public string PaymentMethodName => GetPaymentMethodName();

        private string GetPaymentMethodName()
        {
            // Matches TypeName, lowercased but not trimmed, against five known names; any other
            // text is returned unchanged and null becomes 'Unknown'. The numeric Type is not
            // consulted.
            return TypeName?.ToLower() switch
            {
                "cash"         => "Cash",
                "creditcard"   => "Credit Card",
                "voucher"      => "Voucher",
                "cheque"       => "Cheque",
                "banktransfer" => "Bank Transfer",
                _              => TypeName ?? "Unknown"
            };
        }
    }

    /// <summary>
    /// Tax group information
    /// </summary>
    public class JsonReceiptTaxGroup
    {
        [JsonPropertyName("taxRate")]
        public string TaxRate { get; set; } = "";

        [JsonPropertyName("totalForTax")]
        public decimal TotalForTax { get; set; }

        [JsonPropertyName("totalTax")]
        public decimal TotalTax { get; set; }

        [JsonPropertyName("taxRateNumber")]
        public decimal TaxRateNumber { get; set; }

        [JsonIgnore]
        public string TaxRateDescription => GetTaxRateDescription();

        private string GetTaxRateDescription()
        {
            // Any letter other than C, D or E is shown as unknown, with TaxRateNumber supplying
            // the percentage in the text.
            return TaxRate?.ToUpper() switch
            {
                "C" => "Tax Exempt (0%)",
                "D" => "Reduced Rate (8%)",
                "E" => "Standard Rate (18%)",
                _ => $"Unknown Rate ({TaxRateNumber}%)"
            };
        }
    }

    /// <summary>
    /// Result of JSON receipt parsing operation
    /// </summary>
    public class JsonReceiptParseResult
    {
        public bool IsSuccess { get; set; }
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public JsonReceiptData? ReceiptData { get; set; }
        public string FileName { get; set; } = "";
        /// <summary>
        /// Local time taken when the object is created, not when parsing ends.
        /// </summary>
        public DateTime ParsedAt { get; set; } = DateTime.Now;

        // Computed properties
        public bool HasErrors => Errors?.Any() == true;
        public bool HasWarnings => Warnings?.Any() == true;
        /// <summary>
        /// Messages are joined with '; ', and a null list gives an empty text.
        /// </summary>
        public string ErrorSummary => string.Join("; ", Errors ?? new List<string>());
        public string WarningSummary => string.Join("; ", Warnings ?? new List<string>());
    }

    /// <summary>
    /// Result of JSON receipt processing operation (parsing + database creation)
    /// </summary>
    public class JsonReceiptProcessingResult
    {
        public bool IsSuccess { get; set; }
        public List<string> ProcessingErrors { get; set; } = new();
        public List<string> ProcessingWarnings { get; set; } = new();
        public JsonReceiptParseResult? ParseResult { get; set; }
        public int? TransactionId { get; set; }
        public string TransactionNumber { get; set; } = "";
        public bool ReceiptPrinted { get; set; }
        public List<int> CreatedProductIds { get; set; } = new();
        public List<string> CreatedProductCodes { get; set; } = new();
        public TimeSpan ProcessingDuration { get; set; }
        public string FileName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public DateTime ProcessedAt { get; set; } = DateTime.Now;

        // Computed properties
        public bool HasProcessingErrors => ProcessingErrors?.Any() == true;
        public bool HasProcessingWarnings => ProcessingWarnings?.Any() == true;
        /// <summary>
        /// Parse errors come first, then processing errors; either list may be null without failing
        /// the join.
        /// </summary>
        public string AllErrors => string.Join("; ", (ParseResult?.Errors ?? new List<string>()).Concat(ProcessingErrors ?? new List<string>()));
        /// <summary>
        /// The text depends on IsSuccess alone; on failure it lists AllErrors.
        /// </summary>
        public string Summary => IsSuccess 
            ? $"Success: Transaction {TransactionNumber} created and printed" 
            : $"Failed: {AllErrors}";
    }
}
