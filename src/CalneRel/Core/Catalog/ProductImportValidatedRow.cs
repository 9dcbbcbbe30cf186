using System;

namespace CalneRel.Core.Catalog;

/// <summary>
/// One preview row after column mapping + validation — the preview's read
/// model and the commit payload's source. Holds the stored strings and values
/// the DB writes use, plus the matched existing product's previous values and
/// its <see cref="ExistingModifiedDate"/>.
/// </summary>
public sealed class ProductImportValidatedRow
{
    public required int SourceRow { get; init; }
    public required ProductImportRowStatus Status { get; init; }
    /// <summary>
    /// Re-validating keeps the user's chosen Action through IdentityKey, not SourceRow.
    /// </summary>
    public required ProductImportAction Action { get; init; }
    /// <summary>The key the Action maps to across a re-validate.</summary>
    public required string IdentityKey { get; init; }
    public required string Code { get; init; }
    public required string Name { get; init; }
    /// <summary>What the table displays.</summary>
    public required string DisplayName { get; init; }
    /// <summary>Stored net price.</summary>
    public required decimal NetPrice { get; init; }
    /// <summary>Display-only gross.</summary>
    public required decimal GrossPrice { get; init; }
    public required string TaxCode { get; init; }
    public required decimal TaxRate { get; init; }
    public required string Unit { get; init; }
    public required string Category { get; init; }
    public required string CategoryCode { get; init; }
    /// <summary>Meaningful only when <see cref="Status"/> is Invalid.</summary>
    public required string ErrorKey { get; init; }
    public required bool NameSanitized { get; init; }
    /// <summary>
    /// Null means no existing product matched; the Previous* values and ExistingModifiedDate belong
    /// to that match.
    /// </summary>
    public int? ExistingProductId { get; init; }
    public string? PreviousName { get; init; }
    public decimal? PreviousPrice { get; init; }
    /// <summary>Previous tax code (letter).</summary>
    public string? PreviousTaxRateCode { get; init; }
    public decimal? PreviousTaxRate { get; init; }
    public string? PreviousUnit { get; init; }
    /// <summary>
    /// The matched product's modification time as seen at preview, kept for comparison at commit.
    /// </summary>
    public DateTime? ExistingModifiedDate { get; init; }
}
