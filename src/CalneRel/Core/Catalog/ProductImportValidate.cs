using System;
using System.Collections.Generic;
using System.Globalization;
using CalneRel.Core.Connector;

namespace CalneRel.Core.Catalog
{
    /// <summary>
    /// Row-level validation + conflict classification for the product workbook. Pure, no
    /// I/O. A per-row fault never aborts the whole file — every acceptable row becomes a
    /// <see cref="ProductImportValidatedRow"/> and the rejects carry a localization key.
    ///
    /// Unit / goods-category are additionally gated against the readable references: an unknown
    /// unit is a reject; an EMPTY cell falls back to the internal default
    /// (<see cref="DefaultUnit"/> / <see cref="DefaultGoodsCategory"/>) and is
    /// SURFACED as a warning, never a silent default.
    ///
    /// <c>references</c> may be <c>null</c> (unknown / no connection), which skips the reference
    /// check; a cache that is non-null but not usable is treated the same.
    /// </summary>
    public static class ProductImportValidate
    {
        public const string ErrorBlankName = "ImpBlankName";
        public const string ErrorPrice = "ImpPriceInvalid";
        public const string ErrorDuplicateFile = "ImpDuplicateInFile";
        public const string ErrorFormula = "ImpFormulaUncached";
        public const string ErrorNameRequired = "ImpNameRequired";
        public const string ErrorCodeRequired = "ImpCodeRequired";

        /// <summary>
        /// Code does not look like a usable product code. Only the obviously wrong shapes are
        /// refused (a single character, or a value carrying a space / a comma / a semicolon).
        /// </summary>
        public const string ErrorCodeInvalid = "ImpCodeInvalid";
        public const string ErrorUnitRequired = "ImpUnitRequired";
        public const string ErrorUnitUnknown = "ImpUnitUnknown";
        public const string ErrorCategoryRequired = "ImpCategoryRequired";
        public const string ErrorGoodsCategoryUnknown = "ImpGoodsCategoryUnknown";

        /// <summary>Surfaced when an empty unit cell fell back to <see cref="DefaultUnit"/>.</summary>
        public const string WarnUnitDefaulted = "ImpUnitDefaulted";

        /// <summary>Surfaced when an empty goods-category cell fell back to <see cref="DefaultGoodsCategory"/>.</summary>
        public const string WarnGoodsDefaulted = "ImpGoodsDefaulted";

        /// <summary>Both empty-cell defaults applied on one row.</summary>
        public const string WarnUnitAndGoodsDefaulted = "ImpUnitAndGoodsDefaulted";

        /// <summary>Internal default when the unit cell is empty.</summary>
        public const string DefaultUnit = "EA";

        /// <summary>Internal default when the goods-category cell is empty.</summary>
        public const string DefaultGoodsCategory = "TT";

        /// <param name="catalogByIdentity">existing products — join key = packed code+name.
        /// Case-SENSITIVE ordinal.</param>
        public static IReadOnlyList<ProductImportValidatedRow> Run(
            IReadOnlyList<SpreadsheetRow> rows,
            ProductImportMapping map,
            IReadOnlyDictionary<string, ProductImportCatalogItem> catalogByIdentity,
            bool pricesAreGross,
            char decimalSeparator,
            bool hasHeader,
            ReferenceDataSnapshot? references = null)
            => Run(rows, map, catalogByIdentity, pricesAreGross, decimalSeparator, hasHeader, references,
                out _);

        /// <summary>As the overload without <paramref name="unchanged"/>, but also reports how many
        /// acceptable rows are <b>unchanged</b> — identical to the existing catalog row, so no apply
        /// is issued for them and they are not returned.</summary>
        /// <param name="unchanged">Number of rows identical to the existing catalog row.</param>
        public static IReadOnlyList<ProductImportValidatedRow> Run(
            IReadOnlyList<SpreadsheetRow> rows,
            ProductImportMapping map,
            IReadOnlyDictionary<string, ProductImportCatalogItem> catalogByIdentity,
            bool pricesAreGross,
            char decimalSeparator,
            bool hasHeader,
            ReferenceDataSnapshot? references,
            out int unchanged)
        {
            // Each row is judged independently; only the seen map carries state between rows, so a
            // rejected row never stops the rest of the file.
            unchanged = 0;
            var accepted = new List<ProductImportValidatedRow>();
            // Maps identity key to the first source row that claimed it; ordinal, so keys
            // differing only in case are distinct products.
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);

            // With a header the first row is skipped.
            for (int rowIndex = hasHeader ? 1 : 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                // A row counts as blank only when code, name and price are all whitespace; other
                // filled columns do not keep it alive, and blank rows are neither returned nor
                // counted as unchanged.
                if (IsBlank(row, map))
                {
                    continue;
                }

                // A row without a RowNumber falls back to its position in the list.
                int sourceRow = row.RowNumber > 0 ? row.RowNumber : rowIndex + 1;

                var validated = ValidateOne(
                    row,
                    sourceRow,
                    map,
                    catalogByIdentity,
                    pricesAreGross,
                    decimalSeparator,
                    seen,
                    references);
                // ValidateOne returns null only for a row identical to the catalog; every reject
                // is returned as a row, so this count never includes rejects.
                if (validated != null)
                {
                    accepted.Add(validated);
                }
                else
                {
                    // Identical to the existing catalog row.
                    unchanged++;
                }
            }

            return accepted;
        }

        /// <summary>Packed join key of code and name. Case-sensitive — an ordinal
        /// <see cref="StringComparer.Ordinal"/> dictionary.</summary>
        public static Dictionary<string, ProductImportCatalogItem> Index(
            IEnumerable<ProductImportCatalogItem> items)
        {
            var map = new Dictionary<string, ProductImportCatalogItem>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                // A later item with the same packed key overwrites an earlier one, so the last
                // duplicate in the catalog wins.
                map[ProductIdentityPolicy.Key(item.Code, item.Name)] = item;
            }

            return map;
        }

        private static bool IsBlank(SpreadsheetRow row, ProductImportMapping map)
        {
            var code = ProductImportMap.Cell(row.Cells, map.Code);
            var name = ProductImportMap.Cell(row.Cells, map.Name);
            var price = ProductImportMap.Cell(row.Cells, map.Price);
            // Uses IsNullOrWhiteSpace, so a cell of spaces counts as empty here.
            return string.IsNullOrWhiteSpace(code)
                && string.IsNullOrWhiteSpace(name)
                && string.IsNullOrWhiteSpace(price);
        }

        private static ProductImportValidatedRow? ValidateOne(
            SpreadsheetRow row,
            int sourceRow,
            ProductImportMapping map,
            IReadOnlyDictionary<string, ProductImportCatalogItem> catalogByIdentity,
            bool pricesAreGross,
            char decimalSeparator,
            Dictionary<string, int> seen,
            ReferenceDataSnapshot? references)
        {
            // Only code and category are trimmed here; the name is trimmed through sanitizing, and
            // price, tax and unit are trimmed by their own parsers.
            var code = ProductImportMap.Cell(row.Cells, map.Code).Trim();
            var displayName = ProductImportMap.Cell(row.Cells, map.Name);
            var priceText = ProductImportMap.Cell(row.Cells, map.Price);
            var unitResolved = ProductImportUnit.Resolve(ProductImportMap.Cell(row.Cells, map.Unit)) ?? "";
            var taxCodeText = ProductImportMap.Cell(row.Cells, map.TaxCode);
            var taxRateText = ProductImportMap.Cell(row.Cells, map.TaxRate);
            var category = ProductImportMap.Cell(row.Cells, map.Category).Trim();
            var categoryCode = NormalizeCategoryCode(ProductImportMap.Cell(row.Cells, map.GoodsCategory));

            // What a reject row shows, and what an apply row would carry: the value the device actually
            // takes, not the raw text from the file.
            var displayed = FiscalText.SanitizeItemName(displayName);
            // Set when sanitizing changed more than surrounding whitespace; it turns an otherwise
            // clean row into a warning.
            var nameSanitized = !string.Equals(displayed, (displayName ?? "").Trim(), StringComparison.Ordinal);

            var normalizedName = ProductIdentityPolicy.NormalizeName(displayed);
            // The key is built from the raw trimmed code but the normalized name, so two rows
            // differing only in how their names normalize collide as duplicates.
            var identityKey = ProductIdentityPolicy.Key(code, normalizedName);
            var normalizedCode = ProductIdentityPolicy.HasCode(code)
                ? ProductIdentityPolicy.NormalizeCode(code)
                : code;

            // Zero and negative prices fail here together with unparsable text, and all are
            // reported as ErrorPrice.
            var priceParsed = TryParsePrice(priceText, decimalSeparator, out var filePrice) && filePrice > 0m;
            var tax = ProductTaxAgreement.Parse(taxCodeText, taxRateText);

            // Prices are computed before any reject check so that reject rows can still show what
            // was read; when the tax is unusable only the side the file supplied is filled and the
            // other stays 0.
            var net = 0m;
            var gross = 0m;
            if (priceParsed && tax.Ok)
            {
                var split = SplitPrice(filePrice, tax.RateFraction, pricesAreGross);
                net = split.net;
                gross = split.gross;
            }
            else if (priceParsed)
            {
                if (pricesAreGross)
                {
                    gross = filePrice;
                }
                else
                {
                    net = filePrice;
                }
            }

            // An uncached formula rejects the row before anything else, because its cells cannot
            // be trusted for code, name or price.
            if (row.HasUncachedFormula)
            {
                return RejectRow(ErrorFormula);
            }

            // A row without a usable code must not be written. Code is checked first so a missing code
            // is reported as one — not masked as a bad name or an invalid price.
            if (!ProductIdentityPolicy.HasCode(code))
            {
                return RejectRow(ErrorCodeRequired);
            }

            if (!IsValidProductCode(code))
            {
                return RejectRow(ErrorCodeInvalid);
            }

            // Test for an EMPTY **source** value, not only a "" result: a name that sanitizes to "" but
            // was not empty in the file is not refused here.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return RejectRow(ErrorBlankName);
            }

            // The duplicate check runs before price and tax, and the key is recorded only after
            // it, so the first occurrence claims the key even if it is rejected later for price or
            // tax; a later copy is then reported as a duplicate.
            if (seen.ContainsKey(identityKey))
            {
                return RejectRow(ErrorDuplicateFile);
            }

            seen[identityKey] = sourceRow;

            if (!priceParsed)
            {
                return RejectRow(ErrorPrice);
            }

            if (!tax.Ok)
            {
                return RejectRow(tax.ErrorKey ?? ProductTaxAgreement.ErrorMissing);
            }

            // Empty unit cell → INTERNAL default, surfaced as a warning below. A present cell must be
            // a known reference unit; when the cache is unknown / unusable that check is skipped.
            bool unitDefaulted = false;
            string unitForStorage = unitResolved;
            // ProductImportUnit.Resolve returning null also lands here through the ?? "", so an
            // unresolvable unit text is defaulted the same way as an empty cell.
            if (unitForStorage.Length == 0)
            {
                unitForStorage = DefaultUnit;
                unitDefaulted = true;
            }
            else if (references != null && references.IsUsable && !references.HasUnit(unitForStorage))
            {
                // Passing the resolved unit makes the reject row show the normalized unit rather
                // than the raw cell.
                return RejectRow(ErrorUnitUnknown, unitForStorage);
            }

            // Category is mandatory.
            if (category.Length == 0)
            {
                return RejectRow(ErrorCategoryRequired, unitForStorage);
            }

            // Goods category: reference code, default TT, not mandatory.
            bool goodsDefaulted = false;
            if (categoryCode.Length == 0)
            {
                categoryCode = DefaultGoodsCategory;
                goodsDefaulted = true;
            }
            else if (references != null && references.IsUsable && !references.HasCategory(categoryCode))
            {
                return RejectRow(ErrorGoodsCategoryUnknown, unitForStorage);
            }

            // The lookup uses the same key as the seen map; when nothing is found the row becomes
            // an Add.
            catalogByIdentity.TryGetValue(identityKey, out var existing);
            if (existing != null && SameAsCatalog(
                    existing, displayed, net, tax, unitForStorage, category, categoryCode))
            {
                // Only reached after every check passed, so a row that matches the catalog but
                // would fail validation is still reported as a reject, not as unchanged.
                return null; // identical row, no apply (unchanged)
            }

            // Warnings reuse ErrorKey; an empty string means no default was applied, while a
            // sanitized name alone gives Warn status with an empty key.
            var defaultWarning = unitDefaulted && goodsDefaulted
                ? WarnUnitAndGoodsDefaulted
                : unitDefaulted
                    ? WarnUnitDefaulted
                    : goodsDefaulted
                        ? WarnGoodsDefaulted
                        : "";
            return new ProductImportValidatedRow
            {
                SourceRow = sourceRow,
                Status = (nameSanitized || defaultWarning.Length > 0) ? ProductImportRowStatus.Warning : ProductImportRowStatus.Ok,
                Action = existing == null ? ProductImportAction.Insert : ProductImportAction.Update,
                IdentityKey = identityKey,
                Code = normalizedCode,
                Name = normalizedName,
                DisplayName = displayed,
                NetPrice = net,
                GrossPrice = gross,
                TaxCode = tax.Code ?? "",
                TaxRate = tax.RateFraction,
                Unit = unitForStorage,
                Category = category,
                CategoryCode = categoryCode,
                ErrorKey = defaultWarning,
                NameSanitized = nameSanitized,
                ExistingProductId = existing?.Id,
                PreviousName = existing?.Name,
                PreviousPrice = existing?.Price,
                PreviousTaxRateCode = existing?.TaxRateCode,
                PreviousTaxRate = existing?.TaxRate,
                PreviousUnit = existing?.Unit,
                ExistingModifiedDate = existing?.ModifiedDate,
            };

            ProductImportValidatedRow RejectRow(string errorKey, string unitForRow = "")
                => Reject(
                    sourceRow,
                    errorKey,
                    identityKey,
                    normalizedCode,
                    displayed,
                    nameSanitized,
                    net,
                    gross,
                    taxCode: tax.Ok ? tax.Code ?? "" : (taxCodeText ?? "").Trim().ToUpperInvariant(),
                    taxRate: tax.Ok ? tax.RateFraction : 0m,
                    unit: unitForRow.Length > 0 ? unitForRow : unitResolved,
                    category: category,
                    categoryCode: categoryCode);
        }

        /// <summary>net + gross from one file price.</summary>
        private static (decimal net, decimal gross) SplitPrice(
            decimal filePrice, decimal rateFraction, bool pricesAreGross)
        {
            if (pricesAreGross)
            {
                var gross = filePrice;
                // With gross prices the file value is kept exactly and the net is derived; e.g.
                // 118 at E (0.18) keeps gross 118 and takes the net from FiscalMath.
                return (FiscalMath.GrossToNetUnitPrice(gross, rateFraction), gross);
            }

            var net = filePrice;
            return (net, FiscalMath.NetToGrossUnitPrice(net, rateFraction));
        }

        /// <summary>
        /// True when the row already matches the catalog exactly — no add/update to send. Name and
        /// category compare case-sensitively; price compares the net against the stored catalog price;
        /// tax code + rate, unit and goods category join the unchanged test.
        /// </summary>
        private static bool SameAsCatalog(
            ProductImportCatalogItem existing,
            string displayName,
            decimal net,
            ProductTaxParse tax,
            string unit,
            string category,
            string categoryCode)
        {
            // Only the net is compared, so a gross-priced row whose derived net rounds to the
            // stored price counts as unchanged even if its gross differs.
            return string.Equals(existing.Name, displayName, StringComparison.Ordinal)
                && existing.Price == net
                && string.Equals(existing.TaxRateCode ?? "", tax.Code ?? "", StringComparison.OrdinalIgnoreCase)
                && existing.TaxRate == tax.RateFraction
                && string.Equals(existing.Unit ?? "", unit, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.Category ?? "", category, StringComparison.Ordinal)
                && string.Equals(existing.CategoryCode ?? "", categoryCode, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParsePrice(string text, char decimalSeparator, out decimal value)
        {
            value = 0m;
            // Spaces are stripped as thousands separators, so "1 250,50" with a comma separator
            // parses as 1250.50.
            var t = (text ?? "").Trim().Replace(" ", "", StringComparison.Ordinal);
            if (t.Length == 0)
            {
                return false;
            }

            // Normalize to an invariant dot-decimal: with a comma decimal separator, dots are grouping
            // and are stripped before the comma is promoted. Otherwise (dot decimal) any comma is a
            // grouping symbol and is simply removed: "18,000" → 18000, never 18.
            if (decimalSeparator == ',')
            {
                // Example: "1.250,50" becomes "1250.50"; a dot is never taken as a decimal point
                // in this mode.
                t = t.Replace(".", "", StringComparison.Ordinal).Replace(',', '.');
            }
            else
            {
                t = t.Replace(",", "", StringComparison.Ordinal);
            }

            return decimal.TryParse(
                t,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// A shape test for the product code only, so a code that is plainly wrong is reported as
        /// <see cref="ErrorCodeInvalid"/>.
        /// </summary>
        private static bool IsValidProductCode(string code)
        {
            // Rejects single-character codes; the code is already trimmed, so the space test below
            // only catches inner spaces.
            if (code.Length < 2)
            {
                return false;
            }

            foreach (var c in code)
            {
                if (c == ' ' || c == ',' || c == ';')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Goods category code: trim + invariant uppercase, keeping letters and digits only. A value
        /// with none of them is treated as blank (empty-cell default <c>TT</c>).
        /// </summary>
        private static string NormalizeCategoryCode(string raw)
        {
            var t = (raw ?? "").Trim().ToUpperInvariant();
            if (t.Length == 0)
            {
                return "";
            }

            var chars = new char[t.Length];
            int n = 0;
            foreach (var c in t)
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII, so
                // non-Latin letters survive normalization.
                if (char.IsLetterOrDigit(c))
                {
                    chars[n++] = c;
                }
            }

            // Example: " t-t " becomes "TT"; "--" becomes "" and is then defaulted.
            return n == 0 ? "" : new string(chars, 0, n);
        }

        private static ProductImportValidatedRow Reject(
            int sourceRow,
            string errorKey,
            string identityKey = "",
            string code = "",
            string displayName = "",
            bool nameSanitized = false,
            decimal netPrice = 0m,
            decimal grossPrice = 0m,
            string taxCode = "",
            decimal taxRate = 0m,
            string unit = "",
            string category = "",
            string categoryCode = "")
            => new()
            {
                SourceRow = sourceRow,
                Status = ProductImportRowStatus.Error,
                Action = ProductImportAction.Reject,
                IdentityKey = identityKey,
                Code = code,
                Name = displayName,
                DisplayName = displayName,
                NetPrice = netPrice,
                GrossPrice = grossPrice,
                TaxCode = taxCode,
                TaxRate = taxRate,
                Unit = unit,
                Category = category,
                CategoryCode = categoryCode,
                ErrorKey = errorKey,
                NameSanitized = nameSanitized,
            };
    }

    /// <summary>Result of agreeing a VAT letter and a declared rate.</summary>
    public readonly record struct ProductTaxParse(
        bool Ok,
        string? Code,
        decimal RateFraction,
        string? ErrorKey)
    {
        public static ProductTaxParse Fail(string errorKey) => new(false, null, 0m, errorKey);

        public static ProductTaxParse Pass(string code, decimal rateFraction)
            => new(true, code, rateFraction, null);
    }

    public static class ProductTaxAgreement
    {
        public const string ErrorCodeUnknown = "ImpTaxCodeUnknown";
        public const string ErrorRateUnknown = "ImpTaxRateUnknown";
        public const string ErrorMismatch = "ImpTaxMismatch";
        public const string ErrorZeroAmbiguous = "ImpTaxZeroAmbiguous";
        public const string ErrorMissing = "ImpTaxMissing";

        /// <summary>Canonical percent for a VAT letter.</summary>
        public static decimal PercentForCode(string code) => code switch
        {
            "A" => 0m,
            "C" => 0m,
            "D" => 8m,
            "E" => 18m,
            _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Not an ATK VAT letter.")
        };

        public static ProductTaxParse Parse(string? codeRaw, string? rateRaw)
        {
            var letter = (codeRaw ?? string.Empty).Trim().ToUpperInvariant();
            var hasLetter = letter.Length > 0;
            // An unknown letter fails at once, even when the rate column holds a valid rate.
            if (hasLetter && !ConnectorContract.VatCodes.Contains(letter))
            {
                return ProductTaxParse.Fail(ErrorCodeUnknown);
            }

            var hasRate = !string.IsNullOrWhiteSpace(rateRaw);
            var declaredPercent = hasRate ? TryParsePercent(rateRaw!) : null;
            if (hasRate && declaredPercent is null)
            {
                return ProductTaxParse.Fail(ErrorRateUnknown);
            }

            if (!hasLetter && !hasRate)
            {
                return ProductTaxParse.Fail(ErrorMissing);
            }

            // Letter only: canonical rate percent for the letter (A/C both 0.00).
            if (hasLetter && declaredPercent is null)
            {
                // A and C both map to 0 and E to 0.18; PercentForCode throws for any letter
                // outside its switch, so this relies on ConnectorContract.VatCodes holding only
                // letters it knows.
                return ProductTaxParse.Pass(letter, PercentForCode(letter) / 100m);
            }

            // Rate only: 18% → E, 8% → D. Bare 0% is ambiguous: the same rate is both A
            // (tax-exempt) and C (zero), so no letter is chosen from it.
            if (!hasLetter && hasRate)
            {
                var percent = declaredPercent!.Value;
                if (percent == 18m)
                {
                    return ProductTaxParse.Pass("E", 0.18m);
                }

                if (percent == 8m)
                {
                    return ProductTaxParse.Pass("D", 0.08m);
                }

                if (percent == 0m)
                {
                    return ProductTaxParse.Fail(ErrorZeroAmbiguous);
                }

                return ProductTaxParse.Fail(ErrorRateUnknown);
            }

            // Letter + rate: both must already agree (canonical percent for the letter).
            var expected = PercentForCode(letter);
            // Compared in percent, so "E" with 0.18 passes because TryParsePercent has already
            // turned 0.18 into 18.
            if (declaredPercent != expected)
            {
                return ProductTaxParse.Fail(ErrorMismatch);
            }

            return ProductTaxParse.Pass(letter, expected / 100m);
        }

        /// <summary><c>8</c>, <c>8%</c>, <c>0.08</c> → percent. Values above 1 are taken as percent;
        /// values up to 1 as a fraction (times 100); 0 stays 0; negatives are refused.</summary>
        public static decimal? TryParsePercent(string raw)
        {
            var t = raw.Trim().Replace("%", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal);
            if (t.Length == 0)
            {
                return null;
            }

            // Invariant culture is tried first, so "0,08" under a comma culture reads as 8 rather
            // than 0.08, since NumberStyles.Number takes the comma as grouping.
            if (!decimal.TryParse(
                    t,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var n)
                && !decimal.TryParse(
                    t,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out n))
            {
                return null;
            }

            if (n < 0m)
            {
                return null;
            }

            if (n == 0m)
            {
                return 0m;
            }

            // 0.08-style fraction (percent = 0.08*100 = 8)
            if (n <= 1m)
            {
                return n * 100m;
            }

            return n;
        }
    }
}
