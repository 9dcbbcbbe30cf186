/*
 * Holds the defaults for creating products automatically. Out of the box the feature is enabled,
 * and new products go to the Auto-Created category with the pcs unit and zero minimum stock. They
 * are matched by code, then by name.
 */
using System.Collections.Generic;

namespace CalneRel.Services.Interfaces
{
    public class ProductAutoCreateSettings
    {
        public bool IsEnabled { get; set; } = true;
        public string DefaultCategory { get; set; } = "Auto-Created";
        public string DefaultUnit { get; set; } = "pcs";
        public decimal DefaultMinStock { get; set; } = 0;
        public bool GenerateProductCodes { get; set; } = true;
        public bool UseReceiptPriceAsDefault { get; set; } = true;
        public bool AllowDuplicateNames { get; set; } = false;
        public bool CreateInactiveProducts { get; set; } = false;
        /// <summary>
        /// The list starts with two entries; assigning a new list replaces them.
        /// </summary>
        public List<string> ExcludedWords { get; set; } = new List<string> { "demo", "sample" };
        public ProductMatchingStrategy MatchingStrategy { get; set; } = ProductMatchingStrategy.ByCodeThenName;
    }
}
