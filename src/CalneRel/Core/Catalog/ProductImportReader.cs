using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalneRel.Core.Catalog;

/// <summary>
/// The file-shape dispatcher: given a stream + a file name, hand back either
/// a detection summary (spreadsheet or sniffed CSV defaults) or the full
/// <see cref="SpreadsheetTable"/> to map columns against. ".xls"/".xlsx" go to
/// the workbook reader; everything else is read as CSV.
/// </summary>
public static class ProductImportReader
{
    /// <summary>How many bytes the detection sample reads.</summary>
    public const int DetectSampleBytes = 8192;

    /// <summary>
    /// The whole table, dispatched on <paramref name="fileName"/>'s extension.
    /// </summary>
    public static SpreadsheetTable Read(Stream bytes, string fileName, string? sheetName = null)
    {
        if (bytes is null) throw new ArgumentNullException(nameof(bytes));
        // The extension decides the reader; a missing or unknown extension falls through to CSV.
        var ext = Path.GetExtension(fileName ?? "").Trim().ToLowerInvariant();
        if (ext is ".xls" or ".xlsx") return XlsxWorkbookReader.Read(bytes, sheetName, fileName);
        return ReadCsv(bytes, fileName);
    }

    /// <summary>
    /// Dispatch-time detection — the chosen (else the first) sheet's table (spreadsheet) OR the
    /// sniffed CSV defaults (plain text), so the preview screen can pre-select them.
    /// </summary>
    public static ProductImportDetection Detect(Stream bytes, string fileName, string? sheetName = null)
    {
        if (bytes is null) throw new ArgumentNullException(nameof(bytes));
        var ext = Path.GetExtension(fileName ?? "").Trim().ToLowerInvariant();
        if (ext is ".xls" or ".xlsx")
        {
            // Reads the stream twice, for the sheet list and then the table; an empty workbook
            // passes a null sheet name.
            var sheets = XlsxWorkbookReader.ListSheets(bytes, fileName);
            return ProductImportDetect.FromSpreadsheet(
                XlsxWorkbookReader.Read(bytes, sheetName ?? (sheets.Count == 0 ? null : sheets[0]), fileName));
        }

        // Text detection always assumes UTF-8 and sees only the first DetectSampleBytes bytes.
        return ProductImportDetect.FromCsvSample(ReadSample(bytes), "utf-8");
    }

    /// <summary>
    /// Lenient CSV read: every record <see cref="CsvTableReader"/> yields becomes
    /// a row, numbered from 1. Uses <paramref name="delimiter"/> when given,
    /// otherwise the delimiter sniffed from the file's first bytes.
    /// </summary>
    public static SpreadsheetTable ReadCsv(
        Stream bytes,
        string? fileName,
        char? delimiter = null)
    {
        // Always rewind — reading from wherever a previous consumer left the
        // stream would silently read only its tail.
        bytes.Position = 0;
        // Sniffs on an 8192-byte sample; a delimiter that first appears later in the file is not
        // seen.
        var detection = ProductImportDetect.FromCsvSample(ReadSample(bytes), "utf-8");
        // An explicit delimiter always overrides the sniffed one.
        var effective = delimiter ?? detection.Delimiter;

        // ReadSample restores the position it found, so rewind again before the full read.
        bytes.Position = 0;
        // leaveOpen keeps the caller's stream usable after this reader is disposed; a byte-order
        // mark overrides the UTF-8 default.
        using var reader = new StreamReader(bytes, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
            bufferSize: 4096, leaveOpen: true);
        var rows = new List<SpreadsheetRow>();
        int sourceRow = 0;
        foreach (var fields in CsvTableReader.Read(reader, effective))
        {
            // 1-based record count, including any header record, so a first data row under a
            // header is row 2.
            sourceRow++;
            rows.Add(new SpreadsheetRow(sourceRow, fields, Array.Empty<int>()));
        }
        // No sheet names for CSV; a null file name becomes "csv".
        return new SpreadsheetTable(Array.Empty<string>(), fileName ?? "csv", rows);
    }

    /// <summary>Reads from the start, then leaves Position exactly where it found it.</summary>
    private static string ReadSample(Stream bytes)
    {
        var start = bytes.Position;
        try
        {
            bytes.Position = 0;
            var buffer = new byte[DetectSampleBytes];
            // A single Read may return fewer bytes than available; only the bytes actually read
            // are decoded, and a multi-byte character cut at the end decodes as a replacement
            // character.
            int read = bytes.Read(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, read);
        }
        finally
        {
            // Restoring in finally keeps the caller's position even when the read throws.
            bytes.Position = start;
        }
    }
}

/// <summary>
/// Product import unit mapping: suggests the unit-of-measure code a free-text
/// unit value should pre-pick (<see cref="Resolve"/>).
/// </summary>
public static class ProductImportUnit
{
    /// <summary>
    /// The unit code for a free-text unit value, or null for a blank one.
    /// Matching is case-insensitive, folds é/ë to e and ç to c, and drops
    /// anything that isn't a letter/digit; an unknown value comes back
    /// upper-cased.
    /// </summary>
    public static string? Resolve(string? raw)
    {
        // Example: " Kg. " folds to "kg" and resolves to "KGN"; "Copë" folds to "cope" and gives
        // "CP".
        var key = Fold(raw);
        if (key.Length == 0) return null;
        // An unknown unit passes through upper-cased, e.g. "ltr" gives "LTR", so the result is not
        // guaranteed to be a known code.
        return key switch
        {
            "pcs" or "pc" or "piece" or "njesi" or "pieces" or "njesia" or "each" => "EA",
            "cope" or "copa" => "CP",
            "kg" or "kilogram" => "KGN",
            "gram" or "g" => "GRM",
            "liter" or "litre" or "litra" or "litr" or "l" => "LTR",
            "meter" or "metre" or "m" => "LM",
            "m2" => "MTS",
            "m3" => "MTV",
            "box" or "kuti" => "XBX",
            "pack" or "pako" => "PK",
            "set" => "SET",
            _ => key.ToUpperInvariant(),
        };
    }

    private static string Fold(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var lower = raw.Trim().ToLowerInvariant();
        var chars = new char[lower.Length];
        int n = 0;
        foreach (var ch in lower)
        {
            // Fold «é»/«ë»/«ç» to their base letters, then drop anything else
            // that isn't a letter/digit.
            if (ch is 'é' or 'ë') chars[n++] = 'e';
            else if (ch is 'ç') chars[n++] = 'c';
            else if (char.IsLetterOrDigit(ch)) chars[n++] = ch;
        }
        // Only é, ë and ç are folded; other accented letters are kept as they are, so they never
        // match an alias.
        return new string(chars, 0, n);
    }
}
