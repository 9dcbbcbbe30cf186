using System.Globalization;
using System.Text.RegularExpressions;

namespace CalneRel.Core.Catalog;

/// <summary>
/// Identity for a catalogue row. Products with a business code keep one row per
/// code while their name/category/tax metadata is repaired. Code-less placeholders
/// instead own an exact normalized name and cannot be silently renamed by a later,
/// different placeholder.
/// </summary>
public static class ProductIdentityPolicy
{
    public static bool HasCode(string? code)
        => !string.IsNullOrWhiteSpace(code);

    public static string NormalizeCode(string? code)
        => (code ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Whitespace runs collapse and words are title-cased in the current culture, so "  COCA   cola
    /// " becomes "Coca Cola"; the result can therefore vary with the machine's culture.
    /// </summary>
    public static string NormalizeName(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? "Unknown Product"
            : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Regex.Replace(name.Trim(), @"\s+", " ").ToLower());

    /// <summary>
    /// Exact match key. Coded and code-less products live in separate namespaces,
    /// so a code can never touch a code-less item whose name merely NORMALISES to
    /// the same text.
    /// </summary>
    public static string Key(string? code, string? name)
        => HasCode(code)
            ? "C:" + NormalizeCode(code)
            : "N:" + NormalizeName(name).ToUpperInvariant();
}

public sealed record ProductImportDetection(
    char Delimiter,
    string EncodingName,
    char DecimalSeparator,
    bool HasHeader,
    IReadOnlyList<string> Header,
    IReadOnlyList<string> SheetNames);

/// <summary>
/// What we can tell about a product file from its first lines: delimiter (comma / semicolon / tab),
/// decimal separator, and whether the first row is a header — all guesses, all overridable on the
/// dialog. The spreadsheet path skips delimiter and separator detection and only checks for a header.
/// </summary>
public static class ProductImportDetect
{
    /// <summary>Inspect the first fraction of a CSV/TXT file. Cheap and purely in-memory.</summary>
    public static ProductImportDetection FromCsvSample(string sample, string encodingName = "utf-8")
    {
        sample ??= "";
        char delim = GuessDelimiter(sample);
        char sep = GuessDecimalSeparator(sample, delim);
        var header = SplitHeader(FirstLine(sample), delim);
        bool hasHeader = LooksLikeHeader(header);
        return new ProductImportDetection(
            Delimiter: delim,
            EncodingName: encodingName,
            DecimalSeparator: sep,
            HasHeader: hasHeader,
            Header: header,
            SheetNames: Array.Empty<string>());
    }

    /// <summary>Adapt an already-parsed spreadsheet into the dialog's view of itself.</summary>
    public static ProductImportDetection FromSpreadsheet(SpreadsheetTable table)
    {
        IReadOnlyList<string> header = table.Rows.Count == 0 ? Array.Empty<string>() : table.Rows[0].Cells;
        var hasHeader = LooksLikeHeader(header);
        return new ProductImportDetection(
            Delimiter: ',',
            EncodingName: "utf-8",
            DecimalSeparator: '.',
            HasHeader: hasHeader,
            Header: header.ToArray(),
            SheetNames: table.SheetNames);
    }

    /// <summary>
    /// Count occurrences of the candidate delimiters in the first line. Tie-break order is comma →
    /// semicolon → tab — Latin export files sold in Kosovo are virtually always comma-first, and the ','
    /// fallback only fires for a header like <c>Emri; Çmimi i kali</c> with nothing to split on. A
    /// physical tab in a non-delimited position is unlikely enough.
    /// </summary>
    public static char GuessDelimiter(string sample)
    {
        string line = FirstLine(sample);
        var candidates = new[] { (Delim: ',', Score: Count(line, ',')),
                                 (Delim: ';', Score: Count(line, ';')),
                                 (Delim: '\t', Score: Count(line, '\t')) };
        // Array.Sort is not stable, so with equal non-zero counts the comma-first order documented
        // above is not guaranteed to win.
        Array.Sort(candidates, (a, b) => b.Score.CompareTo(a.Score));
        // A first line with none of the three characters falls back to comma.
        return candidates[0].Score > 0 ? candidates[0].Delim : ',';
    }

    /// <summary>
    /// Decide which decimal separator the file actually uses: count the cells that read as a number
    /// with a comma separator and those that read as one with a dot. Comma wins only with a strict
    /// majority; a tie goes to the dot.
    /// </summary>
    public static char GuessDecimalSeparator(string sample, char delimiter)
    {
        int commas = 0, dots = 0;
        // Every line of the sample is scanned, not just the first, and a trailing CR stays on the
        // last cell and makes that cell non-numeric.
        foreach (string line in sample.Split('\n'))
        {
            foreach (string cell in line.Split(delimiter))
            {
                string t = cell.Trim().Trim('"');
                // A cell can count toward neither separator or exactly one, because requiring
                // exactly one separator rules out a cell counting for both.
                if (LooksNumeric(t, ',')) commas++;
                if (LooksNumeric(t, '.')) dots++;
            }
        }
        // For example, comma count 3 and dot count 3 gives '.'; comma wins only at 4 against 3.
        return commas > dots ? ',' : '.';
    }

    public static bool LooksLikeHeader(IReadOnlyList<string> cells)
    {
        if (cells.Count == 0) return false;
        int hits = 0;
        foreach (string c in cells)
            if (ProductImportMap.GuessField(c) != ProductImportField.None) hits++;
        // At least two recognised column names are needed, so a data row holding a single word
        // that matches a field name is not taken as a header.
        return hits >= 2;
    }

    static string FirstLine(string sample)
    {
        int nl = sample.IndexOfAny(new[] { '\r', '\n' });
        return nl < 0 ? sample : sample[..nl];
    }

    static IReadOnlyList<string> SplitHeader(string line, char delimiter)
    {
        var list = new List<string>();
        // The appended newline makes the reader yield the line as one complete row; only the first
        // row is kept.
        foreach (var row in CsvTableReader.Read(new System.IO.StringReader(line + "\n"), delimiter))
        {
            foreach (var f in row) list.Add(f.Trim());
            break;
        }
        return list;
    }

    static int Count(string s, char c)
    {
        int n = 0;
        foreach (char ch in s) if (ch == c) n++;
        return n;
    }

    // Anything other than digits, the separator, spaces and signs means "this is text, not a number".
    // A value counts only with at least one digit and exactly one separator, so the letter string
    // "abc" never registers as a decimal fraction.
    static bool LooksNumeric(string t, char sep)
    {
        if (t.Length == 0) return false;
        int digits = 0, seps = 0;
        foreach (char ch in t)
        {
            if (char.IsDigit(ch)) digits++;
            else if (ch == sep) seps++;
            else if (ch == ' ' || ch == '+' || ch == '-') continue;   // sign / grouping space in some European exports
            else return false;
        }
        // A value with no separator, such as "120", counts for neither side; "1.200" counts as a
        // dot decimal.
        return digits > 0 && seps == 1;   // "1.200" parses; "1,2,3" does not
    }
}

/// <summary>
/// Serialises a data table into the eight-column CSV the expert opens unchanged in Excel: UTF-8 with a
/// byte-order mark, CRLF line endings and every non-empty cell quoted. Leading-zero numeric codes made
/// up of digits are written verbatim rather than as a numeric literal so Excel does not round-trip
/// them into scientific notation; any full-width or leading-zero numeric catalogue code is already an
/// ASCII digit string by the time it gets here, so that's one string assignment rather than a
/// per-cell type-inference step.
/// </summary>
public static class ProductImportExport
{
    public static readonly string[] Headers =
    {
        "Kodi", "Emri", "Çmimi neto", "Njësia", "Kodi TVSH", "TVSH", "Kategoria", "Kodi i kategorisë"
    };

    public static string WriteCatalog(IEnumerable<ProductImportCatalogItem> products)
        => Reports.ReportCsvWriter.WriteTable(Headers, Rows(products));

    public static string WriteRejected(IEnumerable<ProductImportValidatedRow> rejected)
        => Reports.ReportCsvWriter.WriteTable(new[]
           {
               "Rreshti", "Kodi", "Emri", "Çmimi", "Njësia", "Kategoria", "Kodi i kategorisë", "Kodi TVSH", "Arsyeja"
           }, RejectedRows(rejected));

    static IEnumerable<IReadOnlyList<string>> Rows(IEnumerable<ProductImportCatalogItem> products)
    {
        foreach (var p in products)
            yield return new[]
            {
                p.Code ?? "", p.Name ?? "",
                ProductImportPriceFormat.Net(p.Price),
                p.Unit ?? "",
                p.TaxRateCode ?? "",
                (p.TaxRate * 100m).ToString("0.##", CultureInfo.InvariantCulture),
                p.Category ?? "", p.CategoryCode ?? ""
            };
    }

    static IEnumerable<IReadOnlyList<string>> RejectedRows(IEnumerable<ProductImportValidatedRow> rejected)
    {
        foreach (var row in rejected)
        {
            // Gross is preferred over net; when both are zero the price cell is left empty.
            var price = row.GrossPrice != 0m ? row.GrossPrice : row.NetPrice;
            yield return new[]
            {
                row.SourceRow.ToString(CultureInfo.InvariantCulture),
                row.Code ?? "", row.DisplayName ?? "",
                price == 0m ? "" : ProductImportPriceFormat.FileDisplay(price),
                row.Unit ?? "", row.Category ?? "", row.CategoryCode ?? "",
                row.TaxCode ?? "",
                row.ErrorKey ?? ""
            };
        }
    }
}
