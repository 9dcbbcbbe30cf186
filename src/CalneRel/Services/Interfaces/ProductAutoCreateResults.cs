using System;
using System.Collections.Generic;
using System.Linq;
using CalneRel.Models;

namespace CalneRel.Services.Interfaces
{
    #region Auto-Creation Result Models

    /// <summary>
    /// Result of processing ContinueFlow JSON with auto-created products
    /// Auto-creates missing products WITHOUT effecting fiscal process
    /// </summary>
    public class ProductAutoCreateResult
    {
        /// <summary>
        /// Whether the operation was successful
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// All products processed from JSON
        /// </summary>
        public List<Models.Database.Product> AllProducts { get; set; } = new();

        /// <summary>
        /// Products that already existed in database
        /// </summary>
        public List<Models.Database.Product> ExistingProducts { get; set; } = new();

        /// <summary>
        /// Products that were auto-created (not found in database)
        /// </summary>
        public List<Models.Database.Product> CreatedProducts { get; set; } = new();

        /// <summary>
        /// Error messages during processing
        /// </summary>
        public List<string> Errors { get; set; } = new();

        /// <summary>
        /// Warning messages during processing
        /// </summary>
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// Processing timestamp
        /// </summary>
        public System.DateTime ProcessedAt { get; set; } = System.DateTime.Now;

        /// <summary>
        /// Total products count from JSON
        /// </summary>
        public int TotalProductCount => AllProducts?.Count ?? 0;

        /// <summary>
        /// Existing products count
        /// </summary>
        public int ExistingProductCount => ExistingProducts?.Count ?? 0;

        /// <summary>
        /// Created products count
        /// </summary>
        public int CreatedProductCount => CreatedProducts?.Count ?? 0;

        /// <summary>
        /// Whether operation has errors
        /// </summary>
        public bool HasErrors => Errors?.Any() == true;

        /// <summary>
        /// Whether operation has warnings
        /// </summary>
        public bool HasWarnings => Warnings?.Any() == true;

        /// <summary>
        /// Summary of operation results
        /// </summary>
        public string Summary => IsSuccess
            ? $"Processed {TotalProductCount} products: {ExistingProductCount} existing, {CreatedProductCount} created"
            : $"Failed: {string.Join("; ", Errors ?? new List<string>())}";
    }

    /// <summary>
    /// Statistics about auto-created products for monitoring
    /// </summary>
    public class ProductAutoCreateStats
    {
        /// <summary>
        /// Counters for monitoring, filled by whoever builds this object. Nothing here ties the
        /// period counts to the total or to each other, so a relation such as today ≤ this week ≤
        /// this month holds only if the producer computes them from overlapping windows.
        /// </summary>
        public int TotalAutoCreatedProducts { get; set; }
        public int AutoCreatedToday { get; set; }
        public int AutoCreatedThisWeek { get; set; }
        public int AutoCreatedThisMonth { get; set; }
        /// <summary>
        /// Nullable so "nothing auto-created yet" stays distinct from a real timestamp.
        /// </summary>
        public DateTime? LastAutoCreated { get; set; }
        /// <summary>
        /// Both lists start empty; their order and length are decided by the producer.
        /// </summary>
        public List<string> MostCreatedCategories { get; set; } = new();
        public List<string> RecentlyCreatedProducts { get; set; } = new();
    }

    #endregion
}
