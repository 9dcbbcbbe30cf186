using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CalneRel.Core.Catalog;

/// <summary>
/// Which file column feeds each product field, as 0-based column indices.
/// -1 = not mapped. A pure value — no Maui types.
///
/// <see cref="Category"/> is the free-text category name;
/// <see cref="GoodsCategory"/> is the category code. Duplicate columns are
/// permitted.
/// </summary>
public sealed record ProductImportMapping(
    int Code, int Name, int Price, int Unit, int TaxCode, int TaxRate, int Category, int GoodsCategory)
{
    /// <summary>Nothing mapped yet (every field = -1).</summary>
    public static ProductImportMapping Unmapped { get; } = new(-1, -1, -1, -1, -1, -1, -1, -1);

    /// <summary>The column index mapped to a field, -1 if unmapped.</summary>
    public int ColumnOf(ProductImportField field) => field switch
    {
        ProductImportField.Code => Code,
        ProductImportField.Name => Name,
        ProductImportField.Price => Price,
        ProductImportField.Unit => Unit,
        ProductImportField.TaxCode => TaxCode,
        ProductImportField.TaxRate => TaxRate,
        ProductImportField.Category => Category,
        ProductImportField.GoodsCategory => GoodsCategory,
        _ => -1,
    };

    /// <summary>This mapping with one field set to a column (-1 to unmap).</summary>
    public ProductImportMapping With(ProductImportField field, int column) => field switch
    {
        ProductImportField.Code => this with { Code = column },
        ProductImportField.Name => this with { Name = column },
        ProductImportField.Price => this with { Price = column },
        ProductImportField.Unit => this with { Unit = column },
        ProductImportField.TaxCode => this with { TaxCode = column },
        ProductImportField.TaxRate => this with { TaxRate = column },
        ProductImportField.Category => this with { Category = column },
        ProductImportField.GoodsCategory => this with { GoodsCategory = column },
        _ => this,
    };
}

/// <summary>
/// Header auto-match: guess which field a column header means, from Albanian/English
/// header words, case/diacritic/space-insensitively. Conservative — an unrecognized
/// header maps nothing; the user corrects the guess in the column-mapping screen.
/// </summary>
public static class ProductImportMap
{
    /// <summary>Build an auto-guessed mapping from a header row (column order kept).</summary>
    public static ProductImportMapping AutoMap(IReadOnlyList<string> header)
    {
        // Starts from all -1 so every field's first matching column can claim its slot; a header
        // with no recognized words yields Unmapped.
        var map = ProductImportMapping.Unmapped;
        for (int c = 0; c < header.Count; c++)
        {
            // Empty, null or whitespace headers fold to "" and come back as None, so blank columns
            // are skipped.
            var field = GuessField(header[c]);
            if (field == ProductImportField.None) continue;
            // First column wins a field slot (don't silently overwrite an earlier guess);
            // a second column with the same meaning stays unmapped.
            if (map.ColumnOf(field) < 0) map = map.With(field, c);
        }
        return map;
    }

    /// <summary>
    /// The field one header means, or <see cref="ProductImportField.None"/>;
    /// <see cref="ProductImportField.GoodsCategory"/> is matched before the
    /// generic Category words so a category-code header never lands on the
    /// free-text category column.
    /// </summary>
    public static ProductImportField GuessField(string? header)
    {
        // Matching is on the folded key, so "Çmimi Neto" and "cmimineto" compare equal; aliases
        // must be written already folded (lower-case, no diacritics, no spaces or punctuation).
        var key = Fold(header);
        if (key.Length == 0) return ProductImportField.None;

        // Exact alias match only: "kodi" hits Code here, so the later "kodi"+"kategori" substring
        // test sees only keys that are not an exact alias above.
        if (IsAny(key, "kod", "kodi", "sku", "code", "productcode", "barkodi", "barcode"))
            return ProductImportField.Code;
        if (IsAny(key, "emri", "emer", "artikulli", "artikull", "name", "product", "productname", "pershkrimi"))
            return ProductImportField.Name;
        // "netto", "bruto", "gross" and "net" all map to Price; whether the column is net or gross
        // is decided separately by HeaderIndicatesNet/HeaderIndicatesGross.
        if (IsAny(key, "cmimi", "cmim", "cmimineto", "cmimibruto", "price", "netto", "bruto", "gross", "net",
            "unitprice"))
            return ProductImportField.Price;
        if (IsAny(key, "njesia", "njesi", "njesiaematjes", "unit", "uom", "matesi"))
            return ProductImportField.Unit;
        // Tax-code aliases are tested before tax-rate ones; each list is exact-match, so
        // "koditvsh" never reaches the bare "tvsh" rate alias.
        if (IsAny(key, "koditvsh", "tvshkodi", "taxcode", "vatcode", "taxletter", "kodiitvsh", "letra", "letter"))
            return ProductImportField.TaxCode;
        if (IsAny(key, "tvsh", "taksa", "vat", "tax", "taxrate", "vatrate", "norma", "normatvsh"))
            return ProductImportField.TaxRate;
        // Category-code headers are matched BEFORE the generic kategori words below
        // so they never land on the free-text category column.
        if (IsAny(key, "kodikategorise", "kodiikategorise", "kodmallit", "kodsherbimit", "categorycode",
            "goodscategory", "tipi", "type", "kategoriamallit", "kategoriasherbimit", "kategoriamall", "kategoriasherbim")
            || key.Contains("kodi", StringComparison.Ordinal) && key.Contains("kategori", StringComparison.Ordinal))
            return ProductImportField.GoodsCategory;
        // Reached only when no category-code test matched, e.g. "Kategoria" lands here but "Kodi i
        // kategorisë" went to GoodsCategory.
        if (IsAny(key, "kategoria", "kategori", "category", "cat"))
            return ProductImportField.Category;
        return ProductImportField.None;
    }

    /// <summary>The cell at a column, or "" when the column is out of range or the cell is null.</summary>
    public static string Cell(IReadOnlyList<string> row, int column)
    {
        // A -1 (unmapped) column and a short row both read as "", so callers need no separate
        // bounds check.
        if (column < 0 || column >= row.Count) return "";
        return row[column] ?? "";
    }

    /// <summary>Whether the price column's header names a net price (and not a gross one).</summary>
    public static bool HeaderIndicatesNet(IReadOnlyList<string> header, int priceColumn)
    {
        var key = Fold(Cell(header, priceColumn));
        if (key.Length == 0) return false;
        // Gross words win over net ones: "cmiminetobruto" contains both and returns false here.
        if (key.Contains("bruto", StringComparison.Ordinal) || key.Contains("gross", StringComparison.Ordinal))
            return false;
        // Bare "net" must match exactly because as a substring it would also hit unrelated words;
        // "neto"/"netto" match anywhere, e.g. "cmimineto".
        return key.Contains("neto", StringComparison.Ordinal) || key.Contains("netto", StringComparison.Ordinal)
            || key == "net";
    }

    /// <summary>Whether the price column's header names a gross price.</summary>
    public static bool HeaderIndicatesGross(IReadOnlyList<string> header, int priceColumn)
    {
        var key = Fold(Cell(header, priceColumn));
        return key.Contains("bruto", StringComparison.Ordinal) || key.Contains("gross", StringComparison.Ordinal);
    }

    private static string Fold(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return "";
        // FormD splits "ë" into "e" plus a combining mark, which the loop then drops; punctuation
        // and spaces go too, so "Çmimi (Neto)" becomes "cmimineto".
        var d = header.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        // The output can only shrink, so an array of the decomposed length always fits.
        var chars = new char[d.Length];
        int n = 0;
        foreach (var ch in d)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                chars[n++] = ch;
        return new string(chars, 0, n);
    }

    private static bool IsAny(string key, params string[] aliases)
    {
        foreach (var alias in aliases)
            if (key == alias) return true;
        return false;
    }
}
